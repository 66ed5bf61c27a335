/*
 * Decodes the INF payloads a device sends into a tag dictionary, device time, time zone, session
 * timeout and protocol version. ParseRequestInf sends INF2, INF3 and INF5 to handlers that first
 * read fixed binary headers through a shared offset. They then parse the ASCII text after the
 * headers, either as positional comma fields or as key=value pairs. ParseInf4 reads a hex secret
 * and key=value tags, XTEA-encrypts the secret with the given key and returns it as an uppercase
 * hex string.
 */
using System.Text;
using System.Text.RegularExpressions;
using Oblatia.CENC.Crypto;
using Oblatia.CENC.Domain.CE;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;

namespace Oblatia.CENC.Application.Utils;

public class InfRequest
{
    public Dictionary<InfTags, string> MessageTags { get; set; } = new Dictionary<InfTags, string>();
    public ProtocolVersion ProtocolVersion { get; set; }
    public CencTime Time { get; set; }
    public CencTimeZone TimeZone { get; set; }
    public int DeviceConnectionControllTimeInSeconds { get; set; }
}

public class Inf4Request
{
    public string? SecretString { get; set; }
    public ProtocolVersion ProtocolVersion { get; set; }
    public Dictionary<InfTags, string> MessageTags { get; set; } = new Dictionary<InfTags, string>();
}

public class InfParser
{
    /// <summary>
    /// Any other message type throws InvalidOperationException rather than a CENCException.
    /// </summary>
    public InfRequest ParseRequestInf(DeviceMessageType messageType, in ReadOnlyMemory<byte> infPayload) => (messageType switch
    {
        DeviceMessageType.INF2 => INF2Handle(infPayload),
        DeviceMessageType.INF3 => INF3Handle(infPayload),
        DeviceMessageType.INF5 => Inf5Handle(infPayload),
        _ => throw new InvalidOperationException("Only INF2, INF3 and INF5 supported now")
    });

    /// <summary>
    /// Layout is 9 header bytes (inactivity minutes, six time bytes, one skipped byte) followed by
    /// comma-separated text. INF2 always reports OldVersion.
    /// </summary>
    private static InfRequest INF2Handle(in ReadOnlyMemory<byte> message)
    {
        int offset = 0;
        var (inactivityTimeMinutes, time) = BaseInfStartBytesHandling(message, ref offset);

        int sessionTime = inactivityTimeMinutes * 60; // переводим в секунды

        var tags = ParsePlainInfString(DeviceMessageType.INF2, message, ref offset);

        var protocolVersion = ProtocolVersion.OldVersion;

        return new InfRequest
        {
            MessageTags = tags,
            ProtocolVersion = protocolVersion,
            DeviceConnectionControllTimeInSeconds = sessionTime,
            Time = time
        };
    }
    private static InfRequest INF3Handle(in ReadOnlyMemory<byte> message)
    {
        int offset = 0;
        var (time, timeZone, sessionTime) = HandleInf3TimeInfo(message, ref offset);

        var tags = ParsePlainInfString(DeviceMessageType.INF3, message, ref offset);

        // A fourth field of "1.1" in any letter case gives NewVersion. Any other value, or no
        // fourth field, gives Old_Encrypted_Version. The session time is used as read from the
        // header, without the minutes-to-seconds step of INF2 and INF5.
        var protocolVersion = tags.ContainsKey(InfTags.Version) && tags[InfTags.Version].Equals("1.1", StringComparison.InvariantCultureIgnoreCase) ?
            ProtocolVersion.NewVersion : ProtocolVersion.Old_Encrypted_Version;

        return new InfRequest
        {
            MessageTags = tags,
            ProtocolVersion = protocolVersion,
            DeviceConnectionControllTimeInSeconds = sessionTime,
            Time = time,
            TimeZone = timeZone
        };
    }

