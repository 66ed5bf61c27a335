/*
 * Entity Framework Core context exposing LogInDb rows through the Logs set on SQLite, using a
 * static connection string that must be assigned before any context is configured.
 */
using Microsoft.EntityFrameworkCore;

namespace Oblatia.CENC.Logger;

public class LogDbContext : DbContext
{
    /// <summary>
    /// Строка подключения
    /// </summary>
    public static string ConnectionString;

    /// <summary>
    /// Жураналы событий
    /// </summary>
    public DbSet<LogInDb> Logs { get; set; } = null!;

    public LogDbContext()
    {
    }

#pragma warning disable CS0618 // Тип или член устарел
    [Obsolete]
    private const string trigger = """

        CREATE TRIGGER IF NOT EXISTS limLogs
        AFTER INSERT ON Logs
        BEGIN
        DELETE FROM Logs where Id < NEW.Id-5000;
        END;
        """;
#pragma warning restore CS0618 // Тип или член устарел


    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The static field is read each time a context configures itself, so all instances share
        // one connection string.
        optionsBuilder.UseSqlite(ConnectionString);
    }
}
