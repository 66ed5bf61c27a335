using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Domain.Dictionaries;
using Xunit;

namespace Oblatia.CENC.Tests;

/// <summary>
/// A daemon whose sessions turn idle after a second, ping after 100 s and sync the time at every
/// idle action; the monitor and direct access are off, the device journal too (255), and the start
/// journal keeps WARN and above.
/// </summary>
public sealed class IdleDaemon : Daemon
{
    public const int IdleDevicePort = 27800, IdleAmrPort = 27801;

    public IdleDaemon() : base("cenc_idletest", IdleDevicePort, IdleAmrPort,
        "--CENC:Device:InactiveToIdleTimeoutSeconds=1", "--CENC:Device:InactiveToPingSeconds=100",
        "--CENC:Device:TimeSync:Enabled=true", "--CENC:Device:TimeSync:LastTimeSyncMinutesForTimeCorrection=0",
        "--CENC:Monitor:Enabled=false", "--DaemonLoggin:DeviceMinLevel=255", "--DaemonLoggin:StartMinLevel=WARN")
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

    [Fact]
    public async Task Rdpoolconfig_lists_a_device_without_port_and_journals_keep_their_levels()
    {
        var from = AmrTests.Seconds(DateTime.Now) - 1;
        using (var device = await DeviceClient.Connect(IdleDaemon.IdleDevicePort))
            await device.Register("SN-NOPORT");
        using var amr = await AmrClient.LogOn(port: IdleDaemon.IdleAmrPort);
        var list = AmrTests.Body(await amr.Request(AmrMessageType.RDPOOLCONFIG, (byte)0, from, from + 3600));
        var serial = Encoding.ASCII.GetString(list).IndexOf("SN-NOPORT\0");
        Assert.Equal(new byte[2], list[(serial - 2)..serial]);

        Assert.Equal(new byte[] { 0 }, AmrTests.Body(await amr.Request(AmrMessageType.RDREG, (byte)ServerRegisters.DEBUG_JOURNAL_REGISTERS, (byte)JournalCode.DEVICES)));
        Assert.Equal(new byte[] { 1 }, AmrTests.Body(await amr.Request(AmrMessageType.RDREG, (byte)ServerRegisters.DEBUG_JOURNAL_REGISTERS, (byte)JournalCode.START)));
        using var journal = new SqliteConnection($"Data Source={_daemon.Journal}");
        journal.Open();
        var lines = journal.CreateCommand();
        lines.CommandText = "SELECT Logger || ' ' || Level FROM Logs";
        var rows = new List<string>();
        using (var reader = lines.ExecuteReader())
            while (reader.Read())
                rows.Add(reader.GetString(0));
        Assert.Contains("CENC.Amr Debug", rows);
        Assert.DoesNotContain(rows, row => row.StartsWith("CENC.Device") || row == "CENC.Start Info");
    }
}