    public Inf4Request ParseInf4(in ReadOnlyMemory<byte> message, byte[] inf4Key)
    {
        return HandleInf4String(message, inf4Key);
    }

    /// <summary>
    /// Same 9-byte header as INF2, but the text after it is key=value pairs instead of positional
    /// fields.
    /// </summary>
    private static InfRequest Inf5Handle(in ReadOnlyMemory<byte> message)
    {
        int offset = 0;
        var (inactivityTimeMinutes, time) = BaseInfStartBytesHandling(message, ref offset);
        var sessionTime = inactivityTimeMinutes * 60;
        var tags = ParseInfKeyValueInfString(message, ref offset);
        // No Version tag gives OldVersion, an exact case-sensitive "1.1" gives NewVersion, and any
        // other value gives EncVersion.
        var protocolVersion = tags.ContainsKey(InfTags.Version) ? tags[InfTags.Version] == "1.1" ?
            ProtocolVersion.NewVersion : ProtocolVersion.EncVersion :
            ProtocolVersion.OldVersion;
        return new InfRequest
        {
            MessageTags = tags,
            ProtocolVersion = protocolVersion,
            DeviceConnectionControllTimeInSeconds = protocolVersion == ProtocolVersion.NewVersion ? sessionTime / 60 : sessionTime,
            Time = time
        };
    }

    private static byte[] HexStringToByteArray(string hexString)
    {
        int len = hexString.Length;

        // if string length is odd or zero then it is not a valid hexadecimal string       
        if (len % 2 != 0 || len == 0)
        {
            throw new ArgumentException("Invalid string len", nameof(hexString));
        }
        if (!Regex.IsMatch(hexString, "^[0-9a-fA-F]+$"))
        {
            throw new ArgumentException("Invalid string", nameof(hexString));
        }

        byte[] buf = new byte[len / 2];

        // Two hex digits make one byte, high digit first: "0A1F" gives {0x0A, 0x1F}. The checks
        // above already reject odd or empty length and non-hex characters, so Convert only sees
        // valid digits.
        for (int i = 0; i < len - 1; i += 2)
        {
            var l = Convert.ToInt32(hexString[i].ToString(), 16);
            var r = Convert.ToInt32(hexString[i + 1].ToString(), 16);
            buf[i / 2] = (byte)((l << 4) + r);
        }

        return buf;
    }

    /// <summary>
    /// Reads ASCII from offset to the end, drops every NUL and splits on commas. Each part whose
    /// key matches an InfTags name (ignoring case) is kept, and parts without '=' or with unknown
    /// keys are skipped. A repeated key keeps its last value, and only the text between the first
    /// and second '=' becomes the value. Example: "Version=1.1,SecretCalc=1" gives Version "1.1"
    /// and SecretCalc "1". The offset is not advanced.
    /// </summary>
    public static Dictionary<InfTags, string> ParseInfKeyValueInfString(in ReadOnlyMemory<byte> infStringBytes, ref int offset)
    {
        var infData = new Dictionary<InfTags, string>();

        var resSym = Encoding.ASCII.GetString(infStringBytes.Span[offset..]);

        var dataParts = resSym.Replace("\0", "", StringComparison.OrdinalIgnoreCase).Split(',');
        foreach (var dataPart in dataParts)
        {
            var valuesParts = dataPart.Split('=');
            if (valuesParts.Length < 2)
                continue;
            if (Enum.TryParse(valuesParts[0], true, out InfTags parsedValue))
                infData[parsedValue] = valuesParts[1];
        }

        return infData;
    }

