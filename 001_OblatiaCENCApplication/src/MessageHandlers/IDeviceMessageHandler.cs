/*
 * Narrows the generic handler contract to device sessions and device messages.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application.MessageHandlers;

public interface IDeviceMessageHandler : IAppLevelHandler<DeviceSessionContext, DeviceMessage>
{
}
