/*
 * Models the database rows: devices and their types, users with roles and groups, tag names and
 * per-device tag values, join rows linking devices and users to groups and to each other,
 * connection sessions with their events, and a per-device connection state. Device, DeviceType and
 * User inherit an ATID alongside their own integer ID key. Device also converts itself into the
 * daemon's DeviceData, flattening nullable fields and turning its tag rows into a dictionary.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Oblatia.CENC.Domain.Daemon;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Domain.Entities;

/// <summary>
/// A record with the system-wide identifier (ATID) that AMR software addresses it by.
/// </summary>
public abstract class ATIDItem
{
    public uint ATID { get; set; }
}

public class Device : ATIDItem
{
    public int ID { get; set; }
    public string SerialNumber { get; set; } = null!;
    public uint SystemAddress { get; set; }
    public ushort? DirectAccessPort { get; set; }
    public int DeviceTypeID { get; set; }
    public DeviceType? DeviceType { get; set; }
    public DateTime RegistrationDateTime { get; set; }
    public DateTime LastConfigurationChange { get; set; }
    public DateTime? LastConnectionTime { get; set; }
    public DateTime? LastDisconnectionTime { get; set; }
    public DateTime? DeviceDateTime { get; set; }
    public byte CryptoAlgorithmCode { get; set; }
    public byte HashAlgorithmCode { get; set; }
    /// <summary>
    /// Holds the name of a ProtocolVersion member. CreateDeviceDto parses it back and falls back to
    /// Unhandled when parsing fails.
    /// </summary>
    public string Protocol { get; set; } = null!;
    public string? LocalEndPoint { get; set; }
    public string? DeviceIP { get; set; }
    public ulong DisconnectionTimeout { get; set; }
    /// <summary>
    /// Null when no key is stored; the DTO turns that into an empty array.
    /// </summary>
    public byte[]? AuthKey { get; set; }
    public long TotalReceived { get; set; }
    public long TotalSend { get; set; }
    public ICollection<DevicesGroups> DeviceGroups { get; set; } = new List<DevicesGroups>();
    public ICollection<DeviceTag> DeviceTags { get; set; } = new List<DeviceTag>();
    public ICollection<DevicesUsersAdditionalInformation> DevicesUsersNames { get; set; } = new List<DevicesUsersAdditionalInformation>();

    public DeviceData CreateDeviceDto()
    {
        var tags = new Dictionary<InfTags, string>();
        // Keeps only tags whose Tag row is loaded and whose name parses as an InfTags member, so a
        // row named LastGap is dropped. A later row with the same key overwrites an earlier one.
        // Enum.TryParse also accepts numeric strings, so a tag named "1" maps to SerialNumber.
        foreach (var tag in DeviceTags)
            if (tag.Tag is not null && Enum.TryParse(tag.Tag.TagName, out InfTags key))
                tags[key] = tag.TagValue;
        return new DeviceData
        {
            Id = ID,
            ATID = ATID,
            SerialNumber = SerialNumber,
            SystemAddress = SystemAddress,
            DirectAccessPort = DirectAccessPort,
            DeviceTypeId = DeviceTypeID,
            RegistrationDateTime = RegistrationDateTime,
            LastConfigurationChange = LastConfigurationChange,
            LastConnectionTime = LastConnectionTime ?? default,
            DeviceDateTime = DeviceDateTime ?? default,
            CryptoAlgorithmCode = CryptoAlgorithmCode,
            HashAlgorithmCode = HashAlgorithmCode,
            ProtocolVersion = Enum.TryParse(Protocol, out ProtocolVersion version) ? version : ProtocolVersion.Unhandled,
            LocalEndPoint = LocalEndPoint,
            DeviceIP = DeviceIP,
            DisconnectionTimeout = DisconnectionTimeout,
            AuthKey = AuthKey ?? Array.Empty<byte>(),
            DeviceTags = tags,
        };
    }
}

public class DeviceType : ATIDItem
{
    public int ID { get; set; }
    public string TypeName { get; set; } = null!;
    public string DriverName { get; set; } = "";
    public ICollection<Device> Devices { get; set; } = new List<Device>();
}

public class DeviceTag
{
    public int DeviceId { get; set; }
    public int TagId { get; set; }
    public string TagValue { get; set; } = "";
    public DateTime? LastUpdateDateTime { get; set; }
    public Device? Device { get; set; }
    /// <summary>
    /// Declared non-null, yet CreateDeviceDto still checks it for null before reading TagName.
    /// </summary>
    public InfTag Tag { get; set; } = null!;
}

public class InfTag
{
    public int ID { get; set; }
    public string TagName { get; set; } = null!;
    public ICollection<DeviceTag> DeviceTags { get; set; } = new List<DeviceTag>();
}

public class User : ATIDItem
{
    public int ID { get; set; }
    public string UserName { get; set; } = null!;
    public string? Email { get; set; }
    /// <summary>
    /// Written by WriteUser as the SHA-256 of the ASCII password. A null value makes
    /// UserAuthProvider reject every login for this user.
    /// </summary>
    public byte[]? UserPasswordHash { get; set; }
    public string? Token { get; set; }
    /// <summary>
    /// Null leaves the user without a role. WriteUser fills the role through the Role navigation
    /// rather than this ID.
    /// </summary>
    public int? RoleID { get; set; }
    public UserRole? Role { get; set; }
    public ICollection<UsersGroups> UserGroups { get; set; } = new List<UsersGroups>();
    public ICollection<DevicesUsersAdditionalInformation> DevicesUsersNames { get; set; } = new List<DevicesUsersAdditionalInformation>();

    public override string ToString() => UserName;
}

public class UserRole
{
    public int ID { get; set; }
    public string Name { get; set; } = null!;
}

public class Group
{
    public int ID { get; set; }
    public string GroupName { get; set; } = null!;
    public ICollection<DevicesGroups> Devices { get; set; } = new List<DevicesGroups>();
    public ICollection<UsersGroups> Users { get; set; } = new List<UsersGroups>();
}

/// <summary>
/// Join row pairing a user with a group. DevicesGroups and DevicesUsersAdditionalInformation follow
/// the same two-ID pattern for devices.
/// </summary>
public class UsersGroups
{
    public int UserID { get; set; }
    public int GroupID { get; set; }
    public User? User { get; set; }
    public Group? Group { get; set; }
}

public class DevicesGroups
{
    public int DeviceID { get; set; }
    public int GroupID { get; set; }
    public Device? Device { get; set; }
    public Group? Group { get; set; }
}

public class DevicesUsersAdditionalInformation
{
    public int DeviceID { get; set; }
    public int UserID { get; set; }
    public Device? Device { get; set; }
    public User? User { get; set; }
}

/// <summary>
/// A device connection seen by the monitor.
/// </summary>
public class ConnectionSession
{
    public int ID { get; set; }
    public Guid ConnectionId { get; set; }
    public int DeviceId { get; set; }
    /// <summary>
    /// The column type is set to timestamp explicitly rather than left to the provider's default
    /// for DateTime.
    /// </summary>
    [Column(TypeName = "timestamp")]
    public DateTime Created { get; set; }
    public ICollection<ConnectionSessionEvent> Events { get; set; } = new List<ConnectionSessionEvent>();
}

public class ConnectionSessionEvent
{
    public int ID { get; set; }
    public int ConnectionSessionId { get; set; }
    public ConnectionSession? ConnectionSession { get; set; }
    [Column(TypeName = "timestamp")]
    public DateTime Created { get; set; }
    public string? Data { get; set; }
}

/// <summary>
/// Connection state of a device, written by the daemon's state updater.
/// </summary>
[Table("current_state")]
public class DeviceConnectionStateTemp
{
    /// <summary>
    /// Id is the key, stored in transaction_id. device_id has a unique index from
    /// DeviceConnectionStateConfiguration, so each device has at most one row.
    /// </summary>
    [Column("transaction_id")]
    public Guid Id { get; set; }
    [Column("device_id")]
    public int DeviceId { get; set; }
    [Column("device_state")]
    public string DeviceState { get; set; } = null!;
}