    /// <summary>
    /// Fields are positional: manufacturer, serial number, device identifier, and for INF3 an
    /// optional fourth field taken as the version. Fewer than three fields, or any other message
    /// type, throws DATA_RANGE_FAIL, and further fields are ignored.
    /// </summary>
    private static Dictionary<InfTags, string> ParsePlainInfString(DeviceMessageType type, in ReadOnlyMemory<byte> infStringBytes, ref int offset)
    {
        var infData = new Dictionary<InfTags, string>();

        var resSym = Encoding.ASCII.GetString(infStringBytes.ToArray(), offset, infStringBytes.Length - offset);
        var dataParts = resSym.Replace("\0", "", StringComparison.OrdinalIgnoreCase).Split(',');
        if (dataParts.Length < 3)
            throw new CENCException(DeviceErrorCode.DATA_RANGE_FAIL);
        switch (type)
        {
            case DeviceMessageType.INF2:
                infData[InfTags.ManufacturerIdentificator] = dataParts[0];
                infData[InfTags.SerialNumber] = dataParts[1];
                infData[InfTags.DeviceIdentificator] = dataParts[2];
                break;
            case DeviceMessageType.INF3:
                infData[InfTags.ManufacturerIdentificator] = dataParts[0];
                infData[InfTags.DeviceIdentificator] = dataParts[2];
                infData[InfTags.SerialNumber] = dataParts[1];
                if (dataParts.Length > 3 && dataParts[3] is not null)
                    infData[InfTags.Version] = dataParts[3];
                break;
            default:
                throw new CENCException(DeviceErrorCode.DATA_RANGE_FAIL);
        }

        return infData;
    }
    /// <summary>
    /// Needs 9 bytes from offset: 2 for inactivity minutes, 6 for the time and 1 that is skipped,
    /// so text starts at offset 9 when called with 0. The minutes are read from the buffer start in
    /// BitConverter byte order; both callers pass offset 0. On a little-endian host, 1E 00 gives 30
    /// minutes.
    /// </summary>
    private static (int, CencTime) BaseInfStartBytesHandling(in ReadOnlyMemory<byte> bytes, ref int offset)
    {
        if (offset < 0 || bytes.Length - offset < 9)
            throw new CENCException(DeviceErrorCode.DATA_LENGTH_FAIL);
        var inactivityTimeMinutes = BitConverter.ToUInt16(bytes.Span);
        offset += 2;

        var time = HandleDeviceTimeDefault(bytes, ref offset);
        offset += 1;
        return (inactivityTimeMinutes, time);
    }
    /// <summary>
    /// Takes six bytes at offset in the order second, minute, hour, day, month, year. It passes
    /// them to CencTime as hour, minute, second, day, month, year and advances offset by 6.
    /// </summary>
    private static CencTime HandleDeviceTimeDefault(ReadOnlyMemory<byte> appLevelPayload, ref int offset)
    {
        var temp = appLevelPayload.Slice(offset, offset + 6 - offset).Span;
        var s = temp[0];
        var m = temp[1];
        var h = temp[2];
        var d = temp[3];
        var mon = temp[4];
        var y = temp[5];
        var deviceCencTime = new CencTime(h, m, s, d, mon, y);
        offset += temp.Length;
        return deviceCencTime;
    }

