/*
 * Forwards PLAN only for sessions whose protocol version supports it. The message is re-serialized
 * whole through the session's DacSocket, and nothing is sent back to the device.
 */
using System.Threading.Tasks;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

/// <summary>
/// Receive PLAN message and forward it to AMR without a response
/// </summary>
public class PlanHandler : IDeviceMessageHandler
{
    private readonly ICeLogger _logger;

    ///<inheritdoc />
    public PlanHandler(ICeLogger logger)
    {
        _logger = logger;
    }

    ///<inheritdoc />
    public void Dispose()
    {
    }

    ///<inheritdoc />
    public async Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message,
        IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
    {
        // Unsupported versions throw IllegalCommandCode before anything is forwarded.
        if (!session.ProtocolVersion.IsSupportPlan())
        {
            throw new CENCException(DeviceErrorCode.IllegalCommandCode);
        }

        // ToByte sends the whole message, not just its payload; ConfigureAwait(false) lets the
        // rest continue off the captured context.
        await session.DacSocket.SendToAmr(message.ToByte()).ConfigureAwait(false);

        return DefaultNoResponseResult.Instance;
    }
}
