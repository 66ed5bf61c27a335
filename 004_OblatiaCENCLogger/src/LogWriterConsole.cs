/*
 * Writes each batch to standard output as one ANSI-colored line per event. The whole batch is
 * built in a StringBuilder so it goes out in one WriteAsync call.
 */
using System.Text;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Logger;

internal class LogWriterConsole : ICELoggerWriter
{
    private TextWriter _defaultLogger;
    private TextWriter _errorLogger;

    /// <summary>
    /// {0} is the timestamp, {1} the journal, {2} the level, {3} the quoted message and {4} the SGR
    /// color code; the trailing escape resets the color.
    /// </summary>
    private const string _logFormat = "\u001B[{4}m>>[{0}][{1}][{2}] : \"{3}\"\u001B[0m";

    public LogWriterConsole()
    {
        _defaultLogger = Console.Out;
        _errorLogger = Console.Error;
    }

    public async Task HandleEvent(IEnumerable<CeLogEvent> events,
        CancellationToken cancellationToken = default)
    {
        var sb = new StringBuilder();
        foreach (var @event in events)
        {
            // Trace levels show white, DEBUG gray, INFO bright blue, WARN bright yellow, ERROR
            // bright red and FATAL red. Any other level throws NotImplementedException, and
            // nothing from the batch is written.
            int color  = @event.Level switch
            {
                JournalLevelCode.TRACE =>  37,
                JournalLevelCode.TRACE2 =>37,
                JournalLevelCode.TRACE3 =>  37,
                JournalLevelCode.TRACE4 =>37,
                JournalLevelCode.TRACE5 =>37,
                JournalLevelCode.DEBUG =>  90,
                JournalLevelCode.INFO =>  94,
                JournalLevelCode.WARN =>  93,
                JournalLevelCode.ERROR =>  91,
                JournalLevelCode.FATAL =>  31,
                _ => throw new NotImplementedException()
            };
            // This timestamp has ten-thousandths of a second and the UTC offset, unlike
            // CeLogEvent.ToString.
            string msg = string.Format(_logFormat,
                    @event.Logged.ToString("dd:MM:yy HH:mm:ss.ffff zzz"), @event.Journal.ToString(),
                    @event.Level.ToString(),
                    @event.Message,color);
            sb.AppendLine(msg);
        }

        
        await _defaultLogger.WriteAsync(sb, default);
    }
}
