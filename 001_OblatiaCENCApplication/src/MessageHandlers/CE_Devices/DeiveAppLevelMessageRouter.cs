/*
 * Picks the handler for a device message by its type and passes the message on to it. Several wire
 * types share one handler, and a type with no entry throws CENCException with IllegalCommandCode
 * before any handler runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

/// <summary>
/// Hands a device message to the handler of its type, resolved from the request's scope.
/// </summary>
public class DeiveAppLevelMessageRouter : IDeviceMessageHandler
{
    private readonly IServiceProvider _services;

    public DeiveAppLevelMessageRouter(IServiceProvider services) => _services = services;

    public Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message,
        IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
    {
        // Grouped types reach one handler unchanged: INF, INF2, NAK3 and INF4 all go to
        // InfHandler, so that handler has to tell them apart by message.Type itself.
        IDeviceMessageHandler handler = message.Type switch
        {
            DeviceMessageType.INF or DeviceMessageType.INF2 or DeviceMessageType.NAK3 or DeviceMessageType.INF4
                => _services.GetRequiredService<InfHandler>(),
            DeviceMessageType.ENQ or DeviceMessageType.ENQ2 => _services.GetRequiredService<EnqHandler>(),
            DeviceMessageType.ACK or DeviceMessageType.ACK4 => _services.GetRequiredService<AckHandler>(),
            DeviceMessageType.NAK => _services.GetRequiredService<NakHandler>(),
            DeviceMessageType.TypeDAC_DAK => _services.GetRequiredService<DacHandler>(),
            DeviceMessageType.PLAN => _services.GetRequiredService<PlanHandler>(),
            DeviceMessageType.LST => _services.GetRequiredService<LSTHandler>(),
            DeviceMessageType.RSP or DeviceMessageType.E204 or DeviceMessageType.E206 or DeviceMessageType.SSM
                or DeviceMessageType.EGROST => _services.GetRequiredService<RspHandler>(),
            DeviceMessageType.WRD => _services.GetRequiredService<WrdHandler>(),
            _ => throw new CENCException(DeviceErrorCode.IllegalCommandCode),
        };
        // The chosen handler's result is returned unchanged as the result of the routing.
        return handler.HandleMessage(session, message);
    }
}
