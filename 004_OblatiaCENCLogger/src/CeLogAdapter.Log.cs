using Oblatia.CENC.Domain.Dictionaries;
using Microsoft.Extensions.Logging;

namespace Oblatia.CENC.Logger;

public partial class CELogAdapter
{
    /// <summary>
    /// Drops a message below its journal's minimum level (a minimum above FATAL turns the journal
    /// off), else writes to the journal's logger at the matching level: TRACE* Trace, DEBUG Debug,
    /// INFO Information, WARN Warning, ERROR Error, FATAL Critical.
    /// </summary>
    public void Log(JournalCode journal, JournalLevelCode level, string message)
    {
        var (logger, minLevel) = journal switch
        {
            JournalCode.START => (JRNL_START, _config.Start),
            JournalCode.CONFIG => (JRNL_CONFIG, _config.Config),
            JournalCode.ERRORS => (JRNL_ERRORS, _config.Errors),
            JournalCode.AMR => (JRNL_AMR_LOG, _config.AMR),
            _ => (JRNL_DEV_LOG, _config.Device),
        };
        if (level < minLevel)
            return;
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
