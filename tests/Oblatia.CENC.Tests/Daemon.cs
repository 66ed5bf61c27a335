/*
 * Starts the real daemon once for every test class in the Daemon collection. InitializeAsync
 * recreates the PostgreSQL database, seeds two old ConnectionSessions, builds the host through
 * Program.Build from command-line style settings and starts it. The settings turn on direct access
 * and the monitor and put the device and AMR servers on fixed test ports. The journal goes to a
 * temporary SQLite file unique to each fixture instance. NewContext opens a fresh
 * ApplicationDbContext on the host's options, so each read sees what the daemon has saved by then.
 * Test parallelization is off for the assembly because all tests share these ports and this
 * database.
 */
using System.Net.Sockets;
using CENC.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatia.CENC.Application;
using Oblatia.CENC.Infrastructure.Time;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblatia.CENC.Tests;

/// <summary>
/// The daemon as Program builds it, on its own database, ports and journal.
/// </summary>
public class Daemon : IAsyncLifetime
{
    /// <summary>
    /// DirectAccessMinPort lies above both server ports, so the direct access ports handed to
    /// devices stay clear of them.
    /// </summary>
    public const int DevicePort = 27700, AmrPort = 27701, DirectAccessMinPort = 27710;
    public readonly string Journal = Path.Combine(Path.GetTempPath(), $"cenc-test-{Guid.NewGuid():N}.db");

    private readonly string _database;
    private readonly string[] _settings;

    public Daemon() : this("cenc_daemontest", DevicePort, AmrPort,
        "--CENC:Device:DirectAccess:Enabled=true", $"--CENC:Device:DirectAccess:MinimalPortNumber={DirectAccessMinPort}",
        "--CENC:Monitor:Enabled=true")
    {
    }

    /// <summary>
    /// The protected constructor lets a subclass use another database, other ports and other
    /// settings.
    /// </summary>
    protected Daemon(string database, int devicePort, int amrPort, params string[] settings)
    {
        _database = database;
        // The two port settings are always added, whatever else the caller passes.
        _settings = settings.Concat(new[] { $"--CENC:Device:ServerPort={devicePort}", $"--CENC:Amr:ServerPort={amrPort}" }).ToArray();
    }

    public IHost Host { get; private set; } = null!;

    public IConfiguration Configuration => Host.Services.GetRequiredService<IConfiguration>();

    public ApplicationDbContext NewContext() =>
        new(Host.Services.GetRequiredService<Microsoft.EntityFrameworkCore.DbContextOptions<ApplicationDbContext>>(), new DefaultClock());

    public async Task InitializeAsync()
    {
        var options = Database.Create(_database);
        await using (var db = new ApplicationDbContext(options, new DefaultClock()))
        {
            // For the monitor's cleaner: one record past the kept age, one within it.
            db.ConnectionSessions.Add(new() { ConnectionId = Guid.NewGuid(), DeviceId = -1, Created = DateTime.Now.AddDays(-40) });
            db.ConnectionSessions.Add(new() { ConnectionId = Guid.NewGuid(), DeviceId = -2, Created = DateTime.Now.AddDays(-20) });
            await db.SaveChangesAsync();
        }
        // The host is built only after the seed is saved, so the monitor starts on a database that
        // already holds both records.
        Host = Program.Build(_settings.Concat(new[]
        {
            $"--ConnectionStrings:ApplicationDb={Database.ConnectionString(_database)}",
            $"--DaemonLoggin:SqliteConnectionString=Data Source={Journal}",
        }).ToArray());
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // StopAsync gets three seconds. Once the token cancels the graceful stop, Dispose runs
        // anyway.
        await Host.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
        Host.Dispose();
    }

    /// <summary>
    /// Waits until the condition holds; false when it does not within the time.
    /// </summary>
    public static async Task<bool> Until(Func<bool> condition, int seconds = 20)
    {
        // Checks every 200 ms, which makes about 100 checks over the default 20 seconds. One last
        // check after the deadline still counts a condition that turned true during the final
        // delay.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (condition())
                return true;
        return condition();
    }

    public static async Task<TcpClient> Connect(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        return client;
    }
}

/// <summary>
/// Binds the Daemon fixture to the collection name the test classes use, so xunit creates a single
/// Daemon shared by all of them.
/// </summary>
[CollectionDefinition(nameof(Daemon))]
public class DaemonCollection : ICollectionFixture<Daemon>
{
}

[Collection(nameof(Daemon))]
public class StartTests
{
    private readonly Daemon _daemon;

    public StartTests(Daemon daemon) => _daemon = daemon;

    [Fact]
    public async Task Both_servers_accept_connections_and_the_schema_holds_the_seed()
    {
        using (await Daemon.Connect(Daemon.DevicePort))
        using (await Daemon.Connect(Daemon.AmrPort))
        {
        }
        // Both connections are closed before the database checks. The admin user must already
        // exist in the freshly built schema.
        await using var db = _daemon.NewContext();
        Assert.True(db.Users.Any(u => u.UserName == "admin"));
        Assert.Equal(0, db.DeviceConnectionStateTemps.Count());
    }
}
