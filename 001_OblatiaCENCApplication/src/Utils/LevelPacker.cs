/*
 * Builds the byte layers of an outgoing message, each method wrapping the bytes it is given. The
 * application level prefixes the type byte and the identity level prefixes the 4-byte system
 * address. The crypto level appends a random nonce, the data length and a hash, then encrypts the
 * whole. The add-channel level appends a CRC16, and the main-channel level frames and escapes the
 * result. PackAddChannelLevel also stores the computed CRC on the packet.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;

namespace Oblatia.CENC.Application.Utils;

public static class LevelPacker
{
    public static byte[] PackAddChannelLevel(BaseMessage packet, byte[] dataToPack)
    {
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }
        if (dataToPack == null)
        {
            throw new ArgumentNullException(nameof(dataToPack));
        }
        var crc16 = Crc.Crc16(dataToPack, dataToPack.Length);
        var crcInCeOrder = CRC16Util.GetBytesCeOrder(crc16);
        packet.Crc16 = crc16;
        // The CRC covers only dataToPack and fills the last two bytes, after a copy of the data.
        var returnBytes = new byte[crcInCeOrder.Length + dataToPack.Length];
        for (int i = 0; i < dataToPack.Length; i++)
            returnBytes[i] = dataToPack[i];
        returnBytes[returnBytes.Length - 2] = crcInCeOrder[0];
        returnBytes[returnBytes.Length - 1] = crcInCeOrder[1];
        return returnBytes;
    }

    public static byte[] PackAppLevel(BaseMessage packet, byte[]? payload)
    {
        payload ??= Array.Empty<byte>();
        System.Diagnostics.Debug.Assert(packet != null, "Packet is null");

        // A null or empty payload yields a single byte holding only the message type.
        var packetAppLevelBytes = new byte[1];
        if (payload is not null && payload.Length > 0)
        {
            packetAppLevelBytes = new byte[payload.Length + 1]; //add type byte

            Array.Copy(payload, 0, packetAppLevelBytes, 1, payload.Length);
        }
        packetAppLevelBytes[0] = packet.Type;
        return packetAppLevelBytes;
    }


    public static byte[] PackCryptoLevel(DeviceMessage packet, byte[] dataToPack)
    {
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }
        if (dataToPack == null)
        {
            throw new ArgumentNullException(nameof(dataToPack));
        }

        var cryptoHash = packet.CryptoInfo.Hash;
        var chipher = packet.CryptoInfo.Chipher;

        // Sizes the random padding so the plaintext (data, nonce, length, hash) lines up with the
        // cipher key length; the nonce is four bytes plus what the rest lacks of a whole block.
        long restSizeInBytes = (dataToPack.Length + // весь пакет
                                    sizeof(short) + // 2 байта информации о длине содержимой информации
                                    sizeof(int) + // Нонс
                                    cryptoHash.HashLen) % (long)(uint)chipher.KeyLen; // 20 байт для SHA1
        // Example with 10 data bytes, a 20-byte hash and KeyLen 16: 10+2+4+20 = 36, 36 % 16 = 4
        // and (16-4) % 16 = 12. The nonce is then 16 bytes and the plaintext 48. When the sum
        // already divides evenly, the outer modulo makes the padding 0 rather than a full block.
        restSizeInBytes = (chipher.KeyLen - restSizeInBytes) % chipher.KeyLen;

        var bytesToSendList = new List<byte>(dataToPack);
        var nonce = new byte[sizeof(int) + restSizeInBytes];
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);

        bytesToSendList.AddRange(nonce);
        // The length field records only the data bytes, in BitConverter order. The hash is taken
        // over data, nonce and length together.
        ushort Count = (ushort)dataToPack.Length;
        bytesToSendList.AddRange(BitConverter.GetBytes(Count));

        var hash = cryptoHash.GetHash(bytesToSendList.ToArray());
        bytesToSendList.AddRange(hash);
        return chipher.Encrypt(bytesToSendList.ToArray());
    }

    public static byte[] PackIdnetLevel(DeviceMessage packet, byte[] data)
    {
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        var idLevel = new byte[data.Length + sizeof(int)];
        // The system address is written in BitConverter byte order ahead of the data.
        var systemAddress = BitConverter.GetBytes(packet.SystemAddress);
        for (var i = 0; i < sizeof(int); i++)
        {
            idLevel[i] = systemAddress[i];
        }

        for (var i = 0; i < data.Length; i++)
        {
            idLevel[i + systemAddress.Length] = data[i];
        }
        return idLevel;
    }

    public static byte[] PackMainChannelLevel(byte[] dataToPack)
    {
        if (dataToPack == null)
        {
            throw new ArgumentNullException(nameof(dataToPack));
        }

        // Every 240 byte is doubled and the frame adds 240,2 at the front and 240,3 at the end. A
        // 4097-byte input without 240 gives exactly 4101 bytes, while any 240 in a full-size input
        // pushes it past 4101 and throws.
        if (dataToPack.Length > 4097)
            throw new CENCException(DeviceErrorCode.DATA_LENGTH_FAIL);

        var eop = dataToPack.Length * 2 + 2 + 2; //SOH, EOH
        var returnBytes = new List<byte>(eop);
        returnBytes.AddRange(new byte[] { 240, 2 });
        foreach (var b in dataToPack)
        {
            returnBytes.Add(b);
            if (b == 240)
            {
                returnBytes.Add(240);
            }
        }
        returnBytes.AddRange(new byte[] { 240, 3 });

        if (returnBytes.Count > 4101)
            throw new CENCException(DeviceErrorCode.DATA_LENGTH_FAIL);

        return returnBytes.ToArray();
    }
}
