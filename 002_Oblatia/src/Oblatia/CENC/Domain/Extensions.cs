/*
 * Answers protocol capability questions from a ProtocolVersion and classifies AMR message types,
 * so callers test for a feature rather than compare versions. Each check names exactly the
 * versions it accepts. IsCE holds for every version except Unhandled and V6, and an alias such as
 * V_1_025 behaves as the member whose value it shares.
 */
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Domain.Extensions;

public static class ProtocolExtensions
{
    public static bool IsCE(this ProtocolVersion version) => version is not (ProtocolVersion.Unhandled or ProtocolVersion.V6);
    public static bool IsSupportPlan(this ProtocolVersion version) => version == ProtocolVersion.V6;
    public static bool IsSuportShortENQ(this ProtocolVersion version) => version == ProtocolVersion.NewVersion;
    public static bool IsSupportRSP(this ProtocolVersion version) => version is ProtocolVersion.NewVersion or ProtocolVersion.EncVersion;
    public static bool RequareACKOnDAC(this ProtocolVersion version) => version is ProtocolVersion.OldVersion or ProtocolVersion.Old_Encrypted_Version;
    public static string GetString(this ProtocolVersion version) => version.ToString();
    public static string GetString(this InfTags tag) => tag.ToString();
    public static bool IsNoAuthPacket(this AmrMessageType type) => type is AmrMessageType.ACK or AmrMessageType.NAK or AmrMessageType.INFO or AmrMessageType.LOGON;
    public static bool NoResponseMessage(this AmrMessageType type) => type is AmrMessageType.ACK or AmrMessageType.NAK;
}
