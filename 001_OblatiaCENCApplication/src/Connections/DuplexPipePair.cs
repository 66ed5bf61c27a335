/*
 * Holds the two ends of a cross-wired pipe: the transport end and the application end, where each
 * side reads what the other writes.
 */
using System;
using System.IO.Pipelines;

namespace Oblatia.CENC.Application.Connections
{
    public readonly struct DuplexPipePair
    {
        public IDuplexPipe Transport { get; }
        public IDuplexPipe Application { get; }

        public DuplexPipePair(IDuplexPipe transport, IDuplexPipe application)
        {
            // Both ends are required; a null end throws at construction.
            Transport = transport ?? throw new ArgumentNullException(nameof(transport));
            Application = application ?? throw new ArgumentNullException(nameof(application));
        }
    }
}
