/*
 * Handles a device's last-gap report. The payload is a length byte followed by a big-endian
 * unsigned serial number. The handler matches that number against the end of stored serial numbers
 * through the injected context. When a device is found, it queues a background job that writes the
 * current clock time into the device's LastGap tag, creating the tag link if it is missing. A
 * configuration flag decides whether the device gets an ACK4 or no response at all.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CENC.Data;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

public class LSTHandler: IDeviceMessageHandler
{
    private readonly DatabaseBackgroundQueue _dbQueue;
    private readonly IConfiguration _configuration;
    private readonly ApplicationDbContext _db;
    private readonly IClock _clock;

    public LSTHandler(IClock clock, ApplicationDbContext db, DatabaseBackgroundQueue dbQueue, IConfiguration configuration)
    {
        _clock = clock;
        _dbQueue = dbQueue;
        _configuration = configuration;
        _db = db;
    }

    ///<inheritdoc />
    public async Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message, IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
    {
        // The first byte must equal the number of bytes after it; e.g. [3, 0x01, 0x02, 0x03]
        // passes because 3 + 1 = 4. A mismatch throws UnknownErrorCode, and an empty payload fails
        // on the index itself.
        if(message.AppLevelPayload.Span[0]+1 != message.AppLevelPayload.Length)
            throw new CENCException(DeviceErrorCode.UnknownErrorCode);
        ReadOnlySpan<byte> ss = message.AppLevelPayload.Span;
        // Reads the bytes after the length byte as one unsigned big-endian integer; 0x01 0x02 0x03
        // gives 66051.
        var sn = new BigInteger(ss.Slice(1, ss.Length - 1), isBigEndian: true, isUnsigned: true);
        // "D15" pads with leading zeros to at least 15 digits, so 66051 becomes "000000000066051";
        // longer numbers print in full.
        string snString = sn.ToString("D15");

        var device = await _db.Devices.FirstOrDefaultAsync(x => x.SerialNumber.EndsWith(snString)); //У всех приборов одной модели имеются одинаковые начала серийных номеров, поэтому необходимо устанавливать паузу по фрагменту серийного номера, который больше любых префиксов, но меньше самого короткого серийного номера.
        if (device == null)
        {
            session.Log(JournalLevelCode.Warning, "Last gap is from unknown device : " + snString);
        }
        else
        {
            // The write runs later on the queue's own context; only device.ID is captured, and the
            // device is reloaded there with its tags and tag definitions.
            await _dbQueue.Enqueue(new DatabaseBackgroundQueueItem(async db =>
            {
                var dbDevice = await db.Devices
                    .Include(x => x.DeviceTags).ThenInclude(x => x.Tag)
                    .FirstOrDefaultAsync(x => x.ID == device.ID);
                if (dbDevice == null)
                    return;
                var lastGap = dbDevice.DeviceTags.FirstOrDefault(x => x.Tag.TagName == "LastGap");
                // With no LastGap link yet, the LastGap tag definition is looked up; if even that
                // is missing, the job ends without writing.
                if (lastGap == null)
                {
                    var lastGapTag = await db.InfTags.FirstOrDefaultAsync(x => x.TagName == "LastGap");
                    if(lastGapTag == null)
                        return;
                    // The value is the clock's current time in its default ToString() format, both
                    // when inserting and when updating.
                    lastGap = new DeviceTag {TagId = lastGapTag.ID, DeviceId = dbDevice.ID, TagValue = _clock.Now.ToString()};
                    await db.DeviceTags.AddAsync(lastGap);
                    await db.SaveChangesAsync();
                }
                else
                {
                    lastGap.TagValue = _clock.Now.ToString();
                    db.DeviceTags.Update(lastGap);
                    await db.SaveChangesAsync();
                }
            }, DatabaseBackgroundQueueItem.ItemPriority.normal));
        }
        /////Отправка ответа "21 06" осуществляется без шифрования.
        if (_configuration.GetSection("CENC:Device:SendACKOnLastGap").Get<bool>())
        {
            DeviceMessage resp = DeviceMessageCreator.CreateACK4();
            return new DefaultResponseMessageResult<DeviceMessage>(resp);
        }

        return DefaultNoResponseResult.Instance;
    }
}
