/*
 * A message of the AMR software. On the way out it is packed as the application level, then the
 * CRC level, then the main channel frame, with no crypto or identification level; on the way in,
 * the incoming handlers skip those two levels for it.
 */
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Application.Messages;

/// <summary>
/// A message of the AMR software: application level and CRC inside the main channel frame.
/// </summary>
public class AmrMessage : BaseMessage
{
    public override bool IsNeedAdditionalChannelLevel => true;
    public override bool IsNeedCryptoLevel => false;
    public override bool IsNeedIdentificationLevel => false;

    public new AmrMessageType Type { get => (AmrMessageType)base.Type; set => base.Type = (byte)value; }

    /// <summary>
    /// Resets the CRC state and the payload, but leaves Type as it was.
    /// </summary>
    public override void Clear()
    {
        Crc16 = 0;
        IsValidCrc = false;
        AppLevelPayload = Array.Empty<byte>();
    }

    /// <summary>
    /// Packing runs from the inside out: first the type byte and payload, then the CRC is appended,
    /// then the whole is framed.
    /// </summary>
    public override ReadOnlyMemory<byte> ToByte()
    {
        var payload = LevelPacker.PackAppLevel(this, AppLevelPayload.ToArray());
        payload = LevelPacker.PackAddChannelLevel(this, payload);
        return LevelPacker.PackMainChannelLevel(payload);
    }

    public override string ToString() => $"Type {Type}, CRC: {Crc16}";
}
