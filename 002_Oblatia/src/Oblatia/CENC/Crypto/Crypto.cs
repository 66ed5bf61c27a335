/*
 * Supplies the cipher, hash and checksum primitives: an IChipher that passes data through
 * unchanged or applies XTEA block by block, an IHash over SHA-1, SHA-256 for passwords, and a
 * CRC-16. Helpers move the CRC in and out of two bytes, high byte first.
 */
using System.Security.Cryptography;

namespace Oblatia.CENC.Crypto;

public interface IChipher
{
    /// <summary>
    /// Block length in bytes.
    /// </summary>
    int KeyLen { get; }
    byte[] Encrypt(byte[] data);
    byte[] Decrypt(byte[] data);
}

public interface IHash
{
    int HashLen { get; }
    byte[] GetHash(byte[] data);
}

/// <summary>
/// No encryption: data is passed as it is.
/// </summary>
public class NullChipher : IChipher
{
    public int KeyLen => 1;
    public byte[] Encrypt(byte[] data) => data;
    public byte[] Decrypt(byte[] data) => data;
}

/// <summary>
/// XTEA, 32 rounds, on whole 8-byte blocks (little-endian words); a trailing partial block is
/// left as it is, so the length is kept.
/// </summary>
public class XTEA : IChipher
{
    private const uint Delta = 0x9E3779B9;
    private const int Rounds = 32;
    /// <summary>
    /// Filled once by the constructor from the first 16 key bytes as four words; any bytes beyond
    /// 16 are ignored.
    /// </summary>
    private readonly uint[] _key = new uint[4];

    public XTEA(byte[] key)
    {
        if (key == null || key.Length < 16)
            throw new ArgumentException("XTEA key must be 16 bytes", nameof(key));
        for (int i = 0; i < 4; i++)
            _key[i] = BitConverter.ToUInt32(key, i * 4);
    }

    public int KeyLen => 8;

    public byte[] Encrypt(byte[] data) => Transform(data, true);

    public byte[] Decrypt(byte[] data) => Transform(data, false);

    private byte[] Transform(byte[] data, bool encrypt)
    {
        // Works on a copy, so the caller's array is never changed.
        var result = (byte[])data.Clone();
        // Only whole blocks are visited. For 20 bytes the loop runs at offsets 0 and 8, and the
        // last 4 bytes pass through unchanged.
        for (int offset = 0; offset + 8 <= result.Length; offset += 8)
        {
            uint v0 = BitConverter.ToUInt32(result, offset), v1 = BitConverter.ToUInt32(result, offset + 4);
            if (encrypt)
            {
                uint sum = 0;
                for (int i = 0; i < Rounds; i++)
                {
                    v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + _key[sum & 3]);
                    sum += Delta;
                    v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + _key[(sum >> 11) & 3]);
                }
            }
            else
            {
                // Decryption starts from the sum that encryption ends with, 32 additions of Delta
                // wrapping modulo 2^32. It then undoes the two half-rounds in reverse order.
                uint sum = unchecked(Delta * Rounds);
                for (int i = 0; i < Rounds; i++)
                {
                    v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + _key[(sum >> 11) & 3]);
                    sum -= Delta;
                    v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + _key[sum & 3]);
                }
            }
            // Writes the words back over the copy in place. At least 8 bytes remain from offset
            // here, so both writes fit.
            BitConverter.TryWriteBytes(result.AsSpan(offset), v0);
            BitConverter.TryWriteBytes(result.AsSpan(offset + 4), v1);
        }
        return result;
    }
}

public class SHA1Hash : IHash
{
    public int HashLen => 20;
    public byte[] GetHash(byte[] data) => SHA1.HashData(data);
}

public static class HashGenerator
{
    /// <summary>
    /// Password hash: SHA-256.
    /// </summary>
    public static byte[] GenerateHash(byte[] data) => SHA256.HashData(data);
}

public static class Crc
{
    /// <summary>
    /// CRC-16/MODBUS of the first length bytes.
    /// </summary>
    public static ushort Crc16(byte[] data, int length)
    {
        // With length 0 the loop does not run and 0xFFFF is returned. A length past the end of the
        // array throws IndexOutOfRangeException.
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}

public static class CRC16Util
{
    /// <summary>
    /// CE order: high byte first.
    /// </summary>
    public static byte[] GetBytesCeOrder(ushort crc) => new[] { (byte)(crc >> 8), (byte)crc };

    /// <summary>
    /// Reads the first two bytes high byte first, the reverse of GetBytesCeOrder: bytes 0x12, 0x34
    /// give 0x1234.
    /// </summary>
    public static ushort GetCeOrderCrc(ReadOnlyMemory<byte> two) => (ushort)((two.Span[0] << 8) | two.Span[1]);
}
