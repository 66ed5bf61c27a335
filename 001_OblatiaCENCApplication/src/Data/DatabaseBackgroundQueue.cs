/*
 * Runs database work in the background. Callers wrap a delegate in an item with a priority and
 * enqueue it. DatabaseBackgroundQueueService takes items one at a time, highest priority first,
 * and gives each to a worker that builds a fresh ApplicationDbContext, runs the delegate and logs
 * any failure. The awaitable item lets a caller wait until its work has run. Apart from the queue,
 * DatabasePooler refills the context's ATID, system address and direct access port pools every
 * five seconds.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Application;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Daemon;
using Oblatia.CENC.Logger;
using Oblatia.CENC.Model;

namespace CENC.Data;

/// <summary>
/// Database work to run in the background on its own context.
/// </summary>
public class DatabaseBackgroundQueueItem
{
    /// <summary>
    /// The values double as indexes into the queue array (low 0, normal 1, high 2), so a new
    /// priority needs a matching queue there.
    /// </summary>
    public enum ItemPriority { low, normal, high }

    private readonly Func<ApplicationDbContext, Task> _work;

    public DatabaseBackgroundQueueItem(Func<ApplicationDbContext, Task> work, ItemPriority priority = ItemPriority.normal)
    {
        _work = work;
        Priority = priority;
    }

    public ItemPriority Priority { get; }
    public string? Name { get; set; }

    /// <summary>
    /// Virtual so the awaitable item can wrap the run and signal its waiter.
    /// </summary>
    public virtual Task Execute(ApplicationDbContext db) => _work(db);
}

/// <summary>
/// A queue item whose caller can wait until it ran, whether or not the work threw.
/// </summary>
public class DatabaseBackgroundQueueItemAwaitable : DatabaseBackgroundQueueItem
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps a waiter's continuation off the worker's thread, so a
    /// waiting caller cannot hold up the drain loop.
    /// </summary>
    private readonly TaskCompletionSource _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DatabaseBackgroundQueueItemAwaitable(Func<ApplicationDbContext, Task> work, ItemPriority priority = ItemPriority.normal)
        : base(work, priority) { }

    public override async Task Execute(ApplicationDbContext db)
    {
        try
        {
            await base.Execute(db);
        }
        finally
        {
            // Set in finally, so WaitForComplete completes even when the work throws; the
            // exception still reaches the worker's log, and the waiter sees plain completion
            // either way.
            _completed.TrySetResult();
        }
    }

    public Task WaitForComplete() => _completed.Task;
}

/// <summary>
/// Items are taken high before normal before low, in order within a priority.
/// </summary>
public class DatabaseBackgroundQueue
{
    private readonly ConcurrentQueue<DatabaseBackgroundQueueItem>[] _queues =
        { new(), new(), new() };
    /// <summary>
    /// Counts the items across all three queues; it starts at zero, so Dequeue waits until
    /// something is enqueued.
    /// </summary>
    private readonly SemaphoreSlim _count = new(0);

    public ValueTask Enqueue(DatabaseBackgroundQueueItem item)
    {
        // The item is queued before the count is released, so a waiter that wakes always finds it.
        _queues[(int)item.Priority].Enqueue(item);
        _count.Release();
        return ValueTask.CompletedTask;
    }

    public async Task<DatabaseBackgroundQueueItem> Dequeue(CancellationToken cancellationToken)
    {
        await _count.WaitAsync(cancellationToken);
        // The scan has no exit test because a successful wait guarantees an item somewhere; it
        // starts at index 2. Example: high is empty and normal holds one item, so that item is
        // returned and low is never checked.
        for (var priority = _queues.Length - 1; ; priority--)
            if (_queues[priority].TryDequeue(out var item))
                return item;
    }
}

/// <summary>
/// Runs queue items, each on a new context; a failure is logged.
/// </summary>
public class DatabaseBackgroundQueueWorker
{
    private readonly DbContextOptions<ApplicationDbContext> _options;
    private readonly ICeLogger _logger;
    private readonly IClock _clock;

    public DatabaseBackgroundQueueWorker(DbContextOptions<ApplicationDbContext> options, ICeLogger logger, IClock clock)
    {
        _options = options;
        _logger = logger;
        _clock = clock;
    }

    public async Task ProcessQueueItem(DatabaseBackgroundQueueItem item)
    {
        try
        {
            // A new context for each item keeps tracked entities from carrying over between items;
            // await using disposes it even when the work throws.
            await using var db = new ApplicationDbContext(_options, _clock);
            await item.Execute(db);
        }
        catch (Exception ex)
        {
            // The error is logged, not rethrown, so one failing item does not stop the drain loop.
            _logger.Error($"Database work {item.Name} failed: {ex}");
        }
    }
}

/// <summary>
/// Drains the daemon's database queue.
/// </summary>
public class DatabaseBackgroundQueueService : BackgroundService
{
    private readonly DatabaseBackgroundQueue _queue;
    private readonly DatabaseBackgroundQueueWorker _worker;

    public DatabaseBackgroundQueueService(DatabaseBackgroundQueue queue, DbContextOptions<ApplicationDbContext> options,
        ICeLogger logger, IClock clock)
    {
        _queue = queue;
        _worker = new DatabaseBackgroundQueueWorker(options, logger, clock);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Items run one after another, because the next one is not dequeued until this one
                // has finished. A cancelled wait throws OperationCanceledException, which is
                // caught, and the loop test then ends the service.
                await _worker.ProcessQueueItem(await _queue.Dequeue(stoppingToken));
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

/// <summary>
/// Keeps the ATID, system address and direct access port pools of ApplicationDbContext filled.
/// </summary>
public class DatabasePooler : BackgroundService
{
    private readonly DbContextOptions<ApplicationDbContext> _options;
    private readonly CENCDaemonSettings _settings;
    private readonly ICeLogger _logger;
    private readonly IClock _clock;

    public DatabasePooler(DbContextOptions<ApplicationDbContext> options, CENCDaemonSettings settings, ICeLogger logger, IClock clock)
    {
        _options = options;
        _settings = settings;
        _logger = logger;
        _clock = clock;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both server ports go into the pool settings as excluedPorts; the casts keep only the low
        // 16 bits of each int port.
        var directAccess = new DirectAccessSettingsPoolSettings
        {
            minPort = _settings.Device.DirectAccess.MinimalPortNumber,
            excluedPorts = new[] { (ushort)_settings.Device.ServerPort, (ushort)_settings.Amr.ServerPort },
        };
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The fills are synchronous, so they run on a thread-pool thread. WaitAsync lets
                // shutdown stop the wait even while a fill is still running.
                await Task.Run(() =>
                {
                    using var db = new ApplicationDbContext(_options, _clock);
                    // These two pools get null settings; only the direct access pool receives
                    // settings, and only when direct access is enabled.
                    ApplicationDbContext.SystemAddressPool.Fill(db, null!);
                    ApplicationDbContext.ATIDPool.Fill(db, null!);
                    if (_settings.Device.DirectAccess.Enabled)
                        ApplicationDbContext.DirectAccessPortsPool.Fill(db, directAccess);
                }, stoppingToken).WaitAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Error(ex);
            }
            // ContinueWith swallows the delay's cancellation, so shutdown falls through to the
            // loop test instead of throwing out of ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ContinueWith(_ => { });
        }
    }
}

public class CENCCache
{
    public ConcurrentDictionary<string, DeviceData> SystemAddressesBySerialNumber { get; } = new();
}
