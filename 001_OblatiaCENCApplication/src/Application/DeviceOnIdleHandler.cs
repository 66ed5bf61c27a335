/*
 * Decides, on each idle tick of a device session, whether to ping, to close the session, to send a
 * time sync, or to record a QST request time. Settings become intervals in the constructor, and
 * every last-action time starts at construction, so nothing fires until its interval has passed. A
 * tick acts only if more than 60 seconds have passed since the last tick that acted and the
 * session is usable. At most one action is taken per tick, in the fixed priority order of ping,
 * close, time sync and QST.
 */
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Extensions;

namespace Oblatia.CENC.Application.Application;

/// <summary>
/// Process logic for session when session is not process any messages in for some period
/// </summary>
public class DeviceOnIdleHandler
{
    private readonly IClock _clock;
    private DateTime _lastQstRequest;
    private TimeSpan _qstInterval;
    private DateTime _lastEnqSent;
    private TimeSpan _enqInterval;
    private bool _timeSyncIsOn;
    private DateTime _lastTymeSync;
    private TimeSpan _timeSyncInterval;
    private bool _usePing;
    private DateTime _lastAction;
    private bool _useQst;

    public DeviceOnIdleHandler(IClock clock, CENCDaemonSettings settings)
    {
        if (clock == null)
            throw new ArgumentNullException(nameof(clock));
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        _clock = clock;
        _enqInterval = TimeSpan.FromSeconds(settings.Device.InactiveToPingSeconds);
        _qstInterval = TimeSpan.FromSeconds(settings.Device.QstTimeoutSeconds);
        _timeSyncIsOn = settings.Device.TimeSync.Enabled;
        _timeSyncInterval = TimeSpan.FromMinutes(settings.Device.TimeSync.LastTimeSyncMinutesForTimeCorrection);
        _usePing = settings.Device.UsePing;
        _useQst = settings.Device.UseQst;
        // All timestamps start at creation, so the first ping, time sync or QST needs its full
        // interval counted from here.
        _lastAction = _lastTymeSync = _lastQstRequest = _lastEnqSent = _clock.Now;
    }

    public async Task OnIdle(DateTime now, DeviceSessionContext deviceSessionContext)
    {
        // True only when more than 60 seconds passed since the last call that was not skipped.
        var actionTime = now - _lastAction > TimeSpan.FromSeconds(60);
        // Ticks are also skipped for unhandled protocols, sessions without an accepted INF, and
        // disconnected or completed sessions; the flags below are still computed but not used
        // then.
        var shoulSkip = !actionTime || deviceSessionContext.ProtocolVersion == ProtocolVersion.Unhandled ||
                        !deviceSessionContext.IsInfAccepted ||
                        !deviceSessionContext.IsConnected || deviceSessionContext.IsCompleted;
        // Both the session's LastPingTime and this handler's last ENQ must be older than the ping
        // interval, and V6 sessions are never pinged.
        var shouldPing = actionTime && _usePing &&
                         deviceSessionContext.ProtocolVersion != ProtocolVersion.V6 &&
                         now - deviceSessionContext.LastPingTime > _enqInterval &&
                         now - _lastEnqSent > _enqInterval;

        // Closes a session with no accepted message for more than DisconnectionTimeout plus 30
        // seconds. For example, with a timeout of 60 it closes after more than 90 seconds of
        // silence. Because of the else-if order, a due ping is sent first and the close waits for
        // a later tick.
        var shouldCloseByProtocol =
            actionTime && _usePing &&
            _lastEnqSent > DateTime.MinValue && (now - deviceSessionContext.LastAcceptedMessageDateTime)
            .TotalSeconds
            > deviceSessionContext.DisconnectionTimeout + 30;

        var shouldTimeSync = actionTime && _timeSyncIsOn &&
                             deviceSessionContext.ProtocolVersion.IsCE() &&
                             now - _lastTymeSync > _timeSyncInterval;

        var shouldSendQst = actionTime && _useQst &&
                            deviceSessionContext.ProtocolVersion.IsSupportRSP() &&
                            now - _lastQstRequest > _qstInterval;
        if (shoulSkip)
            return;
        // Only ticks that pass the skip check move _lastAction, so the 60-second gate counts from
        // the last tick that acted.
        _lastAction = now;
        if (shouldPing)
        {
            deviceSessionContext.Log(JournalLevelCode.Information,
                $"Session idle; Send ping message to {deviceSessionContext}");

            // Sessions that support the short ENQ get CreateEnq2; the others get the full ENQ
            // built from the system address and crypto info.
            var enq = deviceSessionContext.ProtocolVersion.IsSuportShortENQ()
                ? DeviceMessageCreator.CreateEnq2()
                : DeviceMessageCreator.CreateEnq(
                    deviceSessionContext.SystemAddress, deviceSessionContext.CryptoInfo);

            await deviceSessionContext.Send(enq);
            _lastEnqSent = now;
        }
        else if (shouldCloseByProtocol)
        {
            deviceSessionContext.Log(JournalLevelCode.Error,
                $"Closing session cause it was inactive too long and no response on ENQ messages recevied in {deviceSessionContext.DisconnectionTimeout} sec interval. Session : {deviceSessionContext}");
            deviceSessionContext.RequireClose(
                $"Protocol required closing session if {deviceSessionContext.ProtocolVersion} not responce on ENQ");
        }
        else if (shouldTimeSync)
        {
            deviceSessionContext.Log(JournalLevelCode.Information,
                $"Session idle; Send tyme sync message to  {deviceSessionContext}");
            // The TSN carries _clock.Now rather than the now passed in.
            var tsn = DeviceMessageCreator.CreateTSN(deviceSessionContext.CryptoInfo,
                deviceSessionContext.SystemAddress, _clock.Now);
            await deviceSessionContext.Send(tsn);
            _lastTymeSync = now;
        }
        else if (shouldSendQst)
        {
            // This branch only records the time; no message is sent from here.
            _lastQstRequest = now;
        }
    }
}
