/*
 * Converts server register records to and from the bytes AMR software exchanges. Each record
 * writes its fixed numeric fields first and then its strings, and the parsing methods read them
 * back in the same order from fixed offsets. The shared helpers append a string with its
 * terminator or read one up to the next NUL, advancing a running offset.
 * JournalDepthRegisterRecord only serializes.
 */
using System.Text;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Domain.Registers;

/// <summary>
/// A server register as AMR software reads and writes it: little-endian numbers, ASCII strings
/// ending in NUL.
/// </summary>
public abstract class RegiserRecord
{
    public abstract byte[] ToBytes();

    /// <summary>
    /// A null string is written as a lone NUL. Characters outside ASCII become '?'.
    /// </summary>
    protected static void AddString(List<byte> bytes, string? value) => bytes.AddRange(Encoding.ASCII.GetBytes((value ?? "") + "\0"));

    protected static string ReadString(ReadOnlySpan<byte> bytes, ref int offset)
    {
        // When no NUL is left, the rest of the span is the string and the offset moves to the end,
        // so a following string reads as empty. Example: bytes 'a','b',0,'c' read from offset 0
        // give "ab" and leave the offset at 3.
        var rest = bytes[offset..];
        var end = rest.IndexOf((byte)0);
        if (end < 0) end = rest.Length;
        offset += Math.Min(end + 1, rest.Length);
        return Encoding.ASCII.GetString(rest[..end]);
    }
}

public class UserRegisterRecord : RegiserRecord
{
    public uint ATID { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";

    public override byte[] ToBytes()
    {
        var bytes = new List<byte>(BitConverter.GetBytes(ATID));
        AddString(bytes, UserName);
        AddString(bytes, Password);
        return bytes.ToArray();
    }

    public static UserRegisterRecord BytesToUserDTO(byte[] bytes)
    {
        // Strings start after the 4-byte ATID. An array shorter than 4 bytes makes BitConverter
        // throw.
        int offset = 4;
        return new UserRegisterRecord
        {
            ATID = BitConverter.ToUInt32(bytes, 0),
            UserName = ReadString(bytes, ref offset),
            Password = ReadString(bytes, ref offset),
        };
    }
}

public class DeviceTypeRegisterRecord : RegiserRecord
{
    public uint ATID { get; set; }
    public string TypeName { get; set; } = "";
    public string DriverName { get; set; } = "";

    public override byte[] ToBytes()
    {
        var bytes = new List<byte>(BitConverter.GetBytes(ATID));
        AddString(bytes, TypeName);
        AddString(bytes, DriverName);
        return bytes.ToArray();
    }

    public static DeviceTypeRegisterRecord BytesToDeviceTypeDTO(byte[] bytes)
    {
        int offset = 4;
        return new DeviceTypeRegisterRecord
        {
            ATID = BitConverter.ToUInt32(bytes, 0),
            TypeName = ReadString(bytes, ref offset),
            DriverName = ReadString(bytes, ref offset),
        };
    }
}

public class DeviceRegisterRecord : RegiserRecord
{
    public uint ATID { get; set; }
    public uint SystemAddress { get; set; }
    public ushort DirectAccessPort { get; set; }
    public string SerialNumber { get; set; } = "";
    public string TypeName { get; set; } = "";

    public override byte[] ToBytes()
    {
        var bytes = new List<byte>(BitConverter.GetBytes(ATID));
        bytes.AddRange(BitConverter.GetBytes(SystemAddress));
        bytes.AddRange(BitConverter.GetBytes(DirectAccessPort));
        AddString(bytes, SerialNumber);
        AddString(bytes, TypeName);
        return bytes.ToArray();
    }

    public static DeviceRegisterRecord BytesToDevice(ReadOnlyMemory<byte> memory)
    {
        var bytes = memory.Span;
        // Strings start at offset 10: 4 bytes of ATID, 4 of SystemAddress and 2 of
        // DirectAccessPort, matching ToBytes.
        int offset = 10;
        return new DeviceRegisterRecord
        {
            ATID = BitConverter.ToUInt32(bytes),
            SystemAddress = BitConverter.ToUInt32(bytes[4..]),
            DirectAccessPort = BitConverter.ToUInt16(bytes[8..]),
            SerialNumber = ReadString(bytes, ref offset),
            TypeName = ReadString(bytes, ref offset),
        };
    }
}

public class JournalDepthRegisterRecord : RegiserRecord
{
    public JournalCode JournalCode { get; set; }
    public uint Depth { get; set; }

    public override byte[] ToBytes()
    {
        // Five bytes in all: the journal code as one byte, then the depth as four bytes.
        var bytes = new List<byte> { (byte)JournalCode };
        bytes.AddRange(BitConverter.GetBytes(Depth));
        return bytes.ToArray();
    }
}
