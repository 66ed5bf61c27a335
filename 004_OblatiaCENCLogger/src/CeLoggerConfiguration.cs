/*
 * Reads the logger settings from configuration once, in the constructor. These are a minimum
 * JournalLevelCode per journal, switches for console, SQLite and file output, and the file
 * rotation limits. Level strings go through Enum.Parse, so they must match a JournalLevelCode
 * member name, case included. A missing key gives null and throws ArgumentNullException; an
 * unknown name throws ArgumentException. The setters are public, and CeLoggerDefaultImpl reads the
 * levels on every Log call.
 */
using Oblatia.CENC.Domain.Dictionaries;
using Microsoft.Extensions.Configuration;

namespace Oblatia.CENC.Logger;

public class CeLoggerConfiguration : ICeLoggerConfiguration
{
    /// <summary>
    /// Every key is read as this prefix, a colon and the setting name, e.g.
    /// DaemonLoggin:StartMinLevel.
    /// </summary>
    private const string _rootSection = "DaemonLoggin";


    public CeLoggerConfiguration(IConfiguration configuration)
    {
        Start  =Enum.Parse<JournalLevelCode>(configuration.GetValue<string>($"{_rootSection}:StartMinLevel")!);
        Config = Enum.Parse<JournalLevelCode>(configuration.GetValue<string>($"{_rootSection}:ConfigMinLevel")!);
        AMR = Enum.Parse<JournalLevelCode>(configuration.GetValue<string>($"{_rootSection}:AMRMinLevel")!);
        Device = Enum.Parse<JournalLevelCode>(configuration.GetValue<string>($"{_rootSection}:DeviceMinLevel")!);
        Errors = Enum.Parse<JournalLevelCode>(configuration.GetValue<string>($"{_rootSection}:ErrorsMinLevel")!);
        // GetValue<bool> yields false for an absent key, so each output stays off unless enabled.
        UseConsole = configuration.GetValue<bool>($"{_rootSection}:UseConsole");
        UseSqlite = configuration.GetValue<bool>($"{_rootSection}:UseSqlite");
        UseFile = configuration.GetValue<bool>($"{_rootSection}:UseFile");

        // Required even when UseSqlite is false; without it, construction throws
        // ArgumentNullException.
        SqliteConnectionString = configuration.GetValue<string>($"{_rootSection}:SqliteConnectionString") ?? throw new ArgumentNullException();
        // File settings are read only when UseFile is true. Otherwise the path stays null and both
        // limits stay 0.
        if (UseFile)
        {
            LogFileDirectoryPath = configuration.GetValue<string>($"{_rootSection}:LogFileDirectoryPath") ?? throw new ArgumentNullException();
            // Absent size or copy keys read as 0.
            LogFileSizeLimitBytes = configuration.GetValue<ulong>($"{_rootSection}:LogFileSizeLimitBytes");
            LogFileMaxCopies = configuration.GetValue<uint>($"{_rootSection}:LogFileMaxCopies");
        }
    }
    /// <summary>
    /// Минимальный травень логгриования Для журнала запуска системы
    /// </summary>
    public JournalLevelCode Start { get; set; }

    /// <summary>
    /// Минимальный травень логгриования Для журнала конфигурации системы
    /// </summary>
    public JournalLevelCode Config { get; set; }

    /// <summary>
    /// Минимальный травень логгриования Для журнала опроса приборов учета
    /// </summary>
    public JournalLevelCode AMR { get; set; }

    /// <summary>
    /// Минимальный травень логгриования Для журнала COM порта
    /// </summary>
    public JournalLevelCode Device { get; set; }

    /// <summary>
    /// Минимальный травень логгриования Для журнала ошибок
    /// </summary>
    public JournalLevelCode Errors { get; set; }

    public bool UseConsole { get; set; }

    public bool UseSqlite { get; set; }

    public string? SqliteConnectionString { get; set; }

    public bool UseFile { get; set; }

    public string? LogFileDirectoryPath { get; set; }
    public ulong LogFileSizeLimitBytes { get; set; }
    public uint LogFileMaxCopies { get; set; }
}
