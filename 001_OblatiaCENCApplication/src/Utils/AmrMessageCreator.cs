/*
 * Builds AmrMessage objects sent to the AMR side. ACK and NAK replies start from
 * CreateAmrResponseBase, which puts the CRC16 of the request being answered at the front of the
 * payload. The reply type is then set and any extra bytes are appended after it. A DAC request is
 * built from scratch, with the system address followed by the packet.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Domain.Dictionaries;


namespace Oblatia.CENC.Application.Utils
{
    public static class AmrMessageCreator
    {
        /// <summary>
        /// создаёт базовое сообщение для ответа на запрос от AMR
        /// </summary>
        /// <param name="messageForResponse"></param>
        /// <returns></returns>
        static AmrMessage CreateAmrResponseBase(AmrMessage messageForResponse)
        {
            var retValue = new AmrMessage();

            // BitConverter writes in machine byte order, and Reverse turns it into high byte first
            // on a little-endian host. For example, Crc16 0x1234 gives {0x34,0x12}, which becomes
            // {0x12,0x34}.
            var crcBytes = BitConverter.GetBytes(messageForResponse.Crc16).Reverse().ToArray();

            retValue.AddPayload(crcBytes);

            return retValue;
        }
        /// <summary>
        /// Создать сообщение квитирование для FVLT
        /// </summary>
        /// <param name="messageForAck"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static AmrMessage AMRCreateACK(AmrMessage messageForAck)
        {
            if (messageForAck == null)
            {
                throw new ArgumentNullException(nameof(messageForAck));
            }
            var retMessage = CreateAmrResponseBase(messageForAck);

           
            retMessage.Type = AmrMessageType.ResACK;

            return retMessage;
        }
        public static AmrMessage AMRCreateACK(AmrMessage messageForAck, ReadOnlyMemory<byte> payload)
        {
            if (messageForAck == null)
            {
                throw new ArgumentNullException(nameof(messageForAck));
            }
            var retMessage = CreateAmrResponseBase(messageForAck);


            retMessage.Type = AmrMessageType.ResACK;
            // An empty payload adds nothing, so the result matches the single-argument ACK.
            if (payload.Length > 0)//если есть содержимое 
            {

                retMessage.AddPayload(payload);//докинем содержимое
            }



            return retMessage;
        }
        /// <summary>
        /// запрос передачи пакета DAC
        /// </summary>
        /// <param name="systemAddress">системный адрес</param>
        /// <param name="payload">пакет DAC</param>
        /// <returns></returns>
        public static AmrMessage AMRCreateDAC(uint systemAddress, ReadOnlyMemory<byte> payload)
        {
            var message = new AmrMessage
            {
                Type = AmrMessageType.ReqDAC
            };
            // The address is not reversed, unlike the CRC, so it goes out in machine order: on a
            // little-endian host 0x01020304 becomes 04 03 02 01.
            message.AddPayload(BitConverter.GetBytes(systemAddress));
            message.AddPayload(payload.ToArray());
            return message;
        }
        public static AmrMessage AMRCreateNak(AmrMessage messageForNak, AmrErrorCode []errors)
        {
            if (messageForNak == null)
            {
                throw new ArgumentNullException(nameof(messageForNak));
            }

            if (errors == null)
            {
                throw new ArgumentNullException(nameof(errors));
            }
            var retMessage = CreateAmrResponseBase(messageForNak);

            retMessage.Type = AmrMessageType.ResNAK;
            //добавим ошибки
            foreach (var error in errors)
            {
                // Each code is cut to its low byte and then widened to uint, so it takes four
                // bytes. For example, a code of 3 becomes 03 00 00 00 on a little-endian host.
                retMessage.AddPayload(BitConverter.GetBytes((uint)(byte)error));
            }

            return retMessage;

        }
        public static AmrMessage AMRCreateNak(AmrMessage messageForNak,AmrErrorCode error)
        {
            // A single code is wrapped in a one-element array, so the payload is the CRC followed
            // by four bytes.
            return AMRCreateNak(messageForNak, new AmrErrorCode[] { error});
        }

    }
}
