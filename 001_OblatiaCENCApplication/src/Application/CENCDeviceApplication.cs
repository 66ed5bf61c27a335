/*
 * Adds device-specific behaviour to the shared request flow. OnRequestReceived holds the session
 * in the sessions table. Once a session's INF has been accepted, OnRequestProcessed closes other
 * sessions with the same system address on the first qualifying message and binds the session to
 * the monitor once. It also assigns a direct access port when that feature is on, queues a device
 * info update and pushes traffic statistics. BeforeComplete removes the session from the table,
 * flushes statistics again and queues a low-priority write of the disconnection time. Database
 * work goes through DatabaseBackgroundQueue, and only the port assignment waits for its item to
 * finish.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Monitor;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Data;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;
using Microsoft.EntityFrameworkCore;
using System.Net.NetworkInformation;
using Oblatia.CENC.Application.Services;
using CENC.Data;

namespace Oblatia.CENC.Application.Application;

public class CENCDeviceApplication : CENCApplicationBase<DeviceSessionContext, Messages.DeviceMessage>
{
    /// <summary>
    /// Serializes the check and close of same-address sessions, so two sessions cannot run that
    /// step at the same time.
    /// </summary>
    private readonly object _afterAuthLock = new();
    private readonly SessionsTable<DeviceSessionContext> _sessionsTable;
    private readonly ICeLogger _logger;
    private readonly DatabaseBackgroundQueue _databaseBackgroundQueue;
    private readonly CENCDaemonSettings _settings;
    private readonly MonitorEventsQueue _monitorEventsQueue;
    private DeviceTrafficStatisticService _statisticService;
    private CENCCache _cache;
    protected IClock _clock;

    public CENCDeviceApplication(SessionsTable<DeviceSessionContext> sessionsTable,
        IRequestContextFactory<DeviceSessionContext, Messages.DeviceMessage> requestDelegateFactory,
        ISessionContextFactory<DeviceSessionContext> sessionContextFactory, IClock timeProvider, ICeLogger logger,
        DatabaseBackgroundQueue databaseBackgroundQueue, CENCDaemonSettings settings,
        MonitorEventsQueue monitorEventsQueue, DeviceTrafficStatisticService statisticService, CENCCache cache)
        : base(
            requestDelegateFactory, sessionContextFactory, timeProvider, logger)
    {
        _clock = timeProvider;
        _sessionsTable = sessionsTable;
        _logger = logger;
        _databaseBackgroundQueue = databaseBackgroundQueue;
        _settings = settings;
        _monitorEventsQueue = monitorEventsQueue;
        _statisticService = statisticService;
        _cache = cache;
    }

    public override Task OnRequestReceived(DeviceSessionContext context)
    {
        // The result of TryHold is not checked here; IsHold decides later whether a direct access
        // port is created.
        _sessionsTable.TryHold(context);
        return Task.CompletedTask;
    }

    public override async Task OnRequestProcessed(DeviceSessionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Nothing below runs until the session's INF has been accepted.
        if (!context.IsInfAccepted) return;

        // Zero means no system address is known; this exception goes out to whoever called
        // OnRequestProcessed.
        if (context.SystemAddress == 0) throw new Exception("System address not found for connection");

        await EnsureThisIsOnlyOneSessionWithThisSystemAddress(context).ConfigureAwait(false);

        await TryTrackContextToIfRequiredMonitor(context).ConfigureAwait(false);
        // A port is only created for a session that is still connected and still held in the
        // sessions table.
        if (_settings.Device.DirectAccess.Enabled && context.IsConnected && _sessionsTable.IsHold(context.Id))
        {
            // create da port if not exists
            await CreateDAPortIfNotExists(context);
        }

        await UpdateDeviceInfo(context).ConfigureAwait(false);
        await ProcessStatistic(context).ConfigureAwait(false);
    }

    private async Task UpdateDeviceInfo(DeviceSessionContext context)
    {
        // Device info is written only for these five message types; unlike the duplicate check,
        // INF is included.
        switch (context.Request.Type)
        {
            case DeviceMessageType.E204:
            case DeviceMessageType.E206:
            case DeviceMessageType.SSM:
            case DeviceMessageType.EGROST:
            case DeviceMessageType.INF:
                // what was received from device
                break;
            default:
                return;
        }

        try
        {
            var data = context.CreateDeviceDto();

            var item = new DatabaseBackgroundQueueItemAwaitable(async db => { await db.UpdateDeviceInfo(data); });
            // Only the enqueue is awaited, not WaitForComplete, so processing goes on before the
            // database write runs; the try covers building the DTO and enqueueing, not the write
            // itself.
            await _databaseBackgroundQueue.Enqueue(item);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    private bool ServerProcessingSessionsWithSameSystemAddress(DeviceSessionContext context,
        out IEnumerable<DeviceSessionContext> sessions)
    {
        // Where is lazy, so Any and the later foreach each scan the sessions table again.
        sessions = _sessionsTable.Sessions.Where(x => x.Id != context.Id && x.SystemAddress == context.SystemAddress);
        return sessions.Any();
    }

    /// <summary>
    /// Performs on first message for close all connection with this system address
    /// </summary>
    private Task EnsureThisIsOnlyOneSessionWithThisSystemAddress(DeviceSessionContext context)
    {
        // what was received from device
        switch (context.Request.Type)
        {
            // INF is not in this list, so an INF message alone never triggers the duplicate check.
            case DeviceMessageType.E204:
            case DeviceMessageType.E206:
            case DeviceMessageType.SSM:
            case DeviceMessageType.EGROST:
                // what was received from device
                break;
            default:
                return Task.CompletedTask;
        }

        // The flag is read outside the lock and cleared inside it; once cleared, later messages of
        // this session skip the check.
        if (!context.IsFirstMessage)
            return Task.CompletedTask;
        lock (_afterAuthLock)
        {
            context.IsFirstMessage = false;
            if (ServerProcessingSessionsWithSameSystemAddress(context, out var rCtxts))
            {
                context.Log(JournalLevelCode.Error,
                    "Session with same System address is now on server. Try close other");
                foreach (var ctx in rCtxts)
                {
                    try
                    {
                        ctx.Log(JournalLevelCode.Error,
                            "New session with same System address connected. This session will be closed");
                        // Completes the other session's connection; a failure is logged per
                        // session, so the remaining sessions are still closed.
                        ctx.Connection.Complete();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    private async Task TryTrackContextToIfRequiredMonitor(DeviceSessionContext context)
    {
        // Publishes at most once per session, because MonitorBound is set afterwards; it needs a
        // database id and monitoring switched on.
        if (context.IdInDatabase != 0 && MonitorContext.IsMonitoringOn && !context.MonitorBound)
        {
            await _monitorEventsQueue.PublishEvent(new MonitorDeviceBound
            {
                ConnectionId = context.Connection.Id,
                DeviceId = context.IdInDatabase
            });
            context.MonitorBound = true;
        }
    }

    private async Task CreateDAPortIfNotExists(DeviceSessionContext context)
    {
        if (context.DirectAccessPort != null)
            return;
        // Port search and storage run inside the queued database item; the caller waits for it
        // through WaitForComplete, so OnRequestProcessed goes on only after the port is stored or
        // the search gives up.
        var dbAwaitableItem = new DatabaseBackgroundQueueItemAwaitable(async db =>
        {
            try
            {
                ushort? port = null;
                // Draws ports from the pool until one has no active TCP listener. For example, if
                // the first port drawn has a listener, port stays null and another is drawn; if
                // that one is free, it becomes port and the loop ends.
                do
                {
                    ushort newPort = 0;
                    try
                    {
                        newPort = ApplicationDbContext.DirectAccessPortsPool.Get(10000);
                    }
                    catch (Exception e)
                    {
                        context.Log(JournalLevelCode.Error, $"Can't get port for check availability. Reason : {e}");
                        return;
                    }

                    // A pool value of 0 means no ports are left; port is set to 0 so the loop ends
                    // and nothing is stored.
                    if (newPort == 0)
                    {
                        _logger.Device(JournalLevelCode.Error, "Direct access ports limit reached");
                        port = 0;
                        break;
                    }

                    // Busy ports leave port null, so the loop draws again.
                    if (CheckPortAvailable(newPort))
                        port = newPort;
                } while (port == null);

                if (port.Value == 0)
                    return;
                var dbDevice = await db.Devices
                    .Include(x => x.DeviceType)
                    .FirstOrDefaultAsync(x => x.ID == context.IdInDatabase);
                // If the device row is not found, the drawn port is neither saved nor set on the
                // context.
                if (dbDevice != null)
                {
                    dbDevice.DirectAccessPort = port;
                    db.Devices.Update(dbDevice);
                    await db.SaveChangesAsync();
                    // Cache and context are updated only after SaveChangesAsync succeeds, so they
                    // match the stored value.
                    _cache.SystemAddressesBySerialNumber[context.SerialNumber].DirectAccessPort = port;
                    context.DirectAccessPort = port;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        });
        await _databaseBackgroundQueue.Enqueue(dbAwaitableItem);
        await dbAwaitableItem.WaitForComplete();
    }

    public override async Task BeforeComplete(DeviceSessionContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // The session leaves the table before statistics and the disconnection write, so
        // duplicate-address scans no longer see it.
        _sessionsTable.TryRemove(context);
        await ProcessStatistic(context);
        // update device last disconnection time
        try
        {
            // Only sessions with an accepted INF and a database id record a disconnection time.
            if (context.IsInfAccepted && context.IdInDatabase != 0)
            {
                await _databaseBackgroundQueue.Enqueue(CreateFixDisconnectionTime(context));
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// updates time in db for prolonged sessions
    /// </summary>
    private DatabaseBackgroundQueueItem CreateFixDisconnectionTime(DeviceSessionContext context)
    {
        // The time is taken now, at completion, not when the queued item runs later.
        var now = _clock.Now;
        return new DatabaseBackgroundQueueItem(
            db => CheckAndFixDisconnectionTime(now, context.IdInDatabase, db),
            DatabaseBackgroundQueueItem.ItemPriority.low);
    }

    private async Task CheckAndFixDisconnectionTime(DateTime disconnectedAt, int deviceId, ApplicationDbContext db)
    {
        var dbDevice = await db.Devices.FirstOrDefaultAsync(x => x.ID == deviceId)
            .ConfigureAwait(false);
        if (dbDevice == null)
        {
            return;
        }

        // A stored time later than this disconnection is kept, so an older, slower write never
        // overwrites a newer one.
        if (dbDevice.LastDisconnectionTime > disconnectedAt)
            // record was updated by newer message
            return;
        try
        {
            dbDevice.LastDisconnectionTime = disconnectedAt;
            db.Devices.Update(dbDevice);
            await db.SaveChangesAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Process session statistic
    /// </summary>
    private async Task ProcessStatistic(DeviceSessionContext context)
    {
        // Sessions without a positive database id and system address send no statistics.
        if (context.IdInDatabase <= 0 || context.SystemAddress <= 0)
        {
            return;
        }

        var (send, rec) = context.Connection.GetStatistic();
        // A connection with no bytes sent or received is skipped.
        if (send == 0 && rec == 0) return;
        await _statisticService.UpdateDeviceStatistic(context.IdInDatabase, rec, send).ConfigureAwait(false);
    }

    private bool CheckPortAvailable(ushort? port)
    {
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        // A null port counts as unavailable.
        if (port == null)
            return false;
        var tcpConnections =
            properties.GetActiveTcpListeners().FirstOrDefault(x => x.Port == port);
        return tcpConnections == null;
    }
}
