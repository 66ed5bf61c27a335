/*
 * Dispatches each incoming AMR client message by its type to one handler and wraps the reply (or
 * no reply) in an action result. The handlers cover login and logout, forwarding of direct-access
 * (DAC) data to connected devices, reading and writing server registers, device state queries, and
 * reading journal and configuration-change records from the databases. Device sessions are looked
 * up in the shared SessionsTable, and non-admin access to a device is decided by shared group IDs.
 * The three dispatch tables are built once in the constructor and must exist before HandleMessage
 * is called.
 */
using Microsoft.EntityFrameworkCore;
using System.Runtime.InteropServices;
using System.Text;
using CENC.Data;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Exceptions;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Domain.Registers;
using Oblatia.CENC.Logger;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Services;
using Oblatia.CENC.Application.Services.Registers;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using System.Net.Sockets;
using DeviceMessageExtension = Oblatia.CENC.Application.Utils.DeviceMessageExtension;
using AmrMessageCreator = Oblatia.CENC.Application.Utils.AmrMessageCreator;

namespace Oblatia.CENC.Application.MessageHandlers.Amr
{
    /// <summary>
    /// Stateless per message apart from the AmrSessionContext passed in, whose login state is set
    /// by OnLogOn and cleared by OnLogOff, and the DAC bindings it leaves on device sessions.
    /// </summary>
    public class AmrAppLevelMessageHandler : IAppLevelHandler<AmrSessionContext, AmrMessage>
    {
        private readonly IClock _clock;
        private readonly ICeLogger _logger;
        private readonly ApplicationDbContext _db;
        private readonly ICeLoggerConfiguration _logConfig;
        private readonly IRegisterService<DeviceRegisterRecord> _deviceRegisterService;
        private readonly IRegisterService<DeviceTypeRegisterRecord> _deviceTypeRegisetrService;
        private readonly IRegisterService<JournalDepthRegisterRecord> _journalDepthRegisterService;
        private readonly IRegisterService<UserRegisterRecord> _usersRegisterService;
        private readonly IJournalsService _journalsService;
        private readonly IUserAuthProviderService _userAuthProvider;
        private readonly SessionsTable<DeviceSessionContext> _sessionsTable;
        /// <summary>
        /// Maps each supported top-level message type to its handler. A handler that returns null
        /// causes no reply to be sent.
        /// </summary>
        private Dictionary<AmrMessageType, Func<AmrSessionContext, AmrMessage, Task<AmrMessage?>>> _handelrs;
        /// <summary>
        /// Register-write handlers keyed by the first payload byte of a WRREG message. Each
        /// receives the whole message and reads its data after that byte.
        /// </summary>
        private Dictionary<ServerRegisters, Func<AmrMessage, AmrMessage>> _regWriteHandlers;
        /// <summary>
        /// Register-read handlers keyed by the first payload byte of an RDREG message. They use the
        /// same layout as the write handlers.
        /// </summary>
        private Dictionary<ServerRegisters, Func<AmrMessage, AmrMessage>> _regReadHandlers;
        private const short _minRdRegLen = 5;
        /// <summary>
        /// Number of leading payload bytes taken by the register ID. Both read and write handlers
        /// start parsing their register data at this index.
        /// </summary>
        private const int _regWriteOffset = 1;

        public AmrAppLevelMessageHandler(IClock clock, ICeLogger logger, IJournalsService journalsService,
            IUserAuthProviderService userAuthProvider, ApplicationDbContext db, ICeLoggerConfiguration logConfig,
            IRegisterService<DeviceRegisterRecord> deviceRegisterService,
            IRegisterService<DeviceTypeRegisterRecord> deviceTypeRegisetrService,
            IRegisterService<JournalDepthRegisterRecord> journalDepthRegisterService,
            IRegisterService<UserRegisterRecord> usersRegisterService,
            SessionsTable<DeviceSessionContext> sessionsTable)
        {
            _clock = clock;
            _logger = logger;
            _db = db;
            _logConfig = logConfig;
            _deviceRegisterService = deviceRegisterService;
            _deviceTypeRegisetrService = deviceTypeRegisetrService;
            _journalDepthRegisterService = journalDepthRegisterService;
            _usersRegisterService = usersRegisterService;
            // Only these two dependencies are null-checked here. The others are stored as given.
            _journalsService = journalsService ?? throw new ArgumentNullException(nameof(journalsService));
            _userAuthProvider = userAuthProvider ?? throw new ArgumentNullException(nameof(userAuthProvider));
            _sessionsTable = sessionsTable;
            // Fills the dispatch tables last, so that HandleMessage never sees them unset.
            InitHandlers();
        }

