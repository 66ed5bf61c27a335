/*
 * Builds a per-request context for a device session. Each call to Create opens a fresh
 * asynchronous dependency-injection scope. It hands that scope to a new DeviceRequestContext,
 * together with the session, the incoming message, the shared clock and the shared logger.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Logger;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatia.CENC.Application.Application;

public class DeviceRequestDelegateFactory : IRequestContextFactory<DeviceSessionContext, DeviceMessage>
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IClock _applicationTimeProvider;
    private readonly ICeLogger _ceLogger;

    public DeviceRequestDelegateFactory(IServiceScopeFactory serviceScopeFactory,
        IClock applicationTimeProvider,
        ICeLogger ceLogger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _applicationTimeProvider = applicationTimeProvider;
        _ceLogger = ceLogger;
    }
    public IRequestContext<DeviceSessionContext, DeviceMessage> Create(DeviceSessionContext context, DeviceMessage request)
    {
        // The scope is created but not disposed here; it is passed into the returned context,
        // which is asynchronously disposable.
        var ses = _serviceScopeFactory.CreateAsyncScope();
        return new DeviceRequestContext(context, request, ses, _applicationTimeProvider, _ceLogger);
    }
}
