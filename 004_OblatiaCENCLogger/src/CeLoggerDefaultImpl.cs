/*
 * Filters journal entries by each journal's configured minimum level and stamps them with the
 * injected clock. Entries then go to a CeLogQueue, which a LogQueueHandler hands to the console,
 * file and SQLite writers. The constructor builds the queue and handler together and starts the
 * handler at once. Flush drains the queue and blocks the caller; Complete flushes and then stops
 * the handler.
 */
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Logger;

internal class CeLoggerDefaultImpl : ICeLogger
{
    /// <summary>
    /// Maps each journal to a lambda that reads its current minimum level, so a level changed
    /// through the configuration setters applies on the next Log call. Only these five journals
    /// have an entry; any other JournalCode makes the lookup throw KeyNotFoundException.
    /// </summary>
    private Dictionary<JournalCode, Func<JournalLevelCode>> _configHelper;
    private IClock _clock;
    private ICeLoggerConfiguration _configuration;
    private CeLogQueue _logQueue;
    private readonly LogQueueHandler _handelr;

    public CeLoggerDefaultImpl(IClock clock,
        ICeLoggerConfiguration configuration)
    {
        _clock = clock;
        _configuration = configuration;
        _logQueue = new CeLogQueue();
        _handelr = new LogQueueHandler(_logQueue, configuration);
        _handelr.StartAsync(CancellationToken.None);
        _configHelper = new Dictionary<JournalCode, Func<JournalLevelCode>>()
        {
            {JournalCode.START,()=>_configuration.Start },
            {JournalCode.CONFIG,()=>_configuration.Config },
            {JournalCode.ERRORS,()=>_configuration.Errors },
            {JournalCode.AMR,()=>_configuration.AMR },
            {JournalCode.DEVICES,()=>_configuration.Device },
        };
    }

    #region ICeLogStart

    /// <summary>
    ///     Записать в журнал
    /// </summary>
    /// <param name="level">Уровень логгирования</param>
    /// <param name="message">Текст сообщения</param>
    public void AMR(JournalLevelCode level, string message)
    {
        Log(JournalCode.AMR, level, message);
    }

    /// <summary>
    ///     Записать в журнал
    /// </summary>
    /// <param name="level">Уровень логгирования</param>
    /// <param name="message">Текст сообщения</param>
    public void Device(JournalLevelCode level, string message)
    {
        Log(JournalCode.DEVICES, level, message);
    }

    /// <summary>
    ///     Записать в журнал
    /// </summary>
    /// <param name="message">Текст сообщения</param>
    public void Error(string message)
    {
        Log(JournalCode.ERRORS, JournalLevelCode.ERROR, message);
    }

    /// <summary>
    ///     Уведомить о возникновении ошибки
    /// </summary>
    /// <param name="exception">Перехваченное исключение</param>
    public void Error(Exception exception)
    {
        // Exception.ToString includes the type, message and stack trace, and it is quoted inside
        // the ERROR entry.
        Log(JournalCode.ERRORS, JournalLevelCode.ERROR, $"Exception : \"{exception}\"");
    }

    public async void Log(JournalCode journal, JournalLevelCode level, string message)
    {
        var UseLvl = _configHelper[journal]();
        // An entry passes when its level's enum value is at least the journal's minimum; a level
        // equal to the minimum passes.
        if (level >= UseLvl)
        {
            // The timestamp comes from the injected clock, not from DateTime.
            var log = new CeLogEvent(journal, level, _clock.Now, message);
            await _logQueue.AddEvent(log);
        }
    }

    #endregion

    public void Flush()
    {
        try
        {
            // Blocks until the handler has dispatched everything the queue's Flush yields. Any
            // exception is swallowed here.
            _handelr.FlushLog().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
        }
    }

    public void Complete()
    {
        // Pending entries are written first; then the handler is stopped, blocking until StopAsync
        // returns.
        Flush();
        _handelr.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
    }
}
