/*
 * Builds the daemon's host. The SQLite journal database is created first and NLog is loaded with
 * the journal's connection string as a variable; NLog then replaces all other logging providers at
 * Trace level. The PostgreSQL application context is registered before the CENC services, and
 * after Build its schema is ensured inside a scope before the host is returned to Main to run.
 */
using CENC.Data;
using Microsoft.EntityFrameworkCore;
using NLog.Extensions.Logging;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application;

/// <summary>
/// The CENC daemon: settings from appsettings.json (and the command line), the database schema
/// created when missing, journals through NLog to the console and the SQLite journal.
/// </summary>
public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static IHost Build(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var configuration = builder.Configuration;

        // The journal is set up before logging is wired, so the NLog configuration loaded next can
        // use a database that already exists.
        LogDbContext.ConnectionString = configuration["DaemonLoggin:SqliteConnectionString"]!;
        using (var journal = new LogDbContext())
            journal.Database.EnsureCreated();
        NLog.LogManager.LoadConfiguration(Path.Combine(AppContext.BaseDirectory, "nlog.config"));
        NLog.LogManager.Configuration.Variables["journal"] = LogDbContext.ConnectionString;
        // Reapplies the configuration so loggers made before the variable was set also use it.
        NLog.LogManager.ReconfigExistingLoggers();
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Trace);
        builder.Logging.AddNLog();

        // The context is scoped and its options are a singleton, so singleton services such as
        // DatabasePooler and the queue service can take the options and build their own contexts.
        builder.Services.AddDbContext<ApplicationDbContext>(
            options => options.UseNpgsql(configuration.GetConnectionString("ApplicationDb")),
            ServiceLifetime.Scoped, ServiceLifetime.Singleton);
        builder.Services.AddCENC(configuration);

        var host = builder.Build();
        // A scope is needed because the context is registered as scoped; the schema exists before
        // Run starts any hosted service.
        using (var scope = host.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
        return host;
    }
}
