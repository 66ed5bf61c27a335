/*
 * Serves one session kind over TCP. The factory makes the listener and a connection pipeline whose
 * only step reads requests and passes each through the application's three hooks. The server
 * starts listening in StartAsync and then accepts connections in Run, serving each one on its own
 * task. Every connection gets a context that is registered for the heartbeat and for shutdown
 * while it lives, then removed and handed to the application's completion hooks. On stop the
 * listener closes and each remaining context is asked to close.
 */
using System.Collections.Concurrent;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Listener;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.Servers;

/// <summary>
/// Builds what a TCP server of one session kind runs: its listener, and the per-connection loop
/// that reads requests through the application's hooks.
/// </summary>
public class TcpServerFactory<TContext> where TContext : class, ISessionContext
{
    private readonly IApplication<TContext> _application;
    private readonly ISocketConnectionFactory _connectionFactory;
    private readonly ICeLogger _logger;

    public TcpServerFactory(TcpServerSettings<TContext> settings, IApplication<TContext> application,
        ISocketConnectionFactory connectionFactory, ICeLogger logger)
    {
        Settings = settings;
        _application = application;
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public TcpServerSettings<TContext> Settings { get; }

    public IListener CreateListener() =>
        new Listener.TcpListener((level, message) => _logger.Log(JournalCode.START, level, message), Settings.ListenOn, _connectionFactory);

    public ConnectionDelegate<TContext> BuildConnectionDelegate() =>
        new ConnectionMiddlewareBuilder<TContext>().Use(_ => ReadRequests).Build();

    /// <summary>
    /// One parse per read (the context advances the pipe); ends on endConnection, a cancelled read
    /// (Complete) or the end of the stream.
    /// </summary>
    private async Task ReadRequests(TContext context)
    {
        var input = context.Connection.Transport.Input;
        while (true)
        {
            var read = await input.ReadAsync();
            if (read.IsCanceled)
                return;
            // Example: half a frame on an open stream gives parsed false and endConnection false,
            // so the loop reads again.
            var parsed = context.TryParseRequest(read, out var endConnection);
            if (parsed)
            {
                // The three hooks run in this order for each parsed request, and the next read
                // does not start until all three finish.
                await _application.OnRequestReceived(context);
                await _application.ProcessRequest(context);
                await _application.OnRequestProcessed(context);
            }
            // After a parsed request the loop reads again even if the stream has completed, so
            // requests still left in the buffer are handled. It stops once a parse fails on a
            // completed stream.
            if (endConnection || (!parsed && read.IsCompleted))
                return;
        }
    }
}

/// <summary>
/// Listens for one session kind, runs each connection and ticks the live sessions' heartbeat.
/// </summary>
public class TcpServer<TContext> : BackgroundService, IServer where TContext : class, ISessionContext
{
    private readonly TcpServerFactory<TContext> _factory;
    private readonly IApplication<TContext> _application;
    private readonly IClock _clock;
    private readonly ICeLogger _logger;
    /// <summary>
    /// Live contexts by id, shared by Serve, Heartbeat and shutdown.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TContext> _contexts = new();

    public TcpServer(TcpServerFactory<TContext> factory, IApplication<TContext> application, IClock clock, ICeLogger logger)
    {
        _factory = factory;
        _application = application;
        _clock = clock;
        _logger = logger;
    }

    private IListener? _listener;

    /// <summary>
    /// Listens before the host counts the server as started.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Run reuses this listener instead of making a new one.
        _listener = _factory.CreateListener();
        await _listener.Start();
        await base.StartAsync(cancellationToken);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Run(stoppingToken);

    public async Task Run(CancellationToken cancellationToken)
    {
        // using disposes the listener when Run ends; Run called without StartAsync makes its own
        // listener.
        using var listener = _listener ?? _factory.CreateListener();
        await listener.Start();
        var connectionDelegate = _factory.BuildConnectionDelegate();
        // Started before the first accept and awaited in finally, after the contexts have been
        // asked to close.
        var heartbeat = Heartbeat(cancellationToken);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var connection = await listener.AcceptAsync(cancellationToken);
                // Not awaited, so one slow connection does not block accepting; Serve catches and
                // logs its own failures.
                _ = Serve(connection, connectionDelegate);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await listener.Stop();
            // Each context still registered gets RequireClose; Run does not wait for their Serve
            // tasks to finish.
            foreach (var context in _contexts.Values)
                context.RequireClose("Server stopped");
            await heartbeat;
        }
    }

    private async Task Serve(IConnection connection, ConnectionDelegate<TContext> connectionDelegate)
    {
        TContext? context = null;
        Exception? reason = null;
        try
        {
            await connection.StartAsync();
            context = _application.CreateContext(connection);
            // Stamped before registration, so the heartbeat never sees a context without Binded.
            context.Binded = _clock.Now;
            _contexts[context.Id] = context;
            await connectionDelegate(context);
        }
        catch (Exception ex)
        {
            reason = ex;
            _logger.Error(ex);
        }
        finally
        {
            // Without a context nothing else owns the connection, so it is disposed here;
            // otherwise it is left to the context hooks below.
            if (context == null)
                await connection.DisposeAsync();
            else
            {
                // Removed before the hooks run, so the heartbeat and shutdown stop touching a
                // context that is being torn down.
                _contexts.TryRemove(context.Id, out _);
                try
                {
                    await _application.BeforeComplete(context);
                    // reason is null when the pipeline ended normally and holds the exception
                    // otherwise.
                    await _application.DisposeContextAsync(context, reason!);
                }
                catch (Exception ex)
                {
                    // Hook failures are logged so they do not escape from the unawaited Serve
                    // task.
                    _logger.Error(ex);
                }
            }
        }
    }

    private async Task Heartbeat(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_factory.Settings.HeartbeatPeriod);
        try
        {
            // Each context is ticked with its own clock reading, and one context throwing does not
            // stop the ticks for the others.
            while (await timer.WaitForNextTickAsync(cancellationToken))
                foreach (var context in _contexts.Values)
                    try
                    {
                        context.HeartbeatTick(_clock.Now);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
