/*
 * Wraps accepted sockets in SocketConnection and applies TCP keep-alive settings from
 * configuration first when enabled. The internal extensions classify socket error codes that mean
 * an ordinary peer reset or local abort rather than a real failure, and the result depends on the
 * operating system.
 */
using Oblatia.CENC.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Sockets;

namespace Oblatia.CENC.Application.Connections
{
    internal static class Extensions
    {
        /// <summary>
        /// Reset and Shutdown always count as a reset; ConnectionAborted counts only on Windows.
        /// </summary>
        public static bool IsConnectionResetError(this SocketError errorCode)
        {
            // A connection reset can be reported as SocketError.ConnectionAborted on Windows.
            // ProtocolType can be removed once https://github.com/dotnet/corefx/issues/31927 is fixed.
            return errorCode == SocketError.ConnectionReset ||
                   errorCode == SocketError.Shutdown ||
                   (errorCode == SocketError.ConnectionAborted && OperatingSystem.IsWindows());
        }

        /// <summary>
        /// OperationAborted and Interrupted always count as an abort; InvalidArgument counts only
        /// off Windows.
        /// </summary>
        public static bool IsConnectionAbortError(this SocketError errorCode)
        {
            // Calling Dispose after ReceiveAsync can cause an "InvalidArgument" error on *nix.
            return errorCode == SocketError.OperationAborted ||
                   errorCode == SocketError.Interrupted ||
                   (errorCode == SocketError.InvalidArgument && !OperatingSystem.IsWindows());
        }
    }
    public class SocketConnectionFactory : ISocketConnectionFactory
    {
        private IClock _clock;
        private readonly ILogger<SocketConnection> _logger;
        private readonly IConfiguration _configuration;

        public SocketConnectionFactory(IClock timeProvider,
                                        ILogger<SocketConnection> logger,
                                        IConfiguration configuration)
        {
            _clock = timeProvider;
            _logger = logger;
            _configuration = configuration;
        }

        /// <summary>
        /// Configuration is read on every call, so changed keep-alive settings apply to sockets
        /// accepted afterwards.
        /// </summary>
        public IConnection Create(Socket socket)
        {
            try
            {
                // A missing TCP:KeepAlive section binds to false, so keep-alive stays off unless
                // it is configured explicitly.
                var keepanaliveEnable = _configuration.GetSection("TCP:KeepAlive").Get<bool>();
                if(keepanaliveEnable)
                {
                    // The values are passed to the socket options unchanged; a missing key binds
                    // to 0.
                    var keepAliveTime = _configuration.GetSection("TCP:KeepAliveTime").Get<int>();
                    var keepAliveInterval = _configuration.GetSection("TCP:KeepAliveInterval").Get<int>();
                    var keepAliveProbes = _configuration.GetSection("TCP:KeepAliveProbes").Get<int>();
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, keepAliveTime);
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, keepAliveInterval);
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, keepAliveProbes);
                }
            }
            catch (Exception e)
            {
                // A failure while setting options is only logged: the connection is still created,
                // with whatever options were applied before the failure.
                _logger.LogError(e, "Exception during set socket flags");
            }
            var connection = new SocketConnection(socket, _logger);
            return connection;
        }
    }
}