        /// <summary>
        /// Checks run in order: unknown type, then authorization, then the handler. CENCException
        /// carries an AMR error code and becomes a NAK with that code. Any other exception is
        /// logged and answered with INVALID_INPUT_PARAMETERS. ArgumentNullException,
        /// NotImplementedException and index errors from short payloads all take that path.
        /// </summary>
        public async Task<ICENCActionResult> HandleMessage(AmrSessionContext session, AmrMessage message,
            IAppLevelHandler<AmrSessionContext, AmrMessage>? next = null)
        {
            // An unknown type is rejected before the login check, so even an unauthenticated
            // client gets INVALID_REQUEST for it, not INVALID_CREDENTIALS.
            if (!_handelrs.ContainsKey(message.Type))
                return new DefaultResponseMessageResult<AmrMessage>(AmrMessageCreator.AMRCreateNak(message,
                    AmrErrorCode.INVALID_REQUEST));
            // Types for which IsNoAuthPacket is true, such as LOGON, pass through without a
            // logged-in session.
            if (!session.IsLoggined && !message.Type.IsNoAuthPacket())
                return new DefaultResponseMessageResult<AmrMessage>(AmrMessageCreator.AMRCreateNak(message,
                    AmrErrorCode.INVALID_CREDENTIALS));
            try
            {
                // A null reply (ACK and NAK handlers) becomes the shared no-response result.
                var response = await _handelrs[message.Type].Invoke(session, message).ConfigureAwait(false);
                return response == null
                    ? DefaultNoResponseResult.Instance
                    : new DefaultResponseMessageResult<AmrMessage>(response);
            }
            catch (CENCException ex)
            {
                // For types that must not be answered, the CENCException is swallowed and control
                // falls through to the no-response return below.
                if (!message.Type.NoResponseMessage())
                    return new DefaultResponseMessageResult<AmrMessage>(AmrMessageCreator.AMRCreateNak(message,
                        (AmrErrorCode)ex.ErrorCode));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // This uses the CreateNAK extension with the session, not AMRCreateNak, so the NAK
                // is built differently from the other error replies here.
                return new DefaultResponseMessageResult<AmrMessage>(message.CreateNAK(session,
                    AmrErrorCode.INVALID_INPUT_PARAMETERS));
            }

            // Only a message that must get no response reaches here.
            return DefaultNoResponseResult.Instance;
        }

