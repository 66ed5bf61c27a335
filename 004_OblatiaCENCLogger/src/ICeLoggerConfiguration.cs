/*
 * Settable logger options: a JournalLevelCode for each category, plus switches and parameters for
 * console, SQLite and file output.
 */
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Logger;

public interface ICeLoggerConfiguration
{
    JournalLevelCode Start { get; set; }
    JournalLevelCode Config { get; set; }
    JournalLevelCode AMR { get; set; }
    JournalLevelCode Device { get; set; }
    JournalLevelCode Errors { get; set; }

    bool UseConsole { get; set; }
    bool UseSqlite { get; set; }
    string SqliteConnectionString { get; set; }
    bool UseFile { get; set; }
    string LogFileDirectoryPath { get; set; }
    /// <summary>
    /// Unsigned types keep the file size limit and copy count from going negative.
    /// </summary>
    ulong LogFileSizeLimitBytes { get; set; }
    uint LogFileMaxCopies { get; set; }
}
