using Oblatia.CENC.Crypto;

namespace Oblatia.CENC.Domain;

public interface IClock
{
    DateTime Now { get; }
}

/// <summary>
/// Cipher, hash and key of a device's crypto level; by default no cipher and SHA-1.
/// </summary>
public class CryptoInfo
{
    public byte[] Key { get; set; } = Array.Empty<byte>();
    public IChipher Chipher { get; set; } = new NullChipher();
    public IHash Hash { get; set; } = new SHA1Hash();
}