    /// <summary>
    /// Needs 25 bytes: bias (2), a five-byte date, standard bias (2), a second five-byte date,
    /// daylight bias (2), the first-hour-lost flag (1), six time bytes and the 16-bit session time.
    /// INF3 text therefore starts at offset 25. The first date is stored as StandardDate and the
    /// second as DaylightDate, both with year 0.
    /// </summary>
    private static (CencTime, CencTimeZone, int) HandleInf3TimeInfo(in ReadOnlyMemory<byte> appLevelPayload, ref int offset)
    {
        if (offset < 0 || appLevelPayload.Length - offset < 25)
            throw new CENCException(DeviceErrorCode.DATA_LENGTH_FAIL);
        CencTime deviceCencTime;
        CencTimeZone deviceTimeZone;
        var bias = BitConverter.ToInt16(appLevelPayload.Slice(offset, 2).Span);
        offset += 2;
        byte sec = appLevelPayload.Span[offset++];
        byte min = appLevelPayload.Span[offset++];
        byte hour = appLevelPayload.Span[offset++];
        byte day = appLevelPayload.Span[offset++];
        byte mon = appLevelPayload.Span[offset++];

        var stndrt_bias = BitConverter.ToInt16(appLevelPayload.Slice(offset, 2).Span);
        offset += 2;

        byte stndrt_sec = appLevelPayload.Span[offset++];
        byte stndrt_min = appLevelPayload.Span[offset++];
        byte stndrt_hour = appLevelPayload.Span[offset++];
        byte stndrt_day = appLevelPayload.Span[offset++];
        byte stndrt_mon = appLevelPayload.Span[offset++];
        var daylt_bias = BitConverter.ToInt16(appLevelPayload.Slice(offset, 2).Span);
        offset += 2;
        byte isFirstHourLost = appLevelPayload.Span[offset++];

        deviceTimeZone.Bias = bias;
        deviceTimeZone.DaylightBias = daylt_bias;
        deviceTimeZone.StandardBias = stndrt_bias;

        deviceTimeZone.DaylightDate = new CencTime(stndrt_hour, stndrt_min, stndrt_sec, stndrt_day, stndrt_mon, 0);
        deviceTimeZone.StandardDate = new CencTime(hour, min, sec, day, mon, 0);
        deviceTimeZone.isFirstHourLost = isFirstHourLost;

        deviceCencTime = HandleDeviceTimeDefault(appLevelPayload, ref offset);

        var sessionTime = BitConverter.ToUInt16(appLevelPayload.Slice(offset, 2).Span);
        offset += 2;
        return (deviceCencTime, deviceTimeZone, sessionTime);
    }

    /// <summary>
    /// Skips the first 9 bytes, splits the remaining ASCII on NUL and needs at least two parts. The
    /// first part is the hex secret; the second is the key=value tags, which must contain
    /// SecretCalc=1 or WRONG_SYNTAX is thrown. ProtocolVersion keeps its default.
    /// </summary>
    private static Inf4Request HandleInf4String(in ReadOnlyMemory<byte> appLevelPayload, in byte[] _inf4Key)
    {
        int offset_part_1 = 9;
        if (appLevelPayload.Length < offset_part_1)
            throw new CENCException(DeviceErrorCode.DATA_LENGTH_FAIL);
        var parts = Encoding.ASCII.GetString(appLevelPayload.Slice(offset_part_1).Span).Split('\0');
        if (parts.Length < 2)
            throw new CENCException(DeviceErrorCode.WRONG_SYNTAX);
        var part_1 = parts[0];
        var part_2 = parts[1];

        var resSym = Encoding.ASCII.GetBytes(part_2).AsMemory();

        int offset = 0;
        var tags = ParseInfKeyValueInfString(resSym, ref offset);

        if (!tags.TryGetValue(InfTags.SecretCalc, out var secretCalc) || secretCalc != "1")
        {
            throw new CENCException(DeviceErrorCode.WRONG_SYNTAX);
        }

        var xtea = new XTEA(_inf4Key);
        byte[] rawBytes;
        try
        {
            // Odd length, empty text or non-hex characters surface as WRONG_SYNTAX instead of
            // ArgumentException.
            rawBytes = HexStringToByteArray(part_1);
        }
        catch (ArgumentException)
        {
            throw new CENCException(DeviceErrorCode.WRONG_SYNTAX);
        }
        var encryptedSecret = xtea.Encrypt(rawBytes);

        // Each encrypted byte becomes two uppercase hex digits (0x0A gives "0A"), and a NUL is
        // appended after the last digit.
        var hexString = new StringBuilder(encryptedSecret.Length * 2);

        foreach (var b in encryptedSecret)
        {
            hexString = hexString.AppendFormat("{0:X2}", b);
        }

        hexString.Append('\0');

        return new Inf4Request
        {
            MessageTags = tags,
            SecretString = hexString.ToString()
        };
    }
}
