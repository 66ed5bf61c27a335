/*
 * Holds one journal entry (journal, level, timestamp, text), set once in the constructor and
 * read-only afterwards. LogWriterFile writes its ToString form.
 */
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Logger;

public class CeLogEvent
{
    public readonly JournalCode Journal;
    public readonly JournalLevelCode Level;
    public readonly DateTime Logged;
    public readonly string Message;

    public CeLogEvent(JournalCode journal,
        JournalLevelCode level,
        DateTime logged,
        string message)
    {
        Journal = journal;
        Level = level;
        Logged = logged;
        Message = message;
    }

    public override string ToString()
    {
        // Renders day:month:two-digit-year with milliseconds, then journal, level and message,
        // separated by pipes.
        return $"[{Logged:dd:MM:yy HH:mm:ss.fff}]|{Journal}|{Level}|{Message}";
    }
}
