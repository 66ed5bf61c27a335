/*
 * Handles a NAK listing devices with errors. The payload is a two-byte count followed by four-byte
 * device numbers, all read in machine byte order. The numbers are logged as one comma-separated
 * Device journal entry. LastAckDt is stamped first and the device gets no reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

public class NakHandler : IDeviceMessageHandler
{
    private readonly IClock _clock;
    private readonly ICeLogger _logger;

    ///<inheritdoc />
    public NakHandler(IClock timeProvider, ICeLogger logger)
    {
        _clock = timeProvider;
        _logger = logger;
    }

    ///<inheritdoc />
    public void Dispose()
    {
    }

    ///<inheritdoc />
    public Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message, IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
    {
        session.LastAckDt = _clock.Now;
        int offset = 0;
        // The count is read but not used to bound the loop; the loop runs to the end of the
        // payload.
        var devicesCount = BitConverter.ToUInt16(message.AppLevelPayload.Span.Slice(offset));
        offset += 2;
        List<uint> devicesWithErrors = new List<uint>();
        // Steps four bytes from offset 2; a 10-byte payload yields numbers at offsets 2 and 6. A
        // trailing fragment shorter than four bytes makes ToUInt32 throw.
        for (int i = offset; i < message.AppLevelPayload.Length; i = i + 4)
        {
            devicesWithErrors.Add(BitConverter.ToUInt32(message.AppLevelPayload.Span.Slice(i)));
        }
        _logger.Device(JournalLevelCode.Info, $"Receive NAK from devices with errors: [{string.Join(",", devicesWithErrors)}]");
        return Task.FromResult<ICENCActionResult>(DefaultNoResponseResult.Instance);
    }
}
