using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.ProtocolMessageStack;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Daemon;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Logger;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Sessions
{
    /// <summary>
    /// Session for a field device: device fields learned from INF, DAC forwarding that makes the
    /// session Busy, and idle handling.
    /// </summary>
    public class DeviceSessionContext : CENCSessionContextBase<DeviceMessage>
    {
        private readonly IClock _clock;
        /// <summary>
        /// One static instance is the default for every session, so assigning into CryptoInfo
        /// before replacing it changes all such sessions.
        /// </summary>
        private static readonly CryptoInfo _defaultCryptoInfo = new CryptoInfo();
        private readonly DeviceOnIdleHandler _idleHandler;

        private readonly ICeLogger _logger;
        private readonly CENCDaemonSettings _settings;
        private readonly DeviceMessageParser _messageParser = new();
        private const string _logStringFormat = 
            "Message: {0};\r\n" +
            "SessionId: {1}; DeviceSN: {2}, Protocol: {3}; LocalEndPoint: {4}; RemoteEndPoint: {5};";

        public CryptoInfo CryptoInfo { get; set; } = _defaultCryptoInfo;
        public Dictionary<InfTags, string> DeviceTags { get; set; } = new Dictionary<InfTags, string>();
        public bool IsFirstMessage { get; set; } = true;

        public DeviceSessionContext(IClock clock, CENCDaemonSettings settings, ICeLogger logger)
            : base(TimeSpan.FromSeconds(settings.Device.InactiveToIdleTimeoutSeconds), 
                   TimeSpan.FromSeconds(settings.Device.InactiveDisconnectionTimeoutSeconds), logger, JournalCode.CEC)
        {
            _clock = clock;
            _settings = settings;
            _logger = logger;
            _idleHandler = new DeviceOnIdleHandler(_clock, _settings);
            DacSocket = new DacConnection(this)
            {
                DacConnectionLifetime = _settings.BuildDeviceServerSettings().DacSessionLifeTime
            };
        }
        /// <summary>
        /// AT-число - уникальный хеш устройства в системе ПФС, присланное в INF
        /// </summary>
        public uint ATID { get; internal set; }
        /// <summary>
        /// Ключ для XTEA из INF
        /// </summary>
        public byte[] AuthKey { get; internal set; } = null!;
        public IDacConnection DacSocket { get; }
        /// <summary>
        /// Время устройства, присланное в INF
        /// </summary>
        public DateTime DeviceTimeReceivedInINF { get;  set; }
        /// <summary>
        /// Раскодированный тип устройства из INF
        /// </summary>
        public int DeviceTypeId { get; internal set; }
        /// <summary>
        /// Порт для Прямого доступа, присланный в INF
        /// </summary>
        public ushort? DirectAccessPort { get; set; }
        /// <summary>
        /// Таймаут отключения, присланный в INF (сек)
        /// </summary>
        public ulong DisconnectionTimeout { get; set; }
        /// <summary>
        /// Идентификатор алгоритма хеширования INF
        /// </summary>
        public byte HashAlgorythmCode { get; internal set; }
        /// <summary>
        /// Устройство давно подключено и его время было уточнено
        /// После этого можно давать команды восстановления графиков нагрузки, 
        /// которые до этого нельзя было дать, 
        /// чтобы сразу восстановление не велось по времени неподтвержденному
        /// </summary>
        public bool Holded { get; set; }
        /// <summary>
        /// Идентификатор устройства в БД
        /// </summary>
        public int IdInDatabase { get; internal set; }
        public bool IsDacActive { get; set; } = false;
        /// <summary>
        /// Признак получения INF от устройства
        /// </summary>
        public bool IsInfAccepted { get; set; } = false;
        public DateTime LastAckDt { get; internal set; }
        /// <summary>
        /// Время последнего события,
        /// связанного с тем, что в устройстве изменилось состояние,
        /// приведшее к тому, что оно попало в базу 
        /// (изменился тип, пришел INF)
        /// </summary>
        public DateTime LastConfigurationChanged { get; internal set; } = default;
        /// <summary>
        /// Время последней посланной команды PING
        /// </summary>
        public DateTime LastPingTime { get; set; }
        /// <summary>
        /// Время последней посланной команды QST для Keep Alive
        /// </summary>
        public DateTime LastQstTime { get; set; }
        /// <summary>
        /// Последняя отправленная команда
        /// </summary>
        public DeviceMessage? LastSentMessage { get; private set; }
        /// <summary>
        /// версия протокола присланная при подключении
        /// </summary>
        public ProtocolVersion ProtocolVersion { get; set; }
        /// <summary>
        /// Время подключения 
        /// </summary>
        public DateTime RegistrationDateTime { get; internal set; } = default;
        public override DeviceMessage? Request { get; protected set; }
        /// <summary>
        /// Серийный номер присланный в INF
        /// </summary>
        public string SerialNumber { get; set; } = null!;
        /// <summary>
        /// Системный адрес присланный в INF
        /// </summary>
        public uint SystemAddress { get; set; }
        /// <summary>
        /// Раскодированный Тип из seti.info устройства из INF
        /// </summary>
        public string Type { get; set; } = null!;
        /// <summary>
        /// с устройства подключился монитор
        /// </summary>
        public bool MonitorBound { get; set; } = false;

        public bool Counted { get; internal set; } = false;

        /// <summary>
        /// A session that stands in for another connection of the same device.
        /// </summary>
        public bool IsSlave { get; set; }

        public ConnectionStatus ConnectionStatus { get; private set; }

        private Device? _dbDevice;

        /// <summary>
        /// The device's row; setting it takes over its identifiers, addresses and times.
        /// </summary>
        public Device? DbDevice
        {
            get => _dbDevice;
            set
            {
                _dbDevice = value;
                if (value == null)
                    return;
                IdInDatabase = value.ID;
                ATID = value.ATID;
                SystemAddress = value.SystemAddress;
                DirectAccessPort = value.DirectAccessPort;
                DeviceTypeId = value.DeviceTypeID;
                RegistrationDateTime = value.RegistrationDateTime;
                LastConfigurationChanged = value.LastConfigurationChange;
            }
        }

        public void ChangeConnectionStatus(ConnectionStatus status)
        {
            Log(JournalLevelCode.Info, $"Connection status {ConnectionStatus} -> {status}");
            ConnectionStatus = status;
        }

        /// <summary>
        /// A NAK for the message; td says why, in the session journal.
        /// </summary>
        public DeviceMessage CreateNACK(DeviceMessage message, string td)
        {
            Log(JournalLevelCode.Warning, $"NAK: {td}");
            return DeviceMessageCreator.CreateNak(message.SystemAddress, CryptoInfo, message.Crc16);
        }


        /// <summary>
        /// Snapshot for storage, tags copied so later reports do not change it while it is written;
        /// endpoints are shown as IPv4 when the socket reports an IPv4-mapped IPv6 address.
        /// </summary>
        public DeviceData CreateDeviceDto() => new DeviceData
        {
            Id = IdInDatabase,
            ATID = ATID,
            DeviceIP = FormatEndPoint(Connection?.RemoteEndPoint),
            LocalEndPoint = FormatEndPoint(Connection?.LocalEndPoint),
            SerialNumber = SerialNumber,
            SystemAddress = SystemAddress,
            AuthKey = CryptoInfo.Key,
            CryptoAlgorithmCode = (byte)(CryptoInfo.Chipher is XTEA ? 1 : 0),
            DeviceDateTime = DeviceTimeReceivedInINF,
            DeviceTags = new Dictionary<InfTags, string>(DeviceTags),
            DeviceTypeId = DeviceTypeId,
            DirectAccessPort = DirectAccessPort,
            DisconnectionTimeout = DisconnectionTimeout,
            HashAlgorithmCode = HashAlgorythmCode,
            RegistrationDateTime = RegistrationDateTime,
            LastAcceptedPacket = LastAcceptedMessageDateTime,
            LastConnectionTime = Binded,
            LastConfigurationChange = LastConfigurationChanged,
            ProtocolVersion = ProtocolVersion
        };

        /// <summary>
        /// A null record leaves the session unchanged.
        /// </summary>
        public void InitContextWithDTO(DeviceData? device)
        {
            if (device == null)
                return;
            IdInDatabase = device.Id;
            ATID = device.ATID;
            SerialNumber = device.SerialNumber;
            SystemAddress = device.SystemAddress;
            // A session still on the shared static default gets its own CryptoInfo first.
            if (CryptoInfo == _defaultCryptoInfo)
                CryptoInfo = new CryptoInfo();
            CryptoInfo.Key = device.AuthKey;
            CryptoInfo.Chipher = device.CryptoAlgorithmCode == 1 ? new XTEA(device.AuthKey) : new NullChipher();
            DeviceTags = device.DeviceTags;
            DeviceTypeId = device.DeviceTypeId;
            DirectAccessPort = device.DirectAccessPort;
            DisconnectionTimeout = device.DisconnectionTimeout;
            RegistrationDateTime = device.RegistrationDateTime;
            LastConfigurationChanged = device.LastConfigurationChange;
            ProtocolVersion = device.ProtocolVersion;
        }

        public async Task Send(DeviceMessage message, CancellationToken cancellationToken = default)
        {
            Log(JournalLevelCode.Userdata, $"Sending message {message.Type} for {this}");
            if (!Connection.IsConnected)
                throw new InvalidOperationException("Not connected");
            await Connection.Transport.Output.WriteAsync(message.ToByte(), cancellationToken);
            // Set only after the write completes, so a failed or cancelled write leaves the
            // previous message.
            LastSentMessage = message;
        }

        public override string ToString()
        {
            return $"SN = {SerialNumber}, " +
                $"SystemAddress = {string.Join('.', BitConverter.GetBytes(SystemAddress).Reverse())} " +
                $"DAPort = {DirectAccessPort}, " +
                $"Type = {Type}, " +
                $"LocalEP = {Connection?.LocalEndPoint}, " +
                $"RemoteEP = {Connection?.RemoteEndPoint}, " +
                $"LastAcceptedMessageDt = {LastAcceptedMessageDateTime}, " +
                $"LastSendMessageDt = {LastSentMessageDateTime}"
                ;
        }

        public override bool TryParseRequest(ReadResult pipeReadResult, out bool endConnection)
        {
            Log(JournalLevelCode.Userdata, "Start parsing request");
            var seq = new SequenceReader<byte>(pipeReadResult.Buffer);
            endConnection = false;
            bool result = false;
            try
            {
                // The parser gets the current protocol version and crypto each call, because INF
                // handling may change them during the session.
                _messageParser.ProtocolVersion = ProtocolVersion;
                _messageParser.CryptoInfo = CryptoInfo;

                if (_messageParser.TryParse(ref seq, out var message, out var ex))
                {
                    result = true;
                    Request = message;
                }
                else if (ex != null)
                    endConnection = true;
                return result;
            }
            catch (Exception ex)
            {
                endConnection = true;
                Log(JournalLevelCode.Error, $"{ex}");
                return false;
            }
            finally
            {
                // Runs on every path; consumed and examined are both the reader position, so the
                // pipe does not wait for extra bytes when a parse leaves some behind.
                Connection.Transport.Input.AdvanceTo(seq.Position, seq.Position);
            }
        }

        protected override bool IsBusy()
        {
            // The session is Busy while a DAC session is active, which keeps heartbeat from moving
            // it to Idle or Offline.
            return DacSocket.IsDacSessionActive;
        }

        protected override void OnIdle(DateTime heartbeat)
        {
            // Blocks the heartbeat thread, under the heartbeat lock, until the idle handler
            // finishes.
            _idleHandler.OnIdle(heartbeat, this).GetAwaiter().GetResult();
            base.OnIdle(heartbeat);
        }

        public override void Log(JournalLevelCode level, string message) =>
            _logger.Device(level, string.Format(_logStringFormat, message, Id, SerialNumber,
                                                ProtocolVersion, Connection?.LocalEndPoint, Connection?.RemoteEndPoint));

        /// <summary>
        /// Turns an IPv4-mapped IPv6 endpoint into plain IPv4 form; anything else, or null, is kept
        /// as its string form.
        /// </summary>
        internal static string FormatEndPoint(EndPoint? endPoint)
        {
            string result = $"{endPoint}";
            if (endPoint is IPEndPoint ipEndPoint && ipEndPoint.Address.IsIPv4MappedToIPv6)
            {
                var mapped = new IPEndPoint(ipEndPoint.Address.MapToIPv4(), ipEndPoint.Port);
                result = $"{mapped}";
            }
            return result;
        }
    }
}
