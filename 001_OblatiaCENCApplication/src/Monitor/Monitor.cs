/*
 * Records device connections for monitoring. A connection that gets its device id is published to
 * an unbounded channel. MonitorWorker turns each event into a low-priority database item that
 * inserts a ConnectionSession row. MonitorCleanerService queues an hourly delete of old rows. Both
 * go through the shared DatabaseBackgroundQueue, so monitor writes wait behind any normal or high
 * priority work.
 */
using System.Threading.Channels;
using CENC.Data;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.Monitor;

public static class MonitorContext
{
    /// <summary>
    /// Set at start from CENC:Monitor:Enabled.
    /// </summary>
    public static bool IsMonitoringOn { get; set; }
}

/// <summary>
/// A device connection that got its database id.
/// </summary>
public class MonitorDeviceBound
{
    public Guid ConnectionId { get; set; }
    public int DeviceId { get; set; }
}

public class MonitorEventsQueue
{
    /// <summary>
    /// Unbounded, so PublishEvent never waits on a full channel; if the worker falls behind, events
    /// pile up in memory.
    /// </summary>
    private readonly Channel<MonitorDeviceBound> _events = Channel.CreateUnbounded<MonitorDeviceBound>();

    public ValueTask PublishEvent(MonitorDeviceBound monitorEvent) => _events.Writer.WriteAsync(monitorEvent);

    public ChannelReader<MonitorDeviceBound> Reader => _events.Reader;
}

/// <summary>
/// Records each bound device connection as a ConnectionSession row.
/// </summary>
public class MonitorWorker : BackgroundService
{
    private readonly MonitorEventsQueue _queue;
    private readonly DatabaseBackgroundQueue _database;
    private readonly IClock _clock;

    public MonitorWorker(MonitorEventsQueue queue, DatabaseBackgroundQueue database, IClock clock, IConfiguration configuration)
    {
        _queue = queue;
        _database = database;
        _clock = clock;
        // The flag is static and set only when this worker is constructed, so it reads false
        // before that.
        MonitorContext.IsMonitoringOn = configuration.GetValue<bool>("CENC:Monitor:Enabled");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var bound in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            // The time is taken when the event is read, not when the queued item runs, so a
            // backlog in the low queue does not shift Created.
            var created = _clock.Now;
            await _database.Enqueue(new DatabaseBackgroundQueueItem(db =>
            {
                db.ConnectionSessions.Add(new ConnectionSession { ConnectionId = bound.ConnectionId, DeviceId = bound.DeviceId, Created = created });
                return db.SaveChangesAsync();
            }, DatabaseBackgroundQueueItem.ItemPriority.low) { Name = "Monitor session" });
        }
    }
}

/// <summary>
/// Deletes monitor records, with their events, older than CENC:Monitor:StoreDays; once an hour.
/// </summary>
public class MonitorCleanerService : BackgroundService
{
    private readonly DatabaseBackgroundQueue _database;
    private readonly IClock _clock;
    private readonly IConfiguration _configuration;

    public MonitorCleanerService(DatabaseBackgroundQueue database, IClock clock, IConfiguration configuration)
    {
        _database = database;
        _clock = clock;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The cutoff is recomputed on each pass, so a changed StoreDays applies from the next
            // hour. With the default 30, rows created more than 30 days before now are deleted.
            var before = _clock.Now.AddDays(-_configuration.GetValue("CENC:Monitor:StoreDays", 30));
            await _database.Enqueue(new DatabaseBackgroundQueueItem(async db =>
            {
                // Events go first, matched through their session's Created, so no event is left
                // pointing at a session that is being deleted.
                await db.ConnectionSessionEvents.Where(x => x.ConnectionSession!.Created < before).ExecuteDeleteAsync();
                await db.ConnectionSessions.Where(x => x.Created < before).ExecuteDeleteAsync();
            }, DatabaseBackgroundQueueItem.ItemPriority.low) { Name = "Monitor cleaning" });
            // A cancelled delay is swallowed, and the loop test then ends the service.
            await Task.Delay(TimeSpan.FromHours(1), stoppingToken).ContinueWith(_ => { });
        }
    }
}
