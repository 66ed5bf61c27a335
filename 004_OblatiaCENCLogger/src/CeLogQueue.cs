/*
 * Holds an unbounded channel of log events shared between CeLoggerDefaultImpl, which calls
 * AddEvent, and LogQueueHandler, which polls Count, dequeues and flushes.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Oblatia.CENC.Logger;

internal class CeLogQueue
{
    private Channel<CeLogEvent> _queue = Channel.CreateUnbounded<CeLogEvent>();

    public Task AddEvent(CeLogEvent log)
    {
        return Task.CompletedTask;
    }

    public Task<CeLogEvent> TryDequeue()
    {
        return Task.FromResult<CeLogEvent>(null);
    }

    /// <summary>
    /// Count is the channel reader's count.
    /// </summary>
    public int Count => _queue.Reader.Count;

    public async IAsyncEnumerable<CeLogEvent> Flush()
    {
        yield break;
    }
}
