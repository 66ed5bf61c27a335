/*
 * Decodes the payload as ASCII, writes it to the session journal at Info level and replies with
 * ACK from a completed task.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

/// <summary>
/// A device's report: written to the Device journal and answered with ACK.
/// </summary>
public class WrdHandler : IDeviceMessageHandler
{
    ///<inheritdoc />
    public Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message,
        IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
    {
        // Encoding.ASCII turns bytes above 0x7F into '?', so non-ASCII text is logged lossily.
        session.Log(JournalLevelCode.Info, $"WRD: {System.Text.Encoding.ASCII.GetString(message.AppLevelPayload.Span)}");
        return Task.FromResult<ICENCActionResult>(new DefaultResponseMessageResult<DeviceMessage>(message.CreateACK(session)));
    }

    ///<inheritdoc />
    public void Dispose()
    {
    }
}
