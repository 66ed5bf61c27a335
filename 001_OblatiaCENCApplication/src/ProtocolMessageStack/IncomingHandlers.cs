using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Crypto;

namespace Oblatia.CENC.Application.ProtocolMessageStack;

/// <summary>
/// One level of an incoming frame, read back in the reverse of LevelPacker's order. A level runs
/// where the message needs it, then hands on to Next; null rejects the frame.
/// </summary>
public abstract class IncomingHandler : IIncomingHandler<ICENCMessage>
{
    protected IncomingHandler(IIncomingHandler<ICENCMessage>? next) => Next = next!;

    public IIncomingHandler<ICENCMessage> Next { get; }

    public ICENCMessage Invoke(ref ReadOnlyMemory<byte> incomingBytesToProcess, ref ICENCMessage MessageBuffer)
    {
        if (!Handle(ref incomingBytesToProcess, MessageBuffer))
            return null!;
        return Next == null ? MessageBuffer : Next.Invoke(ref incomingBytesToProcess, ref MessageBuffer);
    }

    protected abstract bool Handle(ref ReadOnlyMemory<byte> bytes, ICENCMessage message);
}

/// <summary>
/// The last two bytes are the CRC (CE order) of the rest; a wrong CRC rejects the frame.
/// </summary>
public class AdditionalChannelHandler : IncomingHandler
{
    public AdditionalChannelHandler(IIncomingHandler<ICENCMessage>? next = null) : base(next) { }

    protected override bool Handle(ref ReadOnlyMemory<byte> bytes, ICENCMessage message)
    {
        if (!message.IsNeedAdditionalChannelLevel)
            return true;
        if (bytes.Length < 2)
            return false;
        var data = bytes[..^2].ToArray();
        message.Crc16 = CRC16Util.GetCeOrderCrc(bytes[^2..]);
        message.IsValidCrc = message.Crc16 == Crc.Crc16(data, data.Length);
        bytes = data;
        return message.IsValidCrc;
    }
}

/// <summary>
/// The first four bytes are the device's system address.
/// </summary>
public class IdentificationLevelHandler : IncomingHandler
{
    public IdentificationLevelHandler(IIncomingHandler<ICENCMessage>? next = null) : base(next) { }

    protected override bool Handle(ref ReadOnlyMemory<byte> bytes, ICENCMessage message)
    {
        if (!message.IsNeedIdentificationLevel || message is not DeviceMessage deviceMessage)
            return true;
        if (bytes.Length < sizeof(uint))
            return false;
        deviceMessage.SystemAddress = BitConverter.ToUInt32(bytes.Span);
        bytes = bytes[sizeof(uint)..];
        return true;
    }
}

/// <summary>
/// Decrypts [data][nonce][ushort length][hash], checks the hash and keeps length bytes of data.
/// </summary>
public class CryptoCEHandler : IncomingHandler
{
    public CryptoCEHandler(IIncomingHandler<ICENCMessage>? next = null) : base(next) { }

    protected override bool Handle(ref ReadOnlyMemory<byte> bytes, ICENCMessage message)
    {
        if (!message.IsNeedCryptoLevel || message is not DeviceMessage deviceMessage)
            return true;
        var crypto = deviceMessage.CryptoInfo;
        var plain = crypto.Chipher.Decrypt(bytes.ToArray());
        var hashLen = crypto.Hash.HashLen;
        if (plain.Length < hashLen + sizeof(ushort))
            return false;
        var signed = plain[..^hashLen];
        deviceMessage.IsValidCrypto = crypto.Hash.GetHash(signed).AsSpan().SequenceEqual(plain.AsSpan(plain.Length - hashLen));
        var length = BitConverter.ToUInt16(signed, signed.Length - sizeof(ushort));
        if (!deviceMessage.IsValidCrypto || length > signed.Length - sizeof(ushort))
            return false;
        bytes = plain.AsMemory(0, length);
        return true;
    }
}

/// <summary>
/// The first byte is the message type, the rest its payload.
/// </summary>
public class ApplicationLevelHandler : IncomingHandler
{
    public ApplicationLevelHandler(IIncomingHandler<ICENCMessage>? next = null) : base(next) { }

    protected override bool Handle(ref ReadOnlyMemory<byte> bytes, ICENCMessage message)
    {
        if (bytes.IsEmpty)
            return false;
        message.Type = bytes.Span[0];
        message.AppLevelPayload = bytes[1..];
        bytes = ReadOnlyMemory<byte>.Empty;
        return true;
    }
}
