/*
 * Holds one device's settings and state as a plain mutable object, built from a Device entity
 * through the implicit conversion, which calls CreateDeviceDto. Nullable entity times arrive as
 * the default DateTime, a missing auth key arrives as an empty array, and tags arrive keyed by
 * InfTags instead of as rows.
 */
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Domain.Daemon;

/// <summary>
/// What the daemon knows of one device, between its session and the database.
/// </summary>
public class DeviceData
{
    public int Id { get; set; }
    public uint ATID { get; set; }
    public string? DeviceIP { get; set; }
    public string? LocalEndPoint { get; set; }
    public string SerialNumber { get; set; } = null!;
    public uint SystemAddress { get; set; }
    public byte[] AuthKey { get; set; } = Array.Empty<byte>();
    public byte CryptoAlgorithmCode { get; set; }
    public DateTime DeviceDateTime { get; set; }
    public Dictionary<InfTags, string> DeviceTags { get; set; } = new();
    public int DeviceTypeId { get; set; }
    public ushort? DirectAccessPort { get; set; }
    public ulong DisconnectionTimeout { get; set; }
    public byte HashAlgorithmCode { get; set; }
    public DateTime RegistrationDateTime { get; set; }
    public DateTime LastAcceptedPacket { get; set; }
    public DateTime LastConnectionTime { get; set; }
    public DateTime LastConfigurationChange { get; set; }
    public ProtocolVersion ProtocolVersion { get; set; }

    /// <summary>
    /// Converting a null Device throws, since CreateDeviceDto is called on it.
    /// </summary>
    public static implicit operator DeviceData(Entities.Device device) => device.CreateDeviceDto();
}
