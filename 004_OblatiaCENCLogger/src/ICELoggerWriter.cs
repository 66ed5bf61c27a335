/*
 * Internal contract for a sink that asynchronously handles batches of log events.
 */
namespace Oblatia.CENC.Logger;

internal interface ICELoggerWriter
{
    Task HandleEvent(IEnumerable<CeLogEvent> events, CancellationToken cancellationToken = default);
}
