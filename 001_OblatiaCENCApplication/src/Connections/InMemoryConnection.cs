/*
 * Presents a fixed byte array as a read-only IConnection. Reads come from the array through a pipe
 * reader, and touching the output throws. The connection always reports itself connected, reports
 * zero traffic, and its lifecycle methods do nothing.
 */
using System;
using System.IO;
using System.IO.Pipelines;
using System.Net;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Connections
{
    public sealed class InMemoryConnection : IConnection
    {
        private class InMemoryTransport : IDuplexPipe
        {
            private MemoryStream _stream;

            public InMemoryTransport(byte[] message)
            {
                // The stream is created non-writable, so the wrapped array is only read.
                _stream = new MemoryStream(message, false);
                Input = PipeReader.Create(_stream);

            }

            public PipeReader Input { get; }

            /// <summary>
            /// Any attempt to get a writer throws, so code that sends responses cannot run on this
            /// connection.
            /// </summary>
            public PipeWriter Output => throw new NotImplementedException();
        }

        private InMemoryTransport _transport;

        public Guid Id => Guid.Empty;
        public bool IsConnected => true;

        /// <summary>
        /// Both endpoints are the wildcard address with port 0, built anew on each access.
        /// </summary>
        public EndPoint RemoteEndPoint => new IPEndPoint(IPAddress.Any, 0);

        public EndPoint LocalEndPoint => new IPEndPoint(IPAddress.Any, 0);

        public IDuplexPipe Transport { get; set; }
        public long TotalSend => 0;

        public long TotalReceived => 0;

        public InMemoryConnection(byte[] msgs)
        {
            _transport = new InMemoryTransport(msgs);
            Transport = _transport;
        }

        public void Complete()
        {

        }
        public void Dispose() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public ValueTask StartAsync() => ValueTask.CompletedTask;
        public (long TotalSend, long TotalReceived) GetStatistic() => (0, 0);
    }
}
