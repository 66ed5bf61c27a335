/*
 * Forwards the application payload of a DAC message from a device to the session's DAC socket,
 * then decides whether to acknowledge it. The payload is sent only when the socket's message
 * awaiter reports a connection; otherwise nothing is forwarded. Any failure while sending is
 * logged to both the session journal and the logger. It is then rethrown as a CENCException with
 * NotSupportedByStack. Whether an ACK is returned depends on the session's protocol version.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;
using System;
using System.Threading.Tasks;


namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices
{
    public class DacHandler : IDeviceMessageHandler
    {
        private readonly ICeLogger _logger;

        public DacHandler(ICeLogger logger)
        {
            _logger = logger;
        }
        public void Dispose()
        {
        }

        public async Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message, IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
        {
            try
            {
                if (session.DacSocket.MessageAwaiter?.IsConnected == true)
                {
                    await session.DacSocket.SendToAmr(message.AppLevelPayload);
                }
            }
            catch (System.Exception ex)
            {
                session.Log(JournalLevelCode.Device, $"Error: \"{ex}\"");
                _logger.Error(ex);
                throw new CENCException(DeviceErrorCode.NotSupportedByStack);
            }
            if (!session.ProtocolVersion.RequareACKOnDAC())
            {
                return DefaultNoResponseResult.Instance;
            }
            else
            {
                // The ACK is built from the incoming message and carries no extra payload.
                return new DefaultResponseMessageResult<DeviceMessage>(message.CreateACK(session, null));
            }
        }
    }
}
