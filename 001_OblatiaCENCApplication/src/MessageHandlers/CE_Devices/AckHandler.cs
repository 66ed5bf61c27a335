/*
 * Handles acknowledgements from a device by checking them against the message last sent in the
 * session. Every incoming ACK stamps the session's last-ACK time and yields no reply. If nothing
 * was sent before, the ACK is only logged. For a regular ACK, the first two payload bytes are read
 * as a CRC and compared with the last sent message's CRC. An acknowledged DAC_OFF or DAC_ON then
 * switches the session's DAC flag on CE protocol versions. ACKMessage splits such a payload into
 * that CRC and any bytes after it.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;
using Oblatia.CENC.Domain.Extensions;
using System;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices
{
    public class AckHandler : IDeviceMessageHandler
    {

        private readonly IClock _applicationTime;

        public void Dispose()
        {
        }

        public AckHandler(IClock applicationTime)
        {
            _applicationTime = applicationTime;
        }


        public Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message, IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
        {
            var lastMessage = session.LastSentMessage;
            // The time is recorded before any check, so even an unexpected ACK counts as activity.
            session.LastAckDt = _applicationTime.Now;
            if (lastMessage == null)
            {
                session.Log(JournalLevelCode.Protocol, $"Unexptected ACK");
                return Task.FromResult((ICENCActionResult)DefaultNoResponseResult.Instance);
            }
            ProcessACK(session, message, lastMessage);


            return Task.FromResult((ICENCActionResult)DefaultNoResponseResult.Instance);
        }


        private void ProcessACK(DeviceSessionContext session, DeviceMessage message, DeviceMessage lastMessage)
        {
            // ACK4 is accepted only as the answer to ENQ2. After any other last sent message it is
            // logged and otherwise ignored.
            if (message.Type == DeviceMessageType.ACK4 && lastMessage.Type != DeviceMessageType.ENQ2)
            {
                session.Log(JournalLevelCode.Protocol, $"Unexpected enq2 | Last sent {session.LastSentMessage}| Session : {session}");
            }
            else if (message.Type == DeviceMessageType.ACK4)
            {
                session.LastAckDt = _applicationTime.Now;
            }
            else
            {
                if (message.AppLevelPayload.Span.Length < 2)
                {
                    session.Log(JournalLevelCode.Device, $"Invalid ACK, CRC not found");
                }
                var ackMessage = new ACKMessage(message.AppLevelPayload);
                // A CRC mismatch is only logged as a warning and processing goes on, so the DAC
                // flag below can still change.
                if (ackMessage.CRC16 != lastMessage.Crc16)
                {
                    session.Log(JournalLevelCode.Warning, $"Invalid ACK CRC. Last sent : ${lastMessage.Crc16}. Received : ${ackMessage.CRC16}");
                }
                // The DAC state follows the command that was acknowledged, not the ACK itself. Any
                // other last sent type changes nothing.
                switch (lastMessage.Type)
                {
                    case DeviceMessageType.DAC_OFF:
                        if (session.ProtocolVersion.IsCE())
                            session.IsDacActive = false;
                        break;
                    case DeviceMessageType.DAC_ON:
                        if (session.ProtocolVersion.IsCE())
                            session.IsDacActive = true;
                        break;
                    default:
                        break;
                }

            }
        }
    }

    public readonly struct ACKMessage
    {
        public readonly ushort CRC16;
        public readonly ReadOnlyMemory<byte>? Payload;

        public ACKMessage(ReadOnlyMemory<byte> memory)
        {
            // Example: bytes [a, b, c] give CRC16 from [a, b] through CRC16Util.GetCeOrderCrc and
            // Payload [c]. Exactly two bytes give a null Payload, and fewer throw.
            if (memory.Length < 2)
                throw new ArgumentException("Invalid ack len");
            CRC16 = CRC16Util.GetCeOrderCrc(memory.Slice(0, 2));
            if (memory.Length > 2)
                Payload = memory.Slice(2);
            else
                Payload = null;
        }
    }
}
