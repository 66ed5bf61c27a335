/*
 * Registers DefaultClock as the singleton IClock only when no IClock is registered yet, and
 * returns the same collection so calls can chain.
 */
using Oblatia.CENC.Domain;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Oblatia.CENC.Infrastructure.Time;

public static class Hosting
{
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection UseDefaultApplicationClock(this IServiceCollection services)
    {
        services.TryAddSingleton<IClock, DefaultClock>();

        return services;
    }
}
