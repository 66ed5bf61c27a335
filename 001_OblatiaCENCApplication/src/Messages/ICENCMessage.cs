/*
 * Protocol message carrying an application payload, type byte, CRC-16 with validity flag, and
 * flags for required extra levels.
 */
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application.Messages;

public interface ICENCMessage : IMessage
{
    ReadOnlyMemory<byte> AppLevelPayload { get; set ; }
    ushort Crc16 { get ; set; }
    bool IsNeedAdditionalChannelLevel { get; }
    bool IsNeedCryptoLevel { get; }
    bool IsNeedIdentificationLevel { get; }
    bool IsValidCrc { get; set; }
    byte Type { get; set; }
}
