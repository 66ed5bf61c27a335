/*
 * Parses the payload from its first byte into key/value pairs, writes each pair into the session's
 * DeviceTags and acknowledges synchronously through a completed task.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Core;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;
using Exception = System.Exception;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

/// <summary>
/// RSP and the device reports (E204, E206, SSM, EGROST): their tag=value pairs join the session's
/// tags, and the device gets an ACK.
/// </summary>
public class RspHandler : IDeviceMessageHandler
{
    ///<inheritdoc />
    public Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message,
        IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
    {
        var offset = 0;
        // The offset starts at 0 and is passed by ref so the parser can advance it through the
        // payload.
        foreach (var tag in InfParser.ParseInfKeyValueInfString(message.AppLevelPayload, ref offset))
            session.DeviceTags[tag.Key] = tag.Value;
        // The ACK is built only after all the tags are merged.
        return Task.FromResult<ICENCActionResult>(new DefaultResponseMessageResult<DeviceMessage>(message.CreateACK(session)));
    }
}
