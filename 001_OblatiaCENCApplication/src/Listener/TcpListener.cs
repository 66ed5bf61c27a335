/*
 * Listens on a single TCP endpoint and hands each accepted socket to a connection factory. Start
 * creates and binds the listening socket only if none exists. AcceptAsync needs Start first. Stop
 * and Dispose close the socket and reset it to null, which makes IsListen false again.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Domain.Dictionaries;
using System.Net;
using System.Net.Sockets;

namespace Oblatia.CENC.Application.Listener
{
    public sealed class TcpListener : IListener, IDisposable
    {
        private readonly Action<JournalLevelCode, string> _logger;
        private readonly ISocketConnectionFactory _socketConnectionFactory;
        /// <summary>
        /// Null whenever the listener is not started, or has been stopped or disposed; IsListen
        /// reads this directly.
        /// </summary>
        private Socket? _server;
        public TcpListener(Action<JournalLevelCode, string> logger, IPEndPoint endPoint, ISocketConnectionFactory socketConnectionFactory)
        {
            _logger = logger;
            ListenOn = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            _socketConnectionFactory = socketConnectionFactory;
        }

        public IPEndPoint ListenOn { get; }
        public bool IsListen { get => _server != null; }
        /// <summary>
        /// Throws InvalidOperationException before Start or after Stop; otherwise it waits for one
        /// client, which the token can cancel, and wraps it through the factory.
        /// </summary>
        public async Task<IConnection> AcceptAsync(CancellationToken cancellationToken)
        {
            if (_server == null)
            {
                throw new InvalidOperationException();
            }

            Socket client = await _server.AcceptAsync(cancellationToken).ConfigureAwait(false);

            return _socketConnectionFactory.Create(client);
        }
        public void Dispose()
        {
            if (_server != null)
            {
                _server.Close();
                _server.Dispose();
                _server = null;
            }
        }
        public Task Start()
        {
            // Calling Start again while listening keeps the existing socket, so repeated calls are
            // harmless.
            if (_server == null)
                _server = CreateListener();
            return Task.CompletedTask;
        }
        public Task Stop()
        {
            _server?.Close();
            _server?.Dispose();
            _server = null;
            // The stop message is logged even if the listener was never started.
            Log(JournalLevelCode.Info, $"Listen on {ListenOn} is stopped");
            return Task.CompletedTask;
        }
        #region Private methods
        private Socket CreateListener()
        {
            Log(JournalLevelCode.Info, $"Try to create listener for {ListenOn}");
            // The socket's address family follows the endpoint, so an IPv4 endpoint gives an
            // IPv4-only socket.
            var tcpListenSocket = new Socket(ListenOn.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Kestrel attempts to configure the DualMode of all sockets when IPv6Any is used. This causes an exception to be
                // thrown when IPv6 is disabled https://github.com/dotnet/corefx/blob/4abdff806600aff0f654130b10949a3e662fc08e/src/System.Net.Sockets/src/System/Net/Sockets/Socket.cs#L298-L308
                // To avoid that, explicitly check if IPv6 is supported before trying to configure DualMode. See
                // https://github.com/aspnet/KestrelHttpServer/issues/2378
                // DualMode is not supported on Windows versions older than Vista
                if (ListenOn.AddressFamily == AddressFamily.InterNetworkV6
                    && ListenOn.Address.Equals(IPAddress.IPv6Any))
                {
                    tcpListenSocket.DualMode = true;
                }

                tcpListenSocket.Bind(ListenOn);
                // Listen without an argument uses the platform's default backlog.
                tcpListenSocket.Listen();
                Log(JournalLevelCode.Info, $"Listen now on {ListenOn}");
                return tcpListenSocket;
            }
            catch (Exception ex)
            {
                // On failure the socket is logged, disposed and the exception rethrown, so _server
                // stays null and Start can be retried.
                Log(JournalLevelCode.Error, $"Error: {ex}");
                tcpListenSocket.Dispose();
                throw;
            }
        }

        private void Log(JournalLevelCode level, string message) => _logger(level, message);
        #endregion
    }
}
