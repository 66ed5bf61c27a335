using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.CE;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Application.Utils
{

    public static class DeviceMessageCreator
    {
        /// <summary>
        /// создать пакет с системным адресом для квитирования нового системного адреса
        /// </summary>
        /// <returns></returns>
        public static DeviceMessage CreateACK4()
        {
            // A short frame with the single value 0x08, with no address, crypto or CRC.
            var messageToDevice = DeviceMessage.CreateShort(0x08);
            
            return messageToDevice;
        }
        private static DeviceMessage BuildBaseRespMessage(uint systemAddress,CryptoInfo crypto,UInt16 Crc16)
        {
            
           
            var retValue = new DeviceMessage()
            {
                SystemAddress = systemAddress,
                CryptoInfo = crypto
            };
            

            // Same layout as the AMR responses: the CRC16 of the request is reversed before the
            // type-specific payload follows it.
            var crcArray = BitConverter.GetBytes(Crc16);
            Array.Reverse(crcArray);
            retValue.AddPayload(crcArray);

            

            return retValue;
        }
        /// <summary>
        /// создать ANK
        /// </summary>
        /// <param name="systemAddress">системный адрес</param>
        /// <param name="crypto">данные шифрования</param>
        /// <param name="Crc16"></param>
        /// <param name="payload">полезные данные</param>
        /// <returns></returns>
        public static DeviceMessage CreateACK(uint systemAddress, CryptoInfo crypto, UInt16 crc16, byte[] payload=null)
        {
            var retValue = BuildBaseRespMessage(systemAddress, crypto, crc16);

            retValue.Type = DeviceMessageType.Type6ACK;

            if (payload != null)
            {
                retValue.AddPayload(payload);
            }
            return retValue;
        }
        /// <summary>
        /// создать ACK3
        /// </summary>
        /// <param name="systemAddress">системный адрес</param>
        /// <param name="crypto">крипто данные</param>
        /// <param name="Crc16"></param>
        /// <param name="systemAddresForDevice"></param>
        /// <returns></returns>
        public static DeviceMessage CreateACK3(uint systemAddress, CryptoInfo crypto, UInt16 crc16, uint systemAddresForDevice)
        {
            var retValue = BuildBaseRespMessage(systemAddress, crypto, crc16);

            retValue.Type = DeviceMessageType.Type7ACK3;
                        
            // The new device address follows the CRC as four bytes in host byte order.
            retValue.AddPayload(BitConverter.GetBytes(systemAddresForDevice));

            return retValue;
        }
        /// <summary>
        /// создать DAC
        /// </summary>
        /// <param name="systemAddress"></param>
        /// <param name="cryptoInfo"></param>
        /// <param name="messageToDevice"></param>
        /// <returns></returns>
        public static DeviceMessage CreateDAC(uint systemAddress, CryptoInfo cryptoInfo,  in ReadOnlyMemory<byte> messageToDevice)
        {
            var retValue = new DeviceMessage
            {
                CryptoInfo = cryptoInfo,
                Type = DeviceMessageType.TypeDAC_DAK,
                SystemAddress = systemAddress
            };

            // The caller's bytes are copied as the whole payload; unlike ACK/NAK there is no
            // leading CRC.
            retValue.AddPayload(messageToDevice.ToArray());
            return retValue;
        }
        /// <summary>
        /// создать запрос inf
        /// </summary>
        /// <param name="session">данные сессии</param>
        /// <param name="tags">запрашиваемые теги</param>
        /// <returns></returns>
        public static DeviceMessage CreateQst(DeviceSessionContext session, IEnumerable<InfTags> tags)
        {
            var dataForSign = new StringBuilder();
            
            // Tags are comma-joined and null-terminated, for example "A,B\0", then ASCII-encoded;
            // tag names outside ASCII would be lost.
            dataForSign.Append($"{string.Join(',',tags)}\0");
            var retValue = new DeviceMessage
            {
                SystemAddress = session.SystemAddress,
                CryptoInfo = session.CryptoInfo,
                Type = DeviceMessageType.TypeQST,
                AppLevelPayload = Encoding.ASCII.GetBytes(dataForSign.ToString())
            };
            return retValue;
        }
        /// <summary>
        /// создать сообщение DC
        /// </summary>
        /// <param name="systemAddress">системный адрес</param>
        /// <param name="cryptoInfo">данные шифрования</param>
        /// <param name="type">тип сообщения DC1 или DC2</param>
        /// <returns></returns>
        public static DeviceMessage CreateDC(uint systemAddress, CryptoInfo cryptoInfo, DeviceMessageType type)
        {
            // Only DC1 and DC2 are accepted; any other type throws before a message is built.
            if (type != DeviceMessageType.Type17DC1 && type != DeviceMessageType.Type18DC2)
            {
                throw new Exception("Incorrect message type");
            }
            var retValue = new DeviceMessage
            {
                CryptoInfo = cryptoInfo,
                SystemAddress = systemAddress,
                Type = type
            };
            return retValue;
        }
        /// <summary>
        /// создать измененный ENQ2 на случай появления TX в неподходящий момент
        /// </summary>
        /// <returns></returns>
        internal static DeviceMessage CreateEnq2()
        {
            // The two bool arguments differ from CreateEnq (false,true against false,false), and
            // no address or crypto is set.
            var retValue = new DeviceMessage(Array.Empty<byte>().AsMemory(),false,true, DeviceMessageType.TypePPE);
            
            return retValue;
        }
        /// <summary>
        /// создать enq
        /// </summary>
        /// <param name="systemAddress">системный адрес</param>
        /// <param name="cryptoInfo">объект криптографии</param>
        /// <returns></returns>
        internal static DeviceMessage CreateEnq(uint systemAddress, CryptoInfo cryptoInfo)
        {
            // ENQ carries an empty payload but does carry the address and crypto info.
            var retValue = new DeviceMessage(Array.Empty<byte>().AsMemory(), false, false,DeviceMessageType.Type5ENQ)
            {
                SystemAddress = systemAddress,
                CryptoInfo = cryptoInfo
            };


            return retValue;
        }

        /// <summary>
        /// создать сообщение NEK
        /// </summary>
        /// <param name="systemAddress"></param>
        /// <param name="crypto"></param>
        /// <param name="crc16"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public static DeviceMessage CreateNak(uint systemAddress, CryptoInfo crypto, UInt16 crc16, params DeviceErrorCode[] errors)
        {
            var retValue = BuildBaseRespMessage(systemAddress, crypto, crc16);

            retValue.Type = DeviceMessageType.Type21NAK;

            //добавим ошибки
            foreach (var error in errors.Cast<byte>()
                         .Select(x => BitConverter.GetBytes((uint)x)).ToArray())
            {
                retValue.AddPayload(error);
            }
         
            return retValue;
        }
        /// <summary>
        /// создать запрос TSN
        /// </summary>
        /// <param name="cryptoInfo">данные шифрования</param>
        /// <param name="systemAddress">системный адрес</param>
        /// <param name="timeForTSN">время</param>
        /// <returns></returns>
        public static DeviceMessage CreateTSN(CryptoInfo cryptoInfo, uint systemAddress, DateTime timeForTSN)
        {
            var retValue = new DeviceMessage
            {
                Type = DeviceMessageType.TypeTSN,
                CryptoInfo = cryptoInfo,
                SystemAddress = systemAddress
            };

            // The time is converted through CencTime, and its TSN format is the whole payload.
            var timePyaload = new CencTime(timeForTSN);
            
            
            retValue.AddPayload(timePyaload.ToTsnFormat());

            return retValue;
        }
    }
}
