/*
 * Appends each event as one line to a file per journal in the configured directory, named from a
 * fixed prefix table (for example ERRORS.log). Before each append, a file already larger than the
 * size limit is rotated. Numbered copies shift up by one, the copy at the highest allowed number
 * is deleted, and the current file becomes .1. The check runs per event, so one batch can cause
 * several rotations.
 */
using System.Collections.Concurrent;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Logger;

internal class LogWriterFile : ICELoggerWriter
{
    private readonly string _logDirectory;
    private readonly ulong _fileSizeLimit;
    private readonly uint _backups;
    /// <summary>
    /// Only these five journals have a file. An event with any other JournalCode throws
    /// KeyNotFoundException, and the rest of the batch is not written.
    /// </summary>
    private readonly Dictionary<JournalCode, string> _prefixes;
    private ICeLoggerConfiguration _config;


    public LogWriterFile(ICeLoggerConfiguration configuration)
    {
        _config = configuration;
        _logDirectory = configuration.LogFileDirectoryPath;
        _fileSizeLimit = configuration.LogFileSizeLimitBytes;
        _backups = configuration.LogFileMaxCopies;
        _prefixes = new Dictionary<JournalCode, string>()
        {
            { JournalCode.CONFIG, "CONF" },
                { JournalCode.START, "START" },
            { JournalCode.ERRORS, "ERRORS" },
            { JournalCode.AMR, "AMR" },
            { JournalCode.DEVICES, "DEV" },
        };
    }

    public async Task HandleEvent(IEnumerable<CeLogEvent> events,
        CancellationToken cancellationToken = default)
    {
        // Checked on every batch, so the directory is recreated if it is removed.
        if (Directory.Exists(_logDirectory) == false) Directory.CreateDirectory(_logDirectory);

        foreach (var @event in events)
        {
            var filePath = _logDirectory + "/" + _prefixes[@event.Journal] + ".log";
            if (File.Exists(filePath))
            {
                var fI = new FileInfo(filePath);
                // Rotation triggers only when the size strictly exceeds the limit, checked before
                // appending, so a file can pass the limit by one line.
                if (fI.Length > (long)_fileSizeLimit)
                {
                    // Walks down from the highest number so each copy moves into a freed slot.
                    // With 3 copies, .3 is deleted, .2 becomes .3 and .1 becomes .2.
                    for (var i = (int)_backups; i > 0; i--)
                        if (File.Exists($"{filePath}.{i}"))
                        {
                            if (i == (long)_backups)
                            {
                                File.Delete($"{filePath}.{i}");
                                continue;
                            }
                            File.Copy($"{filePath}.{i}", $"{filePath}.{i + 1}");
                            File.Delete($"{filePath}.{i}");
                        }

                    // Overwrites .1, which is left in place when no copies are configured.
                    File.Copy(filePath, filePath + ".1", true);
                    File.Delete(filePath);
                    fI.Delete();
                }
            }

            // The file is opened and closed again for each event.
            await File.AppendAllTextAsync(filePath, $"{@event}{Environment.NewLine}", default);
        }
    }
}
