namespace Oblatia.CENC.Domain.CE;

/// <summary>
/// Device clock fields; Year counts years after 2000.
/// </summary>
public struct CencTime
{
    public byte Hour, Minute, Second, Day, Month, Year;

    public CencTime(DateTime time) : this((byte)time.Hour, (byte)time.Minute, (byte)time.Second,
        (byte)time.Day, (byte)time.Month, (byte)(time.Year - 2000)) { }

    public CencTime(byte hour, byte minute, byte second, byte day, byte month, byte year)
    {
        Hour = hour; Minute = minute; Second = second; Day = day; Month = month; Year = year;
    }

    /// <summary>
    /// Null when the fields make no date.
    /// </summary>
    public DateTime? ToDateTime()
    {
        try
        {
            return new DateTime(2000 + Year, Month, Day, Hour, Minute, Second);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Second, minute, hour, day, month, year: the INF clock order.
    /// </summary>
    public byte[] ToTsnFormat() => new[] { Second, Minute, Hour, Day, Month, Year };
}

public struct CencTimeZone
{
    public short Bias;
    public short DaylightBias;
    public short StandardBias;
    public CencTime DaylightDate;
    public CencTime StandardDate;
    public byte isFirstHourLost;
}