        /// <summary>
        /// Payload layout: 4 bytes of device system address, then raw bytes for the device. For
        /// example, a 10-byte payload addresses the device in bytes 0–3 and forwards bytes 4–9. If
        /// the device's DAC socket is already awaiting this connection, the group check is skipped.
        /// </summary>
        private async Task<AmrMessage> OnDac(AmrSessionContext session, AmrMessage message)
        {
            if (message.AppLevelPayload.Length < 4)
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_REQUEST);
            //Пользователь не вошел в систему
            if (session.User == null)
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.ACCESS_DENIED);
            // BitConverter reads the address in host byte order.
            var systemAddress = BitConverter.ToUInt32(message.AppLevelPayload.Span);
            var deviceSession = _sessionsTable.Sessions.FirstOrDefault(x => x.SystemAddress == systemAddress);
            if (deviceSession == null)
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.DEVICE_NOT_ALLOWED_BY_IP);
            // Access is checked against the database only when the DAC socket is bound to some
            // other connection or to none.
            if (deviceSession.DacSocket.MessageAwaiterId != session.Connection.Id)
                if (!await IsUserHasAccess(session, (x) => x.FirstOrDefaultAsync(y => y.SystemAddress == systemAddress)))
                    return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.ACCESS_DENIED);
            // The data is sent only if the socket accepts the binding in DAC mode. A refused
            // binding is reported with DEVICE_NOT_ALLOWED_BY_IP.
            if (deviceSession.DacSocket.TryBind(session.Connection, ConnectionBehaviour.DAC))
            {
                // The slice skips the 4 address bytes. With a payload of exactly 4 bytes, an empty
                // buffer is sent.
                var toDevice = message.AppLevelPayload[4..];
                await deviceSession.DacSocket.SendToDevice(toDevice);
            }
            else
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.DEVICE_NOT_ALLOWED_BY_IP);

            // The ACK is returned only after the send has been awaited.
            return AmrMessageCreator.AMRCreateACK(message);
        }

        /// <summary>
        /// Registered for DACSTART, but it accepts either DCSTART or DCSTOP in payload byte 0.
        /// Failures are signalled by throwing, so HandleMessage builds the NAK.
        /// </summary>
        private async Task<AmrMessage?> OnDacControl(AmrSessionContext session, AmrMessage message)
        {
            if(session == null) { throw new ArgumentNullException("session"); }
            if (message == null) { throw new ArgumentNullException("message"); }
            if(session.User == null) { throw new Exception(); }
            if(session.User.Role == null) { throw new Exception(); }
            if(message.AppLevelPayload.Length < 1)
            {
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);
            }
            // The first payload byte selects start or stop of direct connection on the device.
            DeviceMessageType messageType = (DeviceMessageType)message.AppLevelPayload[..1].ToArray()[0];
            if(messageType!=DeviceMessageType.DCSTART && messageType != DeviceMessageType.DCSTOP)
            {
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);
            }
            // Address bytes are 1–4. A payload of 2 to 4 bytes makes this read throw, which
            // HandleMessage turns into an INVALID_INPUT_PARAMETERS NAK.
            uint systemAddress = BitConverter.ToUInt32(message.AppLevelPayload.Span.ToArray(), 1);
            // Anything after byte 4 is a serial number. For example, a 12-byte payload carries a
            // 7-character serial, and then the serial is used for the lookup and the address is
            // ignored.
            bool hasSerialNumber = message.AppLevelPayload.Length > 5; ;
            DeviceSessionContext? deviceSession;
            if (hasSerialNumber)
            {
                // NUL characters are stripped, so a zero-padded serial still matches. Only
                // connected sessions are considered.
                string serialNumber = Encoding.ASCII.GetString(message.AppLevelPayload[5..].Span).Replace("\0", "", StringComparison.Ordinal);
                deviceSession = _sessionsTable.Sessions.FirstOrDefault(x => x.IsConnected && x.SerialNumber == serialNumber);
            }
            else
            {
                deviceSession = _sessionsTable.Sessions.FirstOrDefault(x => x.IsConnected && x.SystemAddress == systemAddress);
            }
            if (deviceSession == null)
            {
                throw new CENCException(AmrErrorCode.DEVICE_NOT_CONNECTED);
            }
            // As in OnDac, the group check is skipped when the DAC socket already awaits this
            // connection. The database query uses the same key, serial or address, as the session
            // lookup.
            if(deviceSession.DacSocket.MessageAwaiterId != session.Connection.Id)
            {
                Func<IQueryable<Device>, Task<Device?>> func;
                if (hasSerialNumber)
                {
                    func =  x => x.FirstOrDefaultAsync(y => y.SerialNumber == deviceSession.SerialNumber);
                }
                else
                {
                    func = x => x.FirstOrDefaultAsync(y => y.SystemAddress == deviceSession.SystemAddress);
                }
                var isAccess = await IsUserHasAccess(session, func);
                if(!isAccess)
                {
                    throw new CENCException(AmrErrorCode.ACCESS_DENIED);
                }
            }
            // The DC command is sent only to devices whose protocol version is CE. For other
            // devices the request is still acknowledged without sending anything.
            if(deviceSession != null && deviceSession.ProtocolVersion.IsCE())
            {
                await deviceSession.Send(DeviceMessageCreator.CreateDC(deviceSession.SystemAddress, deviceSession.CryptoInfo,
                    messageType));
            }
            // The session's address replaces the one from the payload, so a serial-number request
            // learns the real address from the 4 bytes appended to the ACK.
            systemAddress = deviceSession.SystemAddress;
            var response = AmrMessageCreator.AMRCreateACK(message);
            if (hasSerialNumber)
            {
                response.AddPayload(BitConverter.GetBytes(systemAddress));
            }
            return response;
        }

        /// <summary>
        /// Runs the caller's query against Devices with DeviceGroups loaded. An unknown device
        /// means no access. Role name "admin" grants access to any existing device. Other users
        /// need at least one GroupID shared between the device's groups and their own.
        /// </summary>
        private async Task<bool> IsUserHasAccess(AmrSessionContext session,
            Func<IQueryable<Device>, Task<Device?>> devicePredicate)
        {
            var device = _db.Devices
                .Include(x => x.DeviceGroups);
            var devices = await devicePredicate(device);
            if (devices == null)
                return false;
            // This reads session.User.Role without a null check, so callers must have a logged-in
            // user with a role.
            if (session.User.Role.Name != "admin")
            {
                var deviceGroupsIds = devices.DeviceGroups.Select(x => x.GroupID);
                var userGriupsIds = session.User.UserGroups.Select(x => x.GroupID);
                foreach (var dg in deviceGroupsIds)
                {
                    if (userGriupsIds.Any(x => x == dg))
                        return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Replies with an ACK carrying the info string from the AdminToolsInfo singleton.
        /// </summary>
        private Task<AmrMessage> OnInfo(AmrSessionContext session, AmrMessage message)
        {
            var response = message.CreateACK(session, AdminToolsInfo.Instance.GetInfoStringForAdminTools());
            return Task.FromResult(response);
        }

        /// <summary>
        /// Payload: 1-byte journal code, then two 4-byte second counts from _startTime for the
        /// range start and end, 9 bytes in all. Records are read from LogDbContext and packed into
        /// one reply of at most 4095 bytes.
        /// </summary>
        private Task<AmrMessage> OnRdJournal(AmrSessionContext session, AmrMessage message)
        {
            if (message.AppLevelPayload.Length < 9)
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);

            // Код журнала
            var idx = 0;
            // The index advances past the code and the start count. The end count is read at index
            // 5 without moving the index further.
            var journalType = (JournalCode)message.AppLevelPayload.Span[idx++];
            //в секундах с 01.01.2001 0:00:00
            var beginUtcOffsetSeconds = BitConverter.ToUInt32(message.AppLevelPayload.Slice(idx, 4).Span);
            idx += 4;
            var endUtcOffsetSeconds = BitConverter.ToUInt32(message.AppLevelPayload.Slice(idx, 4).Span);

            // The local UTC offset is added. For example, a begin value of 3600 with a +3 h offset
            // gives _startTime plus 4 hours. Both bounds are inclusive in the query below.
            var StartTime = _startTime + TimeSpan.FromSeconds(beginUtcOffsetSeconds)+ TimeSpan.FromSeconds(DateTimeOffset.Now.Offset.TotalSeconds);
            var EndTime = _startTime + TimeSpan.FromSeconds(endUtcOffsetSeconds) + TimeSpan.FromSeconds(DateTimeOffset.Now.Offset.TotalSeconds);

            // Each journal code selects the Logger name stored in the log table. Any other code is
            // rejected with INVALID_REQUEST.
            var journalCode = journalType switch
            {
                JournalCode.START => "CENC.Start",
                JournalCode.CONFIG => "CENC.Config",
                JournalCode.ERROR => "CENC.Errors",
                JournalCode.AMR => "CENC.Amr",
                JournalCode.DEVICE => "CENC.Device",
                _ => throw new CENCException(AmrErrorCode.INVALID_REQUEST)
            };

            using var context = new LogDbContext();
            // All matching rows are loaded into memory before packing.
            var journalItems = context.Logs
                .Where(l => l.Logged >= StartTime && l.Logged <= EndTime && l.Logger == journalCode).ToArray();

            var response = AmrMessageCreator.AMRCreateACK(message);
            //код проигрывателя 1 - СУ
            response.AddPayload(new byte[1] { 1 });

            // When there is at least one record, an 8-byte zero header record is written first: 4
            // bytes of time, 2 bytes of offset, 1 byte of code and a single NUL.
            if (journalItems.Length > 0)
            {
                //начальное время проигрывателя в секундах с 01.01.2001 0:00:00
                response.AddPayload(BitConverter.GetBytes(0));
                //начальное смещение времени проигрывателя в милисекундах
                response.AddPayload(BitConverter.GetBytes((ushort)0));
                // код записи 0 - лог
                response.AddPayload(new byte[1] { 0 });
                //empty message
                response.AddPayload(Encoding.ASCII.GetBytes("\0"));
            }

            bool allDataInPacket = true;
            foreach (var item in journalItems)
            {
                var chunk = BuildLogChunk(item);

                // Packing stops at the first record that would bring the payload to 4095 bytes or
                // more. Later records, even smaller ones, are not tried.
                if (response.AppLevelPayload.Length + chunk.Length >= 4095)
                {
                    allDataInPacket = false;
                    break;
                }

                response.AddPayload(chunk);
            }
            //ВНИМАНИЕ!! Не помещаются все данный в пакет отправляем сколько удалось и указываем, что данные не влезли.
            if (!allDataInPacket)
            {
                // The payload is copied to an array so that byte 3 can be set to zero, and then it
                // is reassigned to the reply.
                byte[] payloadArray = response.AppLevelPayload.Span.ToArray();
                payloadArray[3] = 0;
                response.AppLevelPayload = payloadArray.AsMemory();
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Logs the session out before releasing DAC bindings. A failed unbind is written to the
        /// AMR journal and the loop continues with the next session.
        /// </summary>
        private Task<AmrMessage> OnLogOff(AmrSessionContext session, AmrMessage message)
        {
            //Выходим из системы
            session.Logout();

            //закрываем все DAC подключения инициированные данным подключением
            var dacBindeds = _sessionsTable.Sessions.Where(x => x.DacSocket?.MessageAwaiterId == session.Connection.Id);
            // The Where query is lazy and is evaluated against the session table here.
            foreach (var dacBinded in dacBindeds)
                try
                {
                    dacBinded.DacSocket.Unbind(session.Connection);
                }
                catch (Exception ex)
                {
                    _logger.AMR(JournalLevelCode.Unknown, ex.Message ?? "");
                }

            return Task.FromResult(AmrMessageCreator.AMRCreateACK(message));
        }

        private Task<AmrMessage> OnLogOn(AmrSessionContext session, AmrMessage message)
        {
            // The payload is ASCII login and password separated by NUL. A payload without a NUL
            // leaves data with one element, so data[1] throws and the client gets an
            // INVALID_INPUT_PARAMETERS NAK.
            var data = Encoding.ASCII.GetString(message.AppLevelPayload.ToArray()).Split("\0",
                StringSplitOptions.None);

            // The session ID is passed to the auth provider along with the credentials. A refusal
            // becomes ACCESS_DENIED through CENCException.
            if (!_userAuthProvider.LogIn(data[0], data[1], session.Id, out var user))
                throw new CENCException(AmrErrorCode.ACCESS_DENIED);

            //Запоминаем состояние сессии с точки зрения авторизации
            session.Login(user);
            return Task.FromResult(AmrMessageCreator.AMRCreateACK(message));
        }

        /// <summary>
        /// Incoming ACK and NAK messages are consumed silently. A null reply tells HandleMessage to
        /// send nothing.
        /// </summary>
        private Task<AmrMessage?> OnAck(AmrSessionContext session, AmrMessage message)
        {
            return Task.FromResult((AmrMessage?)null);
        }

        private Task<AmrMessage?> OnNak(AmrSessionContext session, AmrMessage message)
        {
            return Task.FromResult((AmrMessage?)null);
        }

        /// <summary>
        /// Payload: byte 0 must be 0x00, bytes 1–4 are the start and bytes 5–8 the end, as seconds
        /// from _startTime. No local offset is added here, unlike OnRdJournal. Devices with
        /// configuration changes in the range are packed like journal records.
        /// </summary>
        private async Task<AmrMessage> OnRdPoolConfig(AmrSessionContext session, AmrMessage message)
        {
            var startTimeStamp = message.AppLevelPayload[0..];
            // A non-zero first byte is rejected with INVALID_INPUT_PARAMETERS.
            if(startTimeStamp.Span[0] != 0x00)
            {
                throw new CENCException(AmrErrorCode.INVALID_INPUT_PARAMETERS);
            }
            startTimeStamp = message.AppLevelPayload[1..];
            var startTimeSec = BitConverter.ToUInt32(startTimeStamp.Span);
            var endTimeStamp = message.AppLevelPayload[(1+4)..];
            var endTimeSec = BitConverter.ToUInt32(endTimeStamp.Span);
            
            // Both bounds go to the journals service, which chooses the devices.
            var StartTime = _startTime + TimeSpan.FromSeconds(startTimeSec);
            var EndTime = _startTime + TimeSpan.FromSeconds(endTimeSec);

            var devices = await _journalsService.GetDeviceByChangeConfigPeriod(StartTime, EndTime).ConfigureAwait(false);

            AmrMessage resp = AmrMessageCreator.AMRCreateACK(message);
            resp.AddPayload(new byte[] { 0x01 });
            // An empty result gets one all-zero record of 18 bytes: 4+2+4+4+2+2.
            if (!devices.Any())
            {
                resp.AddPayload(BitConverter.GetBytes(0));
                resp.AddPayload(BitConverter.GetBytes((ushort)0));
                resp.AddPayload(BitConverter.GetBytes(0));
                resp.AddPayload(BitConverter.GetBytes(0));
                resp.AddPayload(BitConverter.GetBytes((ushort)0));
                resp.AddPayload(new byte[2] { 0x00, 0x00 });

                return resp;
            }

            bool allDataInPacket = true;

            foreach (var d in devices)
            {
                var chunk = BuildDeviceChangeConfigInfoChunk(d);
                // The same 4095-byte bound as in OnRdJournal applies. The record that would cross
                // it and all later records are dropped.
                if (resp.AppLevelPayload.Length + chunk.Count() >= 4095)
                {
                    allDataInPacket = false;
                    break;
                }
                resp.AddPayload(chunk.ToArray());
            }
            //ВНИМАНИЕ!! Не помещаются все данный в пакет отправляем сколько удалось и указываем, что данные не влезли.
            if (!allDataInPacket)
            {
                byte[] payloadArray = resp.AppLevelPayload.Span.ToArray();
                payloadArray[3] = 0;
                resp.AppLevelPayload = payloadArray.AsMemory();

            }
            return resp;
        }

        /// <summary>
        /// Payload: byte 0 must be 0x00, then a 4-byte ATID. The reply carries the device's system
        /// address and a connected flag. An unknown ATID gives address 0 and 0x00, not a NAK.
        /// </summary>
        private async Task<AmrMessage> OnRdState(AmrSessionContext session, AmrMessage message)
        {
            if (session == null) { throw new ArgumentNullException("session"); }
            if (message == null) { throw new ArgumentNullException("message"); }
            if(message.AppLevelPayload.Length < 5)
            {
                throw new ArgumentException("Payload length invalid");
            }
            AmrMessage resp = AmrMessageCreator.AMRCreateACK(message);
            
            // Any other query kind throws NotImplementedException, which HandleMessage answers
            // with INVALID_INPUT_PARAMETERS.
            if(message.AppLevelPayload.Span[0] != 0x00)
            {
                throw new NotImplementedException("Must be ST_CONNS");
            }
            uint systemAddress = 0;
            bool IsConnected = false;
            // Bytes 1–4 hold the ATID in host byte order.
            uint atid = BitConverter.ToUInt32(message.AppLevelPayload[1..].Span);
            var device = await _db.Devices.FirstOrDefaultAsync(x => x.ATID == atid);
            if(device != null) {
                systemAddress = device.SystemAddress;
                // The live session is found by ATID. A device in the database without a session is
                // reported as not connected.
                DeviceSessionContext? deviceSession = _sessionsTable.Sessions.FirstOrDefault(x => x.ATID == device.ATID);
                if (deviceSession != null)
                {
                    IsConnected = deviceSession.IsConnected;
                }
            }

            // 4 address bytes plus 1 flag byte are appended to the ACK.
            resp.AddPayload(BitConverter.GetBytes(systemAddress));
            resp.AddPayload(IsConnected ? new byte[1] { 0x01 } : new byte[1] { 0x00 });


            return resp;
        }

        /// <summary>
        /// Byte 0 selects the register. The chosen read handler gets the whole message and parses
        /// the object key from byte _regWriteOffset on.
        /// </summary>
        private Task<AmrMessage> OnRdReg(AmrSessionContext session, AmrMessage message)
        {
            if (session == null) { throw new ArgumentNullException("session"); }
            if (message == null) { throw new ArgumentNullException("message"); }
            if (message.AppLevelPayload.Length < 1)
            {
                throw new ArgumentException("App level payload invalid");
            }
            // The cast accepts any byte value, so unsupported IDs are caught by the table lookup
            // below.
            ServerRegisters regId = (ServerRegisters)message.AppLevelPayload.Span[0];

            if (!_regReadHandlers.ContainsKey(regId))
            {
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);
            }

            return Task.FromResult(_regReadHandlers[regId].Invoke(message));
        }

        /// <summary>
        /// Answers 0x01 if the requested journal's level differs from the value 255, otherwise
        /// 0x00. Unknown journal codes also give 0x00. Byte 1 is read without a length check, so a
        /// 1-byte payload throws.
        /// </summary>
        private AmrMessage OnRdRegDebugJurnls(AmrMessage message)
        {
            byte jurnalCode = message.AppLevelPayload.Span[_regWriteOffset];
            var config = _logConfig;
            // With no logging configuration, the answer is 0x01 for every journal.
            if (config == null)
            {
                return AmrMessageCreator.AMRCreateACK(message, new byte[] { 0x01 });
            }
            bool isBoolTrue = false;
            // Each case compares one journal's configured level with the value 255.
            switch (jurnalCode)
            {
                case (byte)JournalCode.START: isBoolTrue = config.Start != (JournalLevelCode)255; break;
                case (byte)JournalCode.CONFIG: isBoolTrue = config.Config != (JournalLevelCode)255; break;
                case (byte)JournalCode.ERROR: isBoolTrue = config.Errors != (JournalLevelCode)255; break;
                case (byte)JournalCode.AMR: isBoolTrue = config.AMR != (JournalLevelCode)255; break;
                case (byte)JournalCode.DEVICE: isBoolTrue = config.Device != (JournalLevelCode)255; break;
            }

            return AmrMessageCreator.AMRCreateACK(message, new byte[] { isBoolTrue ? (byte)0x01 : (byte)0x00 });
        }

        /// <summary>
        /// Needs the register byte plus a 4-byte device ID. The record from the device register
        /// service is serialized after the ACK.
        /// </summary>
        private AmrMessage OnRdRegDevice(AmrMessage message)
        {
            if (message.AppLevelPayload.Length < 1 + 4)
            {
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);
            }

            var objectId = message.AppLevelPayload[_regWriteOffset..].Span;
            uint id = BitConverter.ToUInt32(objectId);

            // Lookup failure is left to the register service. Whatever it throws goes through
            // HandleMessage's catch blocks.
            DeviceRegisterRecord deviceRecord = _deviceRegisterService.Read(id);

            AmrMessage resp = AmrMessageCreator.AMRCreateACK(message);
            resp.AddPayload(deviceRecord.ToBytes());

            return resp;
        }

        /// <summary>
        /// Same layout as OnRdRegDevice: register byte, then a 4-byte device-type ID.
        /// </summary>
        private AmrMessage OnRdRegDevtype(AmrMessage message)
        {
            if (message.AppLevelPayload.Length < 1 + 4)
            {
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);
            }

            var objectId = message.AppLevelPayload[_regWriteOffset..].Span;
            uint id = BitConverter.ToUInt32(objectId);

            DeviceTypeRegisterRecord deviceTypeRecord = _deviceTypeRegisetrService.Read(id);

            AmrMessage resp = AmrMessageCreator.AMRCreateACK(message);
            resp.AddPayload(deviceTypeRecord.ToBytes());

            return resp;
        }

        /// <summary>
        /// Needs the register byte plus a 1-byte journal code, 2 bytes in all.
        /// </summary>
        private AmrMessage OnRdRegJurnlsDepth(AmrMessage message)
        {
            if (message.AppLevelPayload.Length < 2)
            {
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);
            }

            int index = _regWriteOffset;
            // The journal code byte itself is the key for the depth register service.
            byte journalCode = message.AppLevelPayload.Span[index];

            JournalDepthRegisterRecord journalDepthRegister = _journalDepthRegisterService.Read(journalCode);

            return AmrMessageCreator.AMRCreateACK(message, journalDepthRegister.ToBytes());
        }

        /// <summary>
        /// Same layout as OnRdRegDevice: register byte, then a 4-byte user ID.
        /// </summary>
        private AmrMessage OnRdRegUser(AmrMessage message)
        {
            if (message.AppLevelPayload.Length < 1 + 4)
            {
                throw new CENCException(AmrErrorCode.INVALID_REQUEST);
            }

            int index = _regWriteOffset;
            var objectId = message.AppLevelPayload.Span[index..];
            uint id = BitConverter.ToUInt32(objectId);

            UserRegisterRecord userRegister = _usersRegisterService.Read(id);

            return AmrMessageCreator.AMRCreateACK(message, userRegister.ToBytes());
        }

        // запись значения серверного регистра
        private Task<AmrMessage> OnWrReg(AmrSessionContext session, AmrMessage message)
        {
            // The reply is accumulated in error. The register handler runs only if no earlier
            // check set it.
            AmrMessage? error = null;
            if (message.AppLevelPayload.IsEmpty)
                return Task.FromResult(AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_REQUEST));
            // Only role name "admin" may write. session.User.Role is assumed set, since
            // HandleMessage has already required a login.
            if (session.User.Role.Name != "admin")
                error = AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.ACCESS_DENIED);
            ServerRegisters regId = (ServerRegisters)message.AppLevelPayload.Span[0];
            // This check runs even after an access failure, so a non-admin writing an unknown
            // register gets INVALID_INPUT_PARAMETERS instead of ACCESS_DENIED.
            if (!_regWriteHandlers.ContainsKey(regId))
                error = AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_INPUT_PARAMETERS);
            // On success, error holds the handler's ACK or NAK.
            if (error == null)
            {
                error = _regWriteHandlers[regId].Invoke(message);
            }
                
            return Task.FromResult(error);
        }

        /// <summary>
        /// Writes to this register are always refused with INVALID_INPUT_PARAMETERS.
        /// </summary>
        private AmrMessage OnWrRegDebugJurnls(AmrMessage message)
        {
            return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_INPUT_PARAMETERS);
        }

        /// <summary>
        /// Data after the register byte is a 1-byte journal code and a 4-byte depth. For example,
        /// [reg, code, d0, d1, d2, d3] is 6 bytes. The service's boolean result picks ACK or NAK.
        /// </summary>
        private AmrMessage OnWrRegJurnlsDepth(AmrMessage message)
        {
            // There is no length check here, so a payload shorter than 6 bytes throws while
            // parsing and comes back as an INVALID_INPUT_PARAMETERS NAK.
            var payload = message.AppLevelPayload.Span[_regWriteOffset..];
            JournalDepthRegisterRecord rec = new JournalDepthRegisterRecord
            {
                JournalCode = (JournalCode)payload[0],
                Depth = BitConverter.ToUInt32(payload[1..])
            };
            if (_journalDepthRegisterService.Write(rec))
            {
                return AmrMessageCreator.AMRCreateACK(message);
            }
            else
            {
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_INPUT_PARAMETERS);
            }
        }

        /// <summary>
        /// Everything after the register byte is decoded by DeviceRegisterRecord.BytesToDevice. A
        /// rejected write becomes INVALID_INPUT_PARAMETERS.
        /// </summary>
        private AmrMessage OnWrRegDevice(AmrMessage message)
        {
            int index = _regWriteOffset;
            // The memory slice is passed as is, not copied to an array as the device-type and user
            // writers do.
            DeviceRegisterRecord deviceRegister = DeviceRegisterRecord.BytesToDevice(message.AppLevelPayload[index..]);

            if (!_deviceRegisterService.Write(deviceRegister))
            {
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_INPUT_PARAMETERS);
            }
            return AmrMessageCreator.AMRCreateACK(message);
        }

        /// <summary>
        /// The guard requires more than 1+4+2 bytes, so at least 8. A 7-byte payload gives 0 and is
        /// rejected with INVALID_REQUEST.
        /// </summary>
        private AmrMessage OnWrRegDevtype(AmrMessage message)
        {
            // Parsing beyond this minimum size is left to BytesToDeviceTypeDTO.
            if (message.AppLevelPayload.Length - _regWriteOffset - 4 - 2 <= 0)
            {
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_REQUEST);
            }
            IRegisterService<DeviceTypeRegisterRecord> deviceTypeRegister = _deviceTypeRegisetrService;
            DeviceTypeRegisterRecord record = DeviceTypeRegisterRecord.BytesToDeviceTypeDTO(
                message.AppLevelPayload.Span[_regWriteOffset..].ToArray());

            if (!deviceTypeRegister.Write(record))
            {
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_INPUT_PARAMETERS);
            }
            else
            {
                return AmrMessageCreator.AMRCreateACK(message);
            }
        }

        /// <summary>
        /// Uses the same 8-byte minimum as OnWrRegDevtype. The bytes after the register ID are
        /// decoded by BytesToUserDTO and written through the user register service.
        /// </summary>
        private AmrMessage OnWrRegUser(AmrMessage message)
        {
            if (message.AppLevelPayload.Length - _regWriteOffset - 4 - 2 <= 0)
            {
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_REQUEST);
            }
            IRegisterService<UserRegisterRecord> userRegister = _usersRegisterService;
            UserRegisterRecord user = UserRegisterRecord.BytesToUserDTO(
                message.AppLevelPayload.Span[_regWriteOffset..].ToArray());
            if (!userRegister.Write(user))
                return AmrMessageCreator.AMRCreateNak(message, AmrErrorCode.INVALID_INPUT_PARAMETERS);
            else
                return AmrMessageCreator.AMRCreateACK(message);
        }

        /// <summary>
        /// The read and write tables register the same five registers. The main table has no entry
        /// for a DACSTOP type, because stopping goes through DACSTART with a DCSTOP byte.
        /// </summary>
        private void InitHandlers()
        {
            _regWriteHandlers = new Dictionary<ServerRegisters, Func<AmrMessage, AmrMessage>>()
            {
                { ServerRegisters.USER_REGISTERS, OnWrRegUser},
                { ServerRegisters.DEVICE_REGISTERS, OnWrRegDevice},
                { ServerRegisters.DEVICE_TYPE_REGISTERS,OnWrRegDevtype },
                { ServerRegisters.DEBUG_JOURNAL_REGISTERS,OnWrRegDebugJurnls },
                { ServerRegisters.JSONRNAL_DEPTH_REGISTERS,OnWrRegJurnlsDepth },
            };

            _regReadHandlers = new Dictionary<ServerRegisters, Func<AmrMessage, AmrMessage>>()
            {
                { ServerRegisters.USER_REGISTERS, OnRdRegUser},
                { ServerRegisters.DEVICE_REGISTERS, OnRdRegDevice},
                { ServerRegisters.DEVICE_TYPE_REGISTERS,OnRdRegDevtype },
                { ServerRegisters.DEBUG_JOURNAL_REGISTERS,OnRdRegDebugJurnls },
                { ServerRegisters.JSONRNAL_DEPTH_REGISTERS,OnRdRegJurnlsDepth },
            };

            // Message types not listed here are rejected by HandleMessage with INVALID_REQUEST.
            _handelrs = new Dictionary<AmrMessageType, Func<AmrSessionContext, AmrMessage, Task<AmrMessage?>>>
            {
                { AmrMessageType.ACK, OnAck },
                { AmrMessageType.NAK, OnNak },
                { AmrMessageType.INFO, OnInfo },
                { AmrMessageType.LOGON, OnLogOn },
                { AmrMessageType.LOGOFF, OnLogOff },
                { AmrMessageType.DACSTART, OnDacControl },
                { AmrMessageType.DAC, OnDac },
                { AmrMessageType.WRREG, OnWrReg },
                { AmrMessageType.RDREG, OnRdReg },
                { AmrMessageType.RDSTATE, OnRdState },
                { AmrMessageType.RDJOURNAL, OnRdJournal },
                { AmrMessageType.RDPOOLCONFIG, OnRdPoolConfig },
            };
        }

        /// <summary>
        /// A record is 4 bytes of whole seconds from _startTime, 2 bytes of milliseconds, 1 byte of
        /// journal code, then the ASCII message and a NUL. For example, the message "abc" yields
        /// 4+2+1+4 = 11 bytes.
        /// </summary>
        private byte[] BuildLogChunk(LogInDb log)
        {
            var result = new List<byte>();
            // The cast to uint truncates fractional seconds. The milliseconds are sent separately
            // below.
            result.AddRange(BitConverter.GetBytes((uint)(log.Logged - _startTime).TotalSeconds));
            result.AddRange(BitConverter.GetBytes((ushort)log.Logged.Millisecond));
            result.Add((byte)log.GetJournalCode());
            result.AddRange(Encoding.ASCII.GetBytes($"{log.Message}\0"));

            return result.ToArray();
        }

        /// <summary>
        /// A record is the change time (4-byte seconds and 2-byte milliseconds), then the ATID,
        /// system address and direct-access port in their BitConverter sizes, then the
        /// NUL-terminated serial and device type name.
        /// </summary>
        private IEnumerable<byte> BuildDeviceChangeConfigInfoChunk(Device device)
        {
            var result = new List<byte>();
            result.AddRange(BitConverter.GetBytes((uint)(device.LastConfigurationChange - _startTime).TotalSeconds));
            result.AddRange(BitConverter.GetBytes((ushort)device.LastConfigurationChange.Millisecond));
            result.AddRange(BitConverter.GetBytes(device.ATID));
            result.AddRange(BitConverter.GetBytes(device.SystemAddress));
            // A missing port is written as 0.
            result.AddRange(BitConverter.GetBytes(device.DirectAccessPort.GetValueOrDefault()));
            result.AddRange(Encoding.ASCII.GetBytes(device.SerialNumber + "\0"));
            result.AddRange(Encoding.ASCII.GetBytes(device.DeviceType!.TypeName + "\0"));

            return result;
        }
        /// <summary>
        /// Disposes the injected database context, which is also used by IsUserHasAccess and
        /// OnRdState, so the handler cannot query after this.
        /// </summary>
        public void Dispose()
        {
            _db.Dispose();
        }

        /// <summary>
        /// Epoch for every second count read or written in this class. DateTimeKind is unspecified.
        /// </summary>
        private static readonly DateTime _startTime = new DateTime(2001, 1, 1);
    }
}
