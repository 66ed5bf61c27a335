/*
 * Writer for the SQLite output, marked obsolete. HandleEvent returns a completed task without
 * writing the batch.
 */
namespace Oblatia.CENC.Logger;

[Obsolete]
public class LogWriterSQLite : ICELoggerWriter
{
    private ICeLoggerConfiguration _config;
    private string _connectionString;

    public LogWriterSQLite(ICeLoggerConfiguration configuration)
    {
        _config = configuration;
    }

    [Obsolete]
    public Task HandleEvent(IEnumerable<CeLogEvent> events,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
