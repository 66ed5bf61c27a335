/*
 * Checks two features of a running daemon from the outside: that a registered device gets a
 * direct-access TCP port which relays bytes both ways, and that the monitor writes identified
 * connections to the ConnectionSessions table. The `Daemon` collection fixture is shared, so each
 * test uses its own serial number.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain.Dictionaries;
using Xunit;

namespace Oblatia.CENC.Tests;

[Collection(nameof(Daemon))]
public class DirectAccessTests
{
    private readonly Daemon _daemon;

    public DirectAccessTests(Daemon daemon) => _daemon = daemon;

    [Fact]
    public async Task A_device_gets_a_direct_access_port_that_reaches_it_until_it_disconnects()
    {
        var device = await DeviceClient.Connect();
        await device.Register("SN-DIRECT");
        ushort? port = null;
        // Polls a new database context until the device row has a port, because the port is
        // assigned some time after registration.
        Assert.True(await Daemon.Until(() => (port = _daemon.NewContext().Devices.Single(d => d.SerialNumber == "SN-DIRECT").DirectAccessPort) != null));
        // The port must come from the direct-access range and must not collide with the daemon's
        // own device or AMR listeners.
        Assert.True(port >= Daemon.DirectAccessMinPort && port != Daemon.DevicePort && port != Daemon.AmrPort);

        TcpClient? client = null;
        // Connecting is retried because the listener may not be open yet when the port is written
        // to the database.
        Assert.True(await Daemon.Until(() =>
        {
            try { client = new TcpClient("127.0.0.1", port!.Value); return true; }
            catch (SocketException) { return false; }
        }));
        var stream = client!.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes("ping"));
        // Before the relayed data, the device receives a DCDataEnabled message. Only after it does
        // the first DAC_DAK carry the client's "ping".
        Assert.Equal(DeviceMessageType.DCDataEnabled, (await device.Receive())!.Type);
        var toDevice = await device.Receive();
        Assert.Equal(DeviceMessageType.TypeDAC_DAK, toDevice!.Type);
        Assert.Equal("ping", Encoding.ASCII.GetString(toDevice.AppLevelPayload.Span));

        await device.Send(DeviceMessageType.TypeDAC_DAK, Encoding.ASCII.GetBytes("pong"));
        var buffer = new byte[4];
        await stream.ReadExactlyAsync(buffer);
        Assert.Equal("pong", Encoding.ASCII.GetString(buffer));

        device.Dispose();
        client.Dispose();
        // After both ends close, the port counts as released once a new connection is refused.
        Assert.True(await Daemon.Until(() =>
        {
            try { using var again = new TcpClient("127.0.0.1", port!.Value); return false; }
            catch (SocketException) { return true; }
        }));
    }

    [Fact]
    public async Task The_monitor_records_identified_connections_and_cleans_old_ones()
    {
        using var device = await DeviceClient.Connect();
        await device.Register("SN-MONITOR");
        var id = _daemon.NewContext().Devices.Single(d => d.SerialNumber == "SN-MONITOR").ID;
        // The connection Id comes from the in-memory sessions table in the host's services, so it
        // can be matched against the persisted row.
        var connection = _daemon.Host.Services.GetRequiredService<SessionsTable<DeviceSessionContext>>().Sessions
            .Single(s => s.SerialNumber == "SN-MONITOR").Connection.Id;
        Assert.True(await Daemon.Until(() => _daemon.NewContext().ConnectionSessions.Any(s => s.DeviceId == id && s.ConnectionId == connection)));
        Assert.False(_daemon.NewContext().ConnectionSessions.Any(s => s.DeviceId == -1));
        Assert.True(_daemon.NewContext().ConnectionSessions.Any(s => s.DeviceId == -2));
    }
}
