/*
 * Keeps one direct access listener for each connected device session that has a port. Once a
 * second it compares the live sessions with the listeners: it stops listeners whose session is
 * gone and starts listeners for new sessions. Each accepted client runs its own pump, which binds
 * the client to the session's DAC socket and forwards the client's bytes to the device. A token
 * source linked to host shutdown ties each listener, its accept loop and its pumps together.
 */
using System.Collections.Concurrent;
using System.Net;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.Servers;

/// <summary>
/// Direct access: while enabled, every held device session with a direct access port gets a
/// listener on it. A client there is bound to the device: its bytes go to the device, the device's
/// DAC answers come back raw. The listener stops when the device session ends.
/// </summary>
public class CENCDirectAccess : BackgroundService
{
    private readonly SessionsTable<DeviceSessionContext> _sessions;
    private readonly CENCDaemonSettings _settings;
    private readonly ISocketConnectionFactory _connectionFactory;
    private readonly ICeLogger _logger;
    /// <summary>
    /// Keyed by session id; the token source cancels that listener's accept loop and all of its
    /// pumps.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (Listener.TcpListener Listener, CancellationTokenSource Stop)> _listeners = new();

    public CENCDirectAccess(SessionsTable<DeviceSessionContext> sessions, CENCDaemonSettings settings,
        ISocketConnectionFactory connectionFactory, ICeLogger logger)
    {
        _sessions = sessions;
        _settings = settings;
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the feature is disabled the service ends at once and no listener is ever opened.
        if (!_settings.Device.DirectAccess.Enabled)
            return;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // ContinueWith turns a cancelled tick into false, so shutdown leaves the loop without
        // throwing and the cleanup below still runs.
        while (await timer.WaitForNextTickAsync(stoppingToken).AsTask().ContinueWith(t => !t.IsCanceled))
        {
            var live = _sessions.Sessions.Where(x => x.IsConnected && x.DirectAccessPort is > 0).ToDictionary(x => x.Id);
            // Stop runs only after a successful TryRemove, so each entry is stopped once.
            foreach (var (id, entry) in _listeners)
                if (!live.ContainsKey(id) && _listeners.TryRemove(id, out _))
                    Stop(entry);
            // A session whose listener failed to start was never recorded, so it is tried again on
            // the next tick.
            foreach (var session in live.Values.Where(x => !_listeners.ContainsKey(x.Id)))
                Listen(session, stoppingToken);
        }
        foreach (var entry in _listeners.Values)
            Stop(entry);
    }

    private void Listen(DeviceSessionContext session, CancellationToken stoppingToken)
    {
        var listener = new Listener.TcpListener((level, message) => _logger.Device(level, message),
            new IPEndPoint(IPAddress.Any, session.DirectAccessPort!.Value), _connectionFactory);
        try
        {
            // If Start throws (for example, the port is in use), the error is logged, nothing is
            // recorded and the next tick retries.
            listener.Start();
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            return;
        }
        // Linked, so either host shutdown or removal of the session cancels the listener's work.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        _listeners[session.Id] = (listener, stop);
        _ = Accept(session, listener, stop.Token);
    }

    private static void Stop((Listener.TcpListener Listener, CancellationTokenSource Stop) entry)
    {
        // The token is cancelled before the listener stops, so the accept loop and the pumps see
        // the cancellation when their pending calls end.
        entry.Stop.Cancel();
        entry.Listener.Stop();
    }

    private async Task Accept(DeviceSessionContext session, Listener.TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            IConnection connection;
            try
            {
                // Any failure, including the one a stopped listener raises, ends the accept loop
                // for good.
                connection = await listener.AcceptAsync(token);
            }
            catch (Exception)
            {
                return;
            }
            // Not awaited, so several clients can be pumped at once; whether more than one of them
            // gets bound is decided by TryBind.
            _ = Pump(session, connection, token);
        }
    }

    private async Task Pump(DeviceSessionContext session, IConnection connection, CancellationToken token)
    {
        await using var _ = connection;
        try
        {
            await connection.StartAsync();
            // A client the DAC socket refuses is closed at once; the finally block still runs.
            if (!session.DacSocket.TryBind(connection, ConnectionBehaviour.Plan))
                return;
            var input = connection.Transport.Input;
            while (!token.IsCancellationRequested)
            {
                var read = await input.ReadAsync(token);
                // Each segment is awaited in order before the whole buffer is marked consumed, so
                // bytes reach the device in the order the client sent them.
                foreach (var segment in read.Buffer)
                    await session.DacSocket.SendToDevice(segment);
                input.AdvanceTo(read.Buffer.End);
                if (read.IsCompleted || read.IsCanceled)
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            session.Log(JournalLevelCode.Warning, $"Direct access client: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit path, so the DAC socket is freed for the next client.
            session.DacSocket.Unbind(connection);
            connection.Complete();
        }
    }
}
