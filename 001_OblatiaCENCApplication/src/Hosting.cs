/*
 * Registers the daemon's services on the dependency-injection container in one extension method.
 * This covers settings read from configuration, the database background queue and pooler, two TCP
 * server pipelines (one for device sessions, one for AMR sessions), scoped message handlers and
 * register services, and the monitor workers. Several classes are added once as singletons and
 * then exposed as a hosted service or an interface through a factory lambda, so every role
 * resolves the same object.
 */
using CENC.Data;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.MessageHandlers;
using Oblatia.CENC.Application.MessageHandlers.Amr;
using Oblatia.CENC.Application.MessageHandlers.CE_Devices;
using Oblatia.CENC.Application.Servers;
using Oblatia.CENC.Application.Services;
using Oblatia.CENC.Application.Services.Registers;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Registers;
using Oblatia.CENC.Infrastructure.Time;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application
{
    public static class Hosting
    {
        public static IServiceCollection AddCENC(this IServiceCollection services,IConfiguration configuration)
        {
            services.AddSingleton<CENCCache>();
            services.AddSingleton<DatabaseBackgroundQueue>();
            services.AddHostedService<DatabaseBackgroundQueueService>();
            services.AddHostedService<DatabasePooler>();
            // The settings object is built right away from configuration, not lazily by the
            // container. The same instance is registered on its own and is also used to build the
            // AMR and device server settings registered next.
            var settings = new CENCDaemonSettings(configuration);
            services.UseDefaultApplicationClock();
            services.UseCeLogger();
            services.AddSingleton(settings);
            services.AddSingleton(settings.BuildAmrServerSettings());
            services.AddSingleton(settings.BuildDeviceServerSettings());
            services.AddSingleton<TcpServerFactory<AmrSessionContext>>();
            services.AddSingleton<TcpServerFactory<DeviceSessionContext>>();
            services.AddHostedService<StateUpdater>();

            // Scoped handlers get a new instance per DI scope, so a singleton cannot take them in
            // its constructor and must resolve them from a scope.
            services.AddScoped<LSTHandler>();
            services.AddScoped<InfHandler>();
            services.AddScoped<AckHandler>();
            services.AddScoped<NakHandler>();
            services.AddScoped<DacHandler>();
            services.AddScoped<RspHandler>();
            services.AddScoped<PlanHandler>();
            services.AddScoped<WrdHandler>();
            services.AddScoped<EnqHandler>();
            services.AddScoped<DeiveAppLevelMessageRouter>();
            services.AddSingleton<DeviceRegistrationService>();
            // The factory lambda hands the host the singleton registered above. A plain
            // AddHostedService<DeviceRegistrationService>() would construct a second, separate
            // instance, and its state would not be shared with IDeviceRegistrationService users.
            services.AddHostedService<DeviceRegistrationService>(sp => sp.GetRequiredService<DeviceRegistrationService>());
            services.AddSingleton<IDeviceRegistrationService>(sp => sp.GetRequiredService<DeviceRegistrationService>());

            services.AddSingleton<DeviceTrafficStatisticService>();
            services.AddHostedService<DeviceTrafficStatisticService>(sp => sp.GetRequiredService<DeviceTrafficStatisticService>());


            // Register services are keyed by record type, so a consumer asks for
            // IRegisterService<DeviceRegisterRecord> and the others, not the concrete class.
            services.AddScoped<IRegisterService<DeviceRegisterRecord>,DevicesRegister>();
            services.AddScoped<IRegisterService<UserRegisterRecord>,UsersRegisterService>();
            services.AddScoped<IRegisterService<DeviceTypeRegisterRecord>, DeviceTypesRegisterService>();
            services.AddScoped<IRegisterService<JournalDepthRegisterRecord>, JournalsDepthService>();
            services.AddSingleton<IATIDProvider<User>, ATIDProvider<User>>();
            services.AddSingleton<IATIDProvider<DeviceType>, ATIDProvider<DeviceType>>();
            services.AddScoped<IUserAuthProviderService, UserAuthProvider>();
            services.AddScoped<IJournalsService, JournalsProviderBase>();
            services.AddScoped<IAppLevelHandler<AmrSessionContext, Messages.AmrMessage>, AmrAppLevelMessageHandler>();
            // The single sessions table is shared by the device pipeline and StateUpdater, which
            // reads its sessions every minute.
            services.AddSingleton<SessionsTable<DeviceSessionContext>>();
            

            services.AddSingleton<CENCDirectAccess>();
            services.AddHostedService<CENCDirectAccess>(sp => sp.GetRequiredService<CENCDirectAccess>());

            services.AddSingleton<IRequestContextFactory<DeviceSessionContext, Messages.DeviceMessage>, DeviceRequestDelegateFactory>();
            services.AddSingleton<IApplication<DeviceSessionContext>, CENCDeviceApplication>();
            // ISocketConnectionFactory and IClock are registered once in the device block, and the
            // AMR server resolves the same singletons.
            services.AddSingleton<IClock, DefaultClock>();
            services.AddSingleton<ISessionContextFactory<DeviceSessionContext>, DeviceSessionContextFactory>();
            services.AddSingleton<ISocketConnectionFactory, SocketConnectionFactory>();
            // The device TCP server is started by the host. It relies on the device request,
            // application and session-context factories registered just above.
            services.AddHostedService<TcpServer<DeviceSessionContext>>();

            services.AddSingleton<IRequestContextFactory<AmrSessionContext, Messages.AmrMessage>, AmrRequestDelegateFactory>();
            services.AddSingleton<IApplication<AmrSessionContext>, CENCAmrApplication>();
            services.AddSingleton<ISessionContextFactory<AmrSessionContext>, AmrSessionContextFactory>();
            // The AMR server mirrors the device pipeline with its own request, application and
            // session-context factories.
            services.AddHostedService<TcpServer<AmrSessionContext>>();

            
            // The monitor event queue is a singleton, so every service that takes it gets the same
            // queue instance.
            services.AddSingleton<Monitor.MonitorEventsQueue>();
            services.AddHostedService<Monitor.MonitorWorker>();
            services.AddHostedService<Monitor.MonitorCleanerService>();
            
            


            // The same collection is returned so calls can be chained.
            return services;
        }
    }
}
