/*
 * Answers a device's introduction messages. INF, INF2 and NAK3 go through OnStandardInf. It parses
 * the tags and, when auto-registration is on, registers the device by serial number. If no device
 * comes back, it replies NACK with a reason. Otherwise it copies the request data into the
 * session, attaches the device, marks the session Authorized and replies with an ACK or ACK3
 * carrying the session's system address. INF4 is parsed with the configured key and answered with
 * an ACK holding the parsed secret. HandleMessage stamps LastAckDt before any dispatch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CENC.Data;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Core;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Services;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Daemon;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Exceptions;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;
using Environment = System.Environment;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

public class InfHandler : IDeviceMessageHandler
{
    /// <summary>
    /// Static, so every handler instance shares one parser.
    /// </summary>
    private static readonly InfParser _parser = new InfParser();
    private readonly DatabaseBackgroundQueue _queue;
    
    /// <summary>
    /// Taken from settings.Device.AuthKey at construction and passed to ParseInf4 to read INF4
    /// payloads.
    /// </summary>
    private readonly byte[] _inf4Key;
    /// <summary>
    /// Read once at construction; when false, TryRegisterDevice is never called and the
    /// registration result is (false, null).
    /// </summary>
    private readonly bool _isAutoRegistrationAllowed;
    private readonly CENCDaemonSettings _settings;
    private readonly IDeviceRegistrationService _registrationService;
    private readonly IClock _clock;
    private readonly ICeLogger _logger;
    private readonly SessionsTable<DeviceSessionContext> _sessionsTable;
    private static uint sa = 1;

    private readonly CENCCache _cache;
    ///<inheritdoc />
    public InfHandler(CENCDaemonSettings settings, IDeviceRegistrationService registrationService, IClock clock,
        ICeLogger logger, SessionsTable<DeviceSessionContext> sessionsTable, DatabaseBackgroundQueue queue, CENCCache cache)
    {
        _settings = settings;
        _registrationService = registrationService;
        _inf4Key = settings.Device.AuthKey;
        _clock = clock;
        _isAutoRegistrationAllowed = settings.Device.AutoregistrationEnabled;
        _logger = logger;
        _sessionsTable = sessionsTable;
        _queue = queue;
        _cache = cache;
    }

    ///<inheritdoc />
    public async Task<ICENCActionResult> HandleMessage(DeviceSessionContext session, DeviceMessage message,
        IAppLevelHandler<DeviceSessionContext, DeviceMessage> next = null)
    {
        // Stamped before the type switch, so even a message that ends in the exception below
        // counts as activity.
        session.LastAckDt = _clock.Now;
        switch (message.Type)
        {
            case DeviceMessageType.INF:
            case DeviceMessageType.INF2:
            case DeviceMessageType.NAK3:
            {
                var response = await OnStandardInf(session, message);
                // Only an ACK or ACK3 reply marks the session accepted; a NACK reply leaves
                // IsInfAccepted as it was.
                switch (response.Type)
                {
                    case DeviceMessageType.ACK:
                    case DeviceMessageType.ACK3:
                        session.IsInfAccepted = true;
                        session.Log(JournalLevelCode.Info, "INF Accepted");
                        break;
                }

                return new DefaultResponseMessageResult<DeviceMessage>(response);
            }
            case DeviceMessageType.INF4:
            {
                // The ACK echoes the request's system address and CRC16 and carries the parsed
                // secret as ASCII bytes; the session's protocol version is taken from the INF4
                // payload only after the reply is built.
                var parseResult = _parser.ParseInf4(message.AppLevelPayload, _inf4Key);
                DeviceMessage inf4Response = DeviceMessageCreator.CreateACK(message.SystemAddress, session.CryptoInfo,
                    message.Crc16, Encoding.ASCII.GetBytes(parseResult.SecretString));
                session.ProtocolVersion = parseResult.ProtocolVersion;
                return new DefaultResponseMessageResult<DeviceMessage>(inf4Response);
            }
            default:
                // Any other message type routed to this handler is rejected with UnknownErrorCode.
                throw new CENCException(DeviceErrorCode.UnknownErrorCode);
        }
    }

    private async Task<DeviceMessage> OnStandardInf(DeviceSessionContext session, DeviceMessage message)
    {
        var request = _parser.ParseRequestInf(message.Type, message.AppLevelPayload);

        // The result is deconstructed into the success flag and the new device; with
        // auto-registration off, both are the failure values.
        var (res, newDevice) = _isAutoRegistrationAllowed ? await TryRegisterDevice(request) : new AsyncOutResult<bool, Device>(false, null);

        if (!res)
        {
            // Picks the rejection reason: a non-slave session already holding this serial number
            // means a duplicate connection. A missing session or a slave session reports the
            // device as not registered.
            var hasRegisteredDevice = _sessionsTable.TryGetValue(request.MessageTags[InfTags.SerialNumber], out var registeredDevice) && !registeredDevice.IsSlave;
            switch (hasRegisteredDevice)
            {
                case false:
                    session.Log(JournalLevelCode.Warning, "Device was not registered");
                    return session.CreateNACK(message, td: "Device was not registered");
                case true:
                    session.Log(JournalLevelCode.Warning, "A device with such serial number is already connected");
                    return session.CreateNACK(message, td: "A device with such serial number is already connected");
            }
        }
        
        // Copies the version, timeout, time and tags first; the version check below reads the
        // value just copied.
        ApplyRequestDataToContext(session, request);

        // Only a V_1_025 request is pre-marked accepted here; HandleMessage sets the flag again
        // from the reply type.
        session.IsInfAccepted = request.ProtocolVersion == ProtocolVersion.V_1_025;

        if (session.ProtocolVersion == ProtocolVersion.V_1_021)
        {
            // Builds one tab-indented "key: value" line per tag, with values trimmed and null
            // values left empty, for the V_1_021 journal entry.
            var formattedTags = String.Concat(request.MessageTags.ToList().Select(x => $"\t{x.Key}: {x.Value?.Trim()}" + Environment.NewLine));
            session.Log(JournalLevelCode.Info, $"parsed tags, count:{request.MessageTags.Count}" + Environment.NewLine + formattedTags);
        }

        Device item;
        
        if (newDevice is not null)
        {
            item = newDevice;
        }
        else
        {
            var registeredDevice = _sessionsTable.TryGetValue(request.MessageTags[InfTags.SerialNumber],
                out var registeredSession);

            if (!registeredDevice)
            {
                await _queue.Enqueue(new DatabaseBackgroundQueueItem(async db =>
                {
                    var dbDevice = await db.GetDeviceBySerialNumberAsync(request.MessageTags[InfTags.SerialNumber]);
                    if(dbDevice == null)
                        return;
                    _cache.SystemAddressesBySerialNumber.TryAdd(dbDevice.SerialNumber, dbDevice);
                }, DatabaseBackgroundQueueItem.ItemPriority.high));
                item = null!;
            }
            else
            {
                item = registeredSession.DbDevice;
                _cache.SystemAddressesBySerialNumber.TryAdd(registeredSession.DbDevice.SerialNumber, item);
            }
        }

        // The device is attached and the connection marked Authorized before the reply is built.
        if (item is not null)
        {
            session.DbDevice = item;
            session.ChangeConnectionStatus(ConnectionStatus.Authorized);
        }

        // Built once the session has its device, so the ACK carries its system address.
        return CreateACK(session, message);
    }


    private async Task<AsyncOutResult<bool, Device>> TryRegisterDevice(InfRequest request)
    {
        byte res;
        // Device mode is the DeviceMode tag parsed as a byte. A missing tag or a value
        // Byte.TryParse rejects gives 0; e.g. "3" gives 3, while "300" and "abc" give 0.
        var newDevice = await _registrationService.RegisterDevice(request.MessageTags[InfTags.SerialNumber],
            request.MessageTags[InfTags.DeviceAddress],
            request.ProtocolVersion.GetString(),
            request.MessageTags.ContainsKey(InfTags.DeviceMode) ? Byte.TryParse(request.MessageTags[InfTags.DeviceMode], out res) ? res : (byte)0 : (byte)0);
        
        // Success means exactly that the registration service returned a non-null device.
        return new AsyncOutResult<bool, Device>(newDevice is not null, newDevice);
    }

    private static void ApplyRequestDataToContext(DeviceSessionContext session, InfRequest request)
    {
        session.ProtocolVersion = request.ProtocolVersion;
        // The request's controller time in seconds is cast to ulong as the session's disconnection
        // timeout.
        session.DisconnectionTimeout = (ulong)request.DeviceConnectionControllTimeInSeconds;
        // GetValueOrDefault falls back to the default DateTime when ToDateTime yields no value.
        session.DeviceTimeReceivedInINF = request.Time.ToDateTime().GetValueOrDefault();
        session.DeviceTags = request.MessageTags;
        session.SerialNumber = request.MessageTags[InfTags.SerialNumber];
    }
    
    private DeviceMessage CreateACK(DeviceSessionContext session, DeviceMessage message)
    {
        // A NAK3 request is answered with ACK3, which takes the system address as its own
        // argument. Every other type gets a generic ACK whose payload is the BitConverter bytes of
        // the system address, in machine byte order.
        return message.Type == DeviceMessageType.NAK3 
            ? DeviceMessageCreator.CreateACK3(message.SystemAddress, session.CryptoInfo, message.Crc16, session.SystemAddress)
            : message.CreateACK(session, BitConverter.GetBytes(session.SystemAddress));
    }
}
