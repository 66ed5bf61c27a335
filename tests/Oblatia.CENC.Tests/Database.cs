/*
 * Gives a fixture a PostgreSQL database of its own name on a local server. Create drops any
 * database with that name, builds the schema from the model and returns the options for later
 * contexts.
 */
using CENC.Data;
using Microsoft.EntityFrameworkCore;
using Oblatia.CENC.Infrastructure.Time;

namespace Oblatia.CENC.Tests;

/// <summary>
/// A fresh PostgreSQL database per test class, on the server scripts/postgres.sh starts.
/// </summary>
public static class Database
{
    public static string ConnectionString(string name) =>
        $"Host=127.0.0.1;Port=5432;Database={name};Username=cenc;Password=cenc";

    public static DbContextOptions<ApplicationDbContext> Create(string name)
    {
        var options = new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(ConnectionString(name)).Options;
        using var db = new ApplicationDbContext(options, new DefaultClock());
        // Deleting first discards rows left from an earlier run, because EnsureCreated does
        // nothing when the database already exists.
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
        return options;
    }
}
