using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Domain.Dictionaries;
using Xunit;

namespace Oblatia.CENC.Tests;

/// <summary>
/// A daemon whose sessions turn idle after a second, ping after 100 s and sync the time at every
/// idle action; the monitor is off.
/// </summary>
public sealed class IdleDaemon : Daemon
{
    public const int IdleDevicePort = 27800;

    public IdleDaemon() : base("cenc_idletest", IdleDevicePort, 27801,
        "--CENC:Device:InactiveToIdleTimeoutSeconds=1", "--CENC:Device:InactiveToPingSeconds=100",
        "--CENC:Device:TimeSync:Enabled=true", "--CENC:Device:TimeSync:LastTimeSyncMinutesForTimeCorrection=0",
        "--CENC:Monitor:Enabled=false")
    {
    }
}

public class IdleTests : IClassFixture<IdleDaemon>
{
    private readonly IdleDaemon _daemon;

    public IdleTests(IdleDaemon daemon) => _daemon = daemon;

    /// <summary>
    /// Idle actions run once a minute: a silent device past its INF timeout + 30 s is closed at the
    /// first; another gets a TSN at the first and, past InactiveToPingSeconds, an ENQ2 at the next.
    /// Meanwhile current_state got the sessions' states.
    /// </summary>
    [Fact]
    public async Task Idle_sessions_get_time_sync_ping_or_are_closed()
    {
        using var silent = await DeviceClient.Connect(IdleDaemon.IdleDevicePort);
        await silent.Register("SN-SILENT", minutes: 0);
        using var idle = await DeviceClient.Connect(IdleDaemon.IdleDevicePort);
        await idle.Register("SN-IDLE", minutes: 60);

        Assert.Equal(DeviceMessageType.TypeTSN, (await idle.Receive(75000))!.Type);
        Assert.True(await Daemon.Until(silent.IsClosedByServer, 5));
        Assert.Equal(DeviceMessageType.ENQ2, (await idle.Receive(75000))!.Type);

        await using var db = _daemon.NewContext();
        var id = db.Devices.Single(d => d.SerialNumber == "SN-IDLE").ID;
        Assert.Equal("Idle", await db.DeviceConnectionStateTemps.Where(s => s.DeviceId == id).Select(s => s.DeviceState).SingleAsync());
        Assert.False(db.ConnectionSessions.Any(s => s.DeviceId == id));
    }
}
