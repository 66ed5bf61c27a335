using Oblatia.CENC.Domain.Dictionaries;
using Microsoft.Extensions.Logging;

namespace Oblatia.CENC.Logger;

public partial class CELogAdapter
{
    /// <summary>
    /// Writes to the journal's logger at the matching level: TRACE* Trace, DEBUG Debug, INFO
    /// Information, WARN Warning, ERROR Error, FATAL Critical.
    /// </summary>
    public void Log(JournalCode journal, JournalLevelCode level, string message)
    {
        var logger = journal switch
        {
            JournalCode.START => JRNL_START,
            JournalCode.CONFIG => JRNL_CONFIG,
            JournalCode.ERRORS => JRNL_ERRORS,
            JournalCode.AMR => JRNL_AMR_LOG,
            _ => JRNL_DEV_LOG,
        };
        var logLevel = level switch
        {
            <= JournalLevelCode.TRACE5 => LogLevel.Trace,
            JournalLevelCode.DEBUG => LogLevel.Debug,
            JournalLevelCode.INFO => LogLevel.Information,
            JournalLevelCode.WARN => LogLevel.Warning,
            JournalLevelCode.ERROR => LogLevel.Error,
            _ => LogLevel.Critical,
        };
        logger.Log(logLevel, "{Message}", message);
    }
}
