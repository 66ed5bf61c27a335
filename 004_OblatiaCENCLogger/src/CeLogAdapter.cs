/*
 * Implements ICeLogger on top of Microsoft.Extensions.Logging. The constructor creates one ILogger
 * per journal from the factory, each under a fixed category name. AMR, Device and Error(string)
 * pass their message to Log with the matching JournalCode. The Exception overload skips Log and
 * writes straight to the errors category.
 */
using Oblatia.CENC.Domain.Dictionaries;
using Microsoft.Extensions.Logging;

namespace Oblatia.CENC.Logger;

public partial class CELogAdapter : ICeLogger
{
    private delegate void logDelegate(LogLevel level, string message, params object[] args);

    
    private readonly ILogger JRNL_START;
    private readonly ILogger JRNL_CONFIG;
    private readonly ILogger JRNL_ERRORS;
    private readonly ILogger JRNL_AMR_LOG;
    private readonly ILogger JRNL_DEV_LOG;
    private readonly ICeLoggerConfiguration _config;

    public CELogAdapter(ILoggerFactory loggerFactory, ICeLoggerConfiguration config)
    {
        _config = config;
        // These category strings are the names that LogInDb.GetJournalCode maps back to journals,
        // so renaming one here changes how stored rows are classified.
        JRNL_START = loggerFactory.CreateLogger("CENC.Start");
        JRNL_CONFIG = loggerFactory.CreateLogger("CENC.Config");
        JRNL_ERRORS = loggerFactory.CreateLogger("CENC.Errors");
        JRNL_AMR_LOG = loggerFactory.CreateLogger("CENC.Amr");
        JRNL_DEV_LOG = loggerFactory.CreateLogger("CENC.Device");
    }

    #region ICeLogStart

    public void AMR(JournalLevelCode level, string message)
    {
        Log(JournalCode.AMR, level, message);
    }

    public void Complete()
    {
    }

    public void Device(JournalLevelCode level, string message)
    {
        Log(JournalCode.DEVICES, level, message);
    }

    public void Error(string message)
    {
        // A plain-text error is always logged at ERROR level.
        Log(JournalCode.ERRORS, JournalLevelCode.ERROR, message);
    }

    public void Error(Exception exception)
    {
        // The exception is passed both as the exception argument and as text filling the {0}
        // placeholder.
        JRNL_ERRORS.LogError(exception, "Error :\r\n{0}", exception.ToString());
    }

    public void Flush()
    {
    }

    #endregion
}
