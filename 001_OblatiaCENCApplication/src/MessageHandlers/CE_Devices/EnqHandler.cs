/*
 * Answers device enquiries. Each call stamps the session's last ping time. ENQ is answered with an
 * ACK to the sender's system address that echoes the received CRC under the session's crypto info.
 * ENQ2 is answered with a bare ACK4. Any other message type throws CENCException with
 * NotSupportedByStack.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;

using System;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices
{
    public class EnqHandler : IDeviceMessageHandler
    {
        private readonly IClock _clock;

        public EnqHandler(IClock clock)
        {
            _clock = clock;
        }

        public Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message, IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
        {
            // The time is stamped before the type check, so even an unsupported type updates the
            // ping time.
            session.LastPingTime = _clock.Now;
            var result = message.Type switch
            {
                DeviceMessageType.ENQ => CreateENQResponce(session, message),
                DeviceMessageType.ENQ2 => CreateENQ2Responce(),
                _ => throw new CENCException(DeviceErrorCode.NotSupportedByStack),
            };
            return Task.FromResult((ICENCActionResult)new DefaultResponseMessageResult<DeviceMessage>(result));
        }

        private static DeviceMessage CreateENQ2Responce()
        {
            return DeviceMessageCreator.CreateACK4();
        }

        private static DeviceMessage CreateENQResponce(DeviceSessionContext session, DeviceMessage message)
        {
            // No payload is attached to this ACK.
            return DeviceMessageCreator.CreateACK(message.SystemAddress, session.CryptoInfo, message.Crc16, null);
        }

        public void Dispose()
        {
        }
    }
}
