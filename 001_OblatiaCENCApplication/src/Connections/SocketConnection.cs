using Microsoft.Extensions.Logging;
using System;
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Connections
{
    public sealed partial class SocketConnection : IConnection
    {
        public Guid Id { get; } = Guid.NewGuid();
        private readonly Socket _socket;
        private readonly ILogger<SocketConnection> _logger;
        private readonly object _shutdownLock = new object();
        private readonly CancellationTokenSource _connectionClosedTokenSource = new CancellationTokenSource();
        private readonly TaskCompletionSource _waitForConnectionClosedTcs = new TaskCompletionSource();
        private Task _runTask;
        private Exception _shutdownReason;
        private bool _socketDisposed;
        private bool _connectionClosed;
        private long _totalSend = 0;
        private long _totalReceived = 0;
        private readonly DuplexPipePair _pipePair;
        /// <summary>
        /// Builds two pipes: bytes received from the socket flow to the consumer's reader, and the
        /// consumer's writes flow to the socket sender.
        /// </summary>
        public SocketConnection(Socket socket, ILogger<SocketConnection> logger)
        {
            _socket = socket;
            _logger = logger;

            LocalEndPoint = socket.LocalEndPoint;
            RemoteEndPoint = socket.RemoteEndPoint;

            var inputOptions = new Pipe();
            var outputOptions = new Pipe();

            var transportToApplication = new DuplexPipe(outputOptions.Reader, inputOptions.Writer);
            var applicationToTransport = new DuplexPipe(inputOptions.Reader, outputOptions.Writer);

            _pipePair = new DuplexPipePair(applicationToTransport, transportToApplication);
            Transport = _pipePair.Transport;
        }

        public bool IsConnected { get => !_connectionClosedTokenSource.IsCancellationRequested; }
        public EndPoint RemoteEndPoint { get; }
        public EndPoint LocalEndPoint { get; }
        private PipeWriter Input => Application.Output;
        private PipeReader Output => Application.Input;

        #region Start Section
        public ValueTask StartAsync()
        {
            if (_runTask != null)
            {
                throw new InvalidOperationException("Already started");
            }
            _runTask = Run();
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Reads and resets the counters atomically, so each call returns only the traffic since
        /// the previous call.
        /// </summary>
        public (long TotalSend, long TotalReceived) GetStatistic()
        {
            long recevied = Interlocked.Exchange(ref _totalReceived, 0);
            long send = Interlocked.Exchange(ref _totalSend, 0); ;
            return (send, recevied);
        }
        /// <summary>
        /// Runs receiving and sending concurrently. Whichever finishes, it waits for both, then
        /// completes both pipe sides with any error, disposes the socket and marks the connection
        /// closed.
        /// </summary>
        private async Task Run()
        {
            Exception error = null;
            try
            {
                var receiving = ProcessReceive().AsTask();
                var sending = ProcessSend();

                var trigger = await Task.WhenAny(receiving, sending).ConfigureAwait(false);

                // Once sending is done, the socket is shut down so the receive loop ends instead
                // of blocking forever.
                if (trigger == sending)
                {
                    // We are done sending, block receiving
                    Shutdown(null);
                }

                await receiving;
                await sending;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                await _pipePair.Application.Input.CompleteAsync(error).ConfigureAwait(false);
                await Input.CompleteAsync(error).ConfigureAwait(false);

                _socket?.Dispose();
                FireConnectionClosed();
            }
        }

        /// <summary>
        /// Sends every segment before advancing. Cancellation of the read stops the loop without
        /// consuming the buffer.
        /// </summary>
        private async Task ProcessSend()
        {
            // Break, if the client does a graceful shutdown.
            while (true)
            {
                var result = await Output.ReadAsync();

                if (result.IsCanceled)
                {
                    break;
                }

                var buffer = result.Buffer;

                if (!buffer.IsEmpty)
                {
                    if (buffer.IsSingleSegment)
                    {
                        var seg = buffer.First;
                        var bytes = await _socket.SendAsync(seg, SocketFlags.None);
                        Interlocked.Add(ref _totalSend, bytes);
                    }
                    else
                    {
                        foreach (var seq in buffer)
                        {
                            var bytes = await _socket.SendAsync(seq, SocketFlags.None);
                            Interlocked.Add(ref _totalSend, bytes);
                        }
                    }
                }

                // Mark the data as consumed.
                Output.AdvanceTo(buffer.End);

                // Break if the client closed the connection.
                if (result.IsCompleted)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each round reserves at least 5120 bytes and keeps receiving while more is already
        /// available and space remains. It exits on zero bytes, which means the peer has closed.
        /// </summary>
        private async ValueTask ProcessReceive()
        {
            while (true)
            {
                var buffer = Input.GetMemory(5120);

                int byteRec = 0;
                do
                {
                    var bytesReceived = await _socket.ReceiveAsync(buffer.Slice(byteRec), SocketFlags.None).ConfigureAwait(false);
                    byteRec += bytesReceived;
                }
                while (_socket.Available > 0 && byteRec < buffer.Length);

                // Zero bytes means the peer did a graceful close, so nothing is committed.
                if (byteRec == 0)
                {
                    break;
                }

                Interlocked.Add(ref _totalReceived, byteRec);

                Input.Advance(byteRec);

                // Make sure we have no cancellation token on FlushAsync since there's no reason to.
                var flushTask = Input.FlushAsync();
                // The flush result is read once: awaited when pending, else taken as it is.
                FlushResult result;
                if (!flushTask.IsCompleted)
                {
                    result = await flushTask.ConfigureAwait(false);
                }
                else
                {
                    result = flushTask.Result;
                }

                // We canceled in the middle of applying back pressure
                // or if the consumer is done
                if (result.IsCompleted || result.IsCanceled)
                {
                    break;
                }
            }
            // The peer closed: the consumer's reader sees the end of the stream.
            await Input.CompleteAsync().ConfigureAwait(false);
        }
        #endregion Start Section

        /// <summary>
        /// Shuts the socket down and wakes any pending consumer read, which then sees IsCanceled.
        /// </summary>
        public void Complete()
        {
            Shutdown(null);
            Transport.Input.CancelPendingRead();
        }

        #region DisposeAsync
        /// <summary>
        /// Completes the consumer's ends, passing the shutdown reason, and waits for the run loop
        /// before releasing the socket. The socket is disposed here only if Shutdown has not
        /// already done so.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await _pipePair.Transport.Input.CompleteAsync(_shutdownReason).ConfigureAwait(false);
                await _pipePair.Transport.Output.CompleteAsync(_shutdownReason).ConfigureAwait(false);
                if (_runTask != null)
                {
                    await _runTask;
                }
            }
            finally
            {
                if (!_socketDisposed)
                    _socket.Dispose();
            }
            _connectionClosedTokenSource.Dispose();
        } 
        #endregion DisposeAsync

        #region Private Members
        public IDuplexPipe Transport { get; set; }
        private IDuplexPipe Application => _pipePair.Application;

        public long TotalSend => _totalSend;

        public long TotalReceived => _totalReceived;
        /// <summary>
        /// The flag is not locked, so it only prevents repeat calls from the same thread sequence.
        /// The callbacks run on the thread pool, which keeps them off the caller's stack.
        /// </summary>
        private void FireConnectionClosed()
        {
            // Guard against scheduling this multiple times
            if (_connectionClosed)
            {
                return;
            }

            _connectionClosed = true;
            ThreadPool.UnsafeQueueUserWorkItem(state =>
            {
                state.CancelConnectionClosedToken();

                state._waitForConnectionClosedTcs.TrySetResult();
            },
            this,
            preferLocal: false);
        }

        /// <summary>
        /// Idempotent under the lock: only the first call shuts the socket down and disposes it,
        /// and only that call records the reason.
        /// </summary>
        private void Shutdown(Exception shutdownReason)
        {
            lock (_shutdownLock)
            {
                if (_socketDisposed)
                {
                    return;
                }

                _socketDisposed = true;
                try
                {
                    // Try to gracefully close the socket even for aborts to match libuv behavior.
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                    // Ignore any errors from Socket.Shutdown() since we're tearing down the connection anyway.
                }

                _shutdownReason = shutdownReason;
                _socket.Dispose();
            }
        } 

        private void CancelConnectionClosedToken()
        {
            try
            {
                _connectionClosedTokenSource.Cancel();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles determining which SocketError values are normal for an aborted connection and not an error.
        /// </summary>
        private static bool IsConnectionResetError(SocketError errorCode)
        {
            // A connection reset can be reported as SocketError.ConnectionAborted on Windows.
            // ProtocolType can be removed once https://github.com/dotnet/corefx/issues/31927 is fixed.
            return errorCode == SocketError.ConnectionReset ||
                   errorCode == SocketError.Shutdown ||
                   (errorCode == SocketError.ConnectionAborted && OperatingSystem.IsWindows());
        }

        /// <summary>
        /// Handles determining which SocketError values are normal for an aborted connection and not an error.
        /// </summary>
        private static bool IsConnectionAbortError(SocketError errorCode)
        {
            // Calling Dispose after ReceiveAsync can cause an "InvalidArgument" error on *nix.
            return errorCode == SocketError.OperationAborted ||
                   errorCode == SocketError.Interrupted ||
                   (errorCode == SocketError.InvalidArgument && !OperatingSystem.IsWindows());
        }
        #endregion Private Members

        /// <summary>
        /// Blocks synchronously on the async dispose.
        /// </summary>
        public void Dispose() => DisposeAsync().GetAwaiter().GetResult();        
    }
}
