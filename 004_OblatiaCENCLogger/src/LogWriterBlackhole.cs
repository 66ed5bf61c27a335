/*
 * Single shared writer that accepts a batch and returns a completed task without writing; it
 * stands in for any disabled output.
 */
namespace Oblatia.CENC.Logger;

internal class LogWriterBlackhole : ICELoggerWriter
{
    
    private LogWriterBlackhole()
    {
    }

    public static LogWriterBlackhole Instance => _instance;

    private static  LogWriterBlackhole _instance = new LogWriterBlackhole();
    public Task HandleEvent(IEnumerable<CeLogEvent> events, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
