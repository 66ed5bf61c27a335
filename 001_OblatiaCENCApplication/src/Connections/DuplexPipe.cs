/*
 * Pairs one reader and one writer into an IDuplexPipe, which lets two separate pipes be
 * cross-wired into opposite ends.
 */
using System.IO.Pipelines;

namespace Oblatia.CENC.Application.Connections
{
    public class DuplexPipe : IDuplexPipe
    {
        public DuplexPipe(PipeReader input, PipeWriter output)
        {
            Input = input;
            Output = output;
        }

        public PipeReader Input { get; }
        public PipeWriter Output { get; }
    }
}
