/*
 * Background service that takes events from the shared CeLogQueue in batches and hands each batch
 * to the writers chosen by configuration. A writer whose switch is off is replaced by the shared
 * no-op LogWriterBlackhole. HandleEvents collects up to 1000 events and stops once 25 ms have
 * passed since the previous dispatch; FlushLog takes whatever the queue's Flush yields. Both end
 * in the private overload, which starts the enabled writers together, waits for them and discards
 * their exceptions.
 */
using Microsoft.Extensions.Hosting;

namespace Oblatia.CENC.Logger;

internal class LogQueueHandler : BackgroundService
{
    private CeLogQueue _queue;
    private ICeLoggerConfiguration _configuration;
    private ICELoggerWriter _console;
    private ICELoggerWriter _file;
    private ICELoggerWriter _sqlite;
    
    /// <summary>
    /// Set at the start of every dispatch and used by HandleEvents as the start of its 25 ms
    /// window. It starts at DateTime's default, so the first HandleEvents call breaks at once and
    /// dispatches an empty batch.
    /// </summary>
    private DateTime _lastUpdate;

    public LogQueueHandler(CeLogQueue queue, ICeLoggerConfiguration configuration)
    {
        _queue = queue;
        _configuration = configuration;
        // Assigned through the type, so one connection string serves the whole process.
        LogDbContext.ConnectionString = configuration.SqliteConnectionString;
        _sqlite = !_configuration.UseSqlite ? LogWriterBlackhole.Instance : new LogWriterSQLite(configuration);
        _file = !_configuration.UseFile ? LogWriterBlackhole.Instance : new LogWriterFile(configuration);
        _console = !_configuration.UseConsole?LogWriterBlackhole.Instance : new LogWriterConsole();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        
        
    }

    public async Task HandleEvents()
    {
        var _logs = new List<CeLogEvent>();
        while (_logs.Count < 1000)
        {
            // If the last dispatch was 10 ms ago, the loop keeps polling; once more than 25 ms
            // have passed, it stops even with events still queued.
            if (DateTime.UtcNow - _lastUpdate > TimeSpan.FromMilliseconds(25))
                break;
            if (_queue.Count > 0)
            {
                var e = await _queue.TryDequeue();
                _logs.Add(e);
                await Task.Yield();
            }
        }
        await HandleEvents(_logs);
    }

    public async Task FlushLog()
    {
        var _logs = new List<CeLogEvent>();
        await foreach (var item in _queue.Flush())
            _logs.Add(item);
        await HandleEvents(_logs);
        
    }

    private async Task HandleEvents(IEnumerable<CeLogEvent> @event)
    {
            // Updated before the empty check, so an empty batch still restarts the 25 ms window.
            _lastUpdate = DateTime.UtcNow;
        if(!@event.Any()) return;
        var logTasks = new List<Task>();
        // This try catches exceptions thrown while a writer starts. The later one catches faults
        // from awaiting the writers, so no writer failure reaches the caller.
        try{
            if (_configuration.UseSqlite)
            {
                logTasks.Add(_sqlite.HandleEvent(@event));
            }
            if (_configuration.UseFile)
            {
                logTasks.Add(_file.HandleEvent(@event));
            }
            if (_configuration.UseConsole)
            {
                logTasks.Add(_console.HandleEvent(@event));
            }
        }
        catch (Exception e)
        {
        }
        try
        {
            if (logTasks.Count > 0)
                await Task.WhenAll(logTasks);
        }
        catch
        {
            // skip
        }
    }
}
