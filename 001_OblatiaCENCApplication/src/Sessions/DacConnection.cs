/*
 * Couples one device session with at most one AMR connection, the MessageAwaiter, for direct data
 * exchange. TryBind claims the slot and Unbind releases it, both under _bindLocker. For CE
 * protocols they also send the device a DC enable or disable message. The binding counts as active
 * only while data moved in either direction within DacConnectionLifetime, so an idle binding can
 * be taken over by a new connection. SendToDevice and SendToAmr carry the data, wrapping it by
 * protocol version and by the bound behaviour.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Extensions;
using System;
using System.Buffers;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Sessions
{
    public class DacConnection : IDacConnection
    {
        private ConnectionBehaviour _behaviour = default;
        public TimeSpan DacConnectionLifetime { get; set; } = TimeSpan.FromSeconds(30);

        private readonly DeviceSessionContext _deviceSession;

        public DacConnection(DeviceSessionContext deviceSession)
        {
            _deviceSession = deviceSession;
        }
        public ConnectionBehaviour AMRBehaviour => _behaviour;

        public IConnection? MessageAwaiter { get; private set; }

        public uint SystemAddress => _deviceSession?.SystemAddress ?? 0;

        public ushort DirectAccessPort => _deviceSession?.DirectAccessPort ?? 0;

        /// <summary>
        /// Time of the last message passed to the AMR. Together with _lastSend, it keeps
        /// IsDacSessionActive true.
        /// </summary>
        private DateTime _lastAccepted;
        private DateTime _lastSend;
        private object _bindLocker =new object();
        public bool TryBind(IConnection connection, ConnectionBehaviour behaviour)
        {
            if(_deviceSession== null)
            {
                _deviceSession?.Log(JournalLevelCode.Critical, "NULL DEVICE");
                return false;
            }
            if (connection == null)
            {
                _deviceSession?.Log(JournalLevelCode.Critical, "NULL AMR"); ;
                return false;
            }
            // Re-binding the same connection only updates the behaviour. This check runs before
            // the lock.
            if (MessageAwaiter == connection)
            {
                _behaviour = behaviour;
                return true;
            }

            lock (_bindLocker)
            {
                // An idle binding is replaced here without Unbind, so no DC disable is sent for
                // the previous connection.
                if (!IsDacSessionActive)
                {
                    MessageAwaiter = connection;
                    _deviceSession?.Log(JournalLevelCode.Information,
                        $"DAC connection established {MessageAwaiter.Id}");
                    // Starts the lifetime window, so the new binding is active for
                    // DacConnectionLifetime even before any traffic.
                    _lastSend = DateTime.UtcNow;
                    try
                    {
                        if (_deviceSession.ProtocolVersion.IsCE())
                        {
                            // Blocks inside the lock until the DC enable is sent. Send failures
                            // are swallowed, and the bind still succeeds.
                            TurnOnDacMode().GetAwaiter().GetResult();
                        }
                    }
                    catch (Exception) { }
                    _behaviour = behaviour;
                    return true;
                }
                // Same connection identified by Id but a different object still succeeds and
                // updates the behaviour.
                if (MessageAwaiter?.Id == connection.Id)
                {
                    _behaviour = behaviour;
                    return true;
                }
            }

            // Reached when another connection holds an active binding.
            return false;
        }

        public async Task SendToDevice(ReadOnlyMemory<byte> toDevice)
        {
            if (_deviceSession == null) return;
            _lastSend = DateTime.UtcNow;
            // Protocols without plan support get a DAC envelope with the session's system address
            // and crypto info. Others get the payload as a plain message.
            var message = !_deviceSession!.ProtocolVersion.IsSupportPlan()
                ? DeviceMessageCreator.CreateDAC(_deviceSession.SystemAddress, _deviceSession.CryptoInfo, toDevice)
                : DeviceMessage.CreatePlainMessage(toDevice);
            await _deviceSession.Send(message);
        }


        public async Task SendToAmr(ReadOnlyMemory<byte> message)
        {
            // Data arriving when no binding is active is dropped. Without this, an expired binding
            // could still receive data.
            if (!IsDacSessionActive)
                return;
            _lastAccepted = DateTime.UtcNow;
            var output = MessageAwaiter?.Transport?.Output;
            if (output == null)
            {
                _deviceSession?.Log(JournalLevelCode.Information, "Message recipient missing");
                return;
            }

            // DAC behaviour wraps the payload in an AMR DAC message, and Plan forwards the raw
            // bytes. Any other behaviour value writes nothing.
            switch (AMRBehaviour)
            {
                case ConnectionBehaviour.DAC:
                    var dac = AmrMessageCreator.AMRCreateDAC((uint)_deviceSession!.SystemAddress, message).ToByte();
                    await output.WriteAsync(dac);
                    break;
                case ConnectionBehaviour.Plan:
                    await output.WriteAsync(message).ConfigureAwait(false);
                    break;
            }
        }

        public void Unbind(IConnection awaiter)
        {
            if (awaiter == null)
                return;
            lock (_bindLocker)
            {
                // Only the currently bound connection can unbind. Any other connection is ignored,
                // and no DC message is sent for it.
                if (awaiter == MessageAwaiter)
                {
                    _deviceSession?.Log(JournalLevelCode.Information, $"DAC connection complete with {awaiter.Id}");
                    MessageAwaiter = null;
                    _lastAccepted = DateTime.MinValue;
                    try
                    {
                        if (_deviceSession.ProtocolVersion.IsCE())
                        {
                            TurnOffDacMode().GetAwaiter().GetResult();
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Clears the binding unconditionally and without any DC disable message. Setting _lastSend
        /// to its minimum keeps only _lastAccepted in the activity check.
        /// </summary>
        public void UnbindAwaiter()
        {
            lock (_bindLocker)
            {
                _deviceSession?.Log(JournalLevelCode.Critical, "Awaiter unbinded");
                _lastSend = DateTime.MinValue;
                MessageAwaiter = null;
            }
        }

        /// <summary>
        /// Active means bound and either direction used within the lifetime. For example, with 30
        /// s, a last send 40 s ago and a last AMR message 10 s ago still count as active.
        /// </summary>
        public bool IsDacSessionActive => MessageAwaiter != null && (DateTime.UtcNow - _lastSend < DacConnectionLifetime ||
                                                                     DateTime.UtcNow - _lastAccepted < DacConnectionLifetime);

        private async Task TurnOnDacMode()
        {
            if (_deviceSession.ProtocolVersion.IsCE())
            {
                _deviceSession?.Log(JournalLevelCode.Critical, "Try send DC2");
                await (_deviceSession?.Send(DeviceMessageCreator.CreateDC(_deviceSession.SystemAddress
                    , _deviceSession.CryptoInfo, DeviceMessageType.DCDataEnabled))!);
            }
        }

        private async Task TurnOffDacMode()
        {
            if (_deviceSession.ProtocolVersion.IsCE())
            {
                _deviceSession?.Log(JournalLevelCode.Critical, "Try send DC1");
                await (_deviceSession?.Send(DeviceMessageCreator.CreateDC(_deviceSession.SystemAddress
                    , _deviceSession.CryptoInfo, DeviceMessageType.DCDataDisabled))!);
            }
        }

        public Guid DeviceSessionId => _deviceSession?.Id ?? Guid.Empty;
        public Guid MessageAwaiterId => MessageAwaiter?.Id ?? Guid.Empty;
    }
}
