using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Oblatia.CENC.Logger;

/// <summary>
///   Методы добавления в HOST'
/// </summary>
public static class Hosting
{
    /// <summary>
    ///     Базовый сервис логгера для приложения демонов
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection UseCeLogger(this IServiceCollection services)
    {
        // Provides the ILoggerFactory that CELogAdapter takes in its constructor.
        services.AddLogging();
        services.AddSingleton<ICeLogger, CELogAdapter>();
        // TryAdd keeps any configuration the caller registered earlier.
        services.TryAddSingleton<ICeLoggerConfiguration, CeLoggerConfiguration>();
        
        return services;
    }
}
