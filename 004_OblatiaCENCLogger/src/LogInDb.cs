/*
 * Row shape for log entries read from a database, with helpers that turn the stored category and
 * level text back into JournalCode and JournalLevelCode.
 */
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Logger;

public class LogInDb
{
    public int Id { get; set; }
    public string? Application { get; set; }
    public DateTime Logged { get; set; }
    public string Level { get; set; } = null!;
    public string Message { get; set; } = null!;
    public string? Callsite { get; set; }
    public string? Exception { get; set; }
    public string? Logger { get; set; }

    /// <summary>
    /// Names match CELogAdapter's categories. "CENC.Start" and unknown names map to START.
    /// </summary>
    public JournalCode GetJournalCode()
    {
        // Matching is exact and case-sensitive, and a null Logger also falls to START.
        return Logger switch
        {
            "CENC.Device" => JournalCode.DEVICES,
            "CENC.Amr" => JournalCode.AMR,
            "CENC.Errors" => JournalCode.ERRORS,
            "CENC.Config" => JournalCode.CONFIG,
            _ => JournalCode.START,
        };
    }

    public JournalLevelCode GetLevelCode()
    {
        // Only these six exact spellings are recognised. Anything else, including null or names
        // such as Information or Warning, becomes DEBUG. TRACE2 to TRACE5 are never produced.
        return Level switch
        {
            "Trace" => JournalLevelCode.TRACE,
            "Debug" => JournalLevelCode.DEBUG,
            "Info" => JournalLevelCode.INFO,
            "Warn" => JournalLevelCode.WARN,
            "Error" => JournalLevelCode.ERROR,
            "Fatal" => JournalLevelCode.FATAL,
            _ => JournalLevelCode.DEBUG
        };
    }
}
