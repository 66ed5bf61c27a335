/*
 * Extension methods that build the reply to a received message. For device messages they pass the
 * received message's system address and CRC16, plus the session's crypto info, to
 * DeviceMessageCreator. For AMR messages the whole received message goes to AmrMessageCreator and
 * the session context is not read.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain.Exceptions;

namespace Oblatia.CENC.Application.Utils;

public static class DeviceMessageExtension
{
    public static DeviceMessage CreateACK(this DeviceMessage messageForACK, DeviceSessionContext context, byte[]? payload = null)
    {
        return DeviceMessageCreator.CreateACK(messageForACK.SystemAddress, context.CryptoInfo, messageForACK.Crc16, payload);
    }
    /// <summary>
    /// The error codes are handed to the creator as given, so an empty list still produces a NAK.
    /// </summary>
    public static DeviceMessage CreateNAK(this DeviceMessage messageForACK, DeviceSessionContext context, params Domain.Dictionaries.DeviceErrorCode[] errors)
    {
        return DeviceMessageCreator.CreateNak(messageForACK.SystemAddress, context.CryptoInfo, messageForACK.Crc16, errors);
    }

    public static AmrMessage CreateACK(this AmrMessage messageForACK, AmrSessionContext context, byte[]? payload = null)
    {
        return AmrMessageCreator.AMRCreateACK(messageForACK, payload);
    }
    public static AmrMessage CreateNAK(this AmrMessage messageForACK, AmrSessionContext context, params Domain.Dictionaries.AmrErrorCode[] errors)
    {
        return AmrMessageCreator.AMRCreateNak(messageForACK, errors);
    }
}
