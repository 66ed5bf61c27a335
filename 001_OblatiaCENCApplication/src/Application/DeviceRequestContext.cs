/*
 * Handles one device request inside its own DI scope. ProcessRequest may run only once. It
 * resolves the message router from the scope and returns the router's result. A CENCException
 * becomes a NAK carrying its error code, and any other exception becomes a NAK with
 * RuntimeException, so a failed request still yields a response to send. OnRequest and OnResponse
 * only write the message type to the session journal. DisposeAsync disposes the scope, and with it
 * the services resolved for this request.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.MessageHandlers.CE_Devices;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.Application;

public sealed class DeviceRequestContext : IRequestContext<DeviceSessionContext, DeviceMessage>
{
    private readonly AsyncServiceScope _serviceScope;
    private readonly IClock _clock;
    private readonly ICeLogger _ceLogger;
    /// <summary>
    /// Set on the first ProcessRequest call so that a second call is refused.
    /// </summary>
    private bool _processed;

    /// <param name="serviceScope">
    /// scope per request for provide scope for all handlers. 
    /// Scope should provide DeviceSessionContext and DeiveAppLevelMessageRouter
    /// </param>
    public DeviceRequestContext(
        DeviceSessionContext context,
        DeviceMessage request,
        AsyncServiceScope serviceScope,
        IClock timeProvider, ICeLogger ceLogger)
    {
        SessionContext = context;
        Request = request;
        _serviceScope = serviceScope;
        _clock = timeProvider;
        _ceLogger = ceLogger;
    }

    public DeviceSessionContext SessionContext { get; }
    public DeviceMessage Request { get; }

    public async Task<ICENCActionResult> ProcessRequest(
        CancellationToken cancellationToken = default)
    {
        // A second call throws before any logging or routing.
        if (_processed)
        {
            throw new InvalidOperationException("Request already processed");
        }

        _processed = true;
        _ceLogger.Device(JournalLevelCode.Information, $"Start processing request from {SessionContext}");
        try
        {
            // The router comes from this request's scope, so scoped services it uses live only as
            // long as this context.
            var appRequestRouter = _serviceScope.ServiceProvider.GetRequiredService<DeiveAppLevelMessageRouter>();
            // The base application stamps this time before the delegate is built; this call moves
            // it to just before routing.
            SessionContext.LastAcceptedMessageDateTime = _clock.Now;
            var handlingResult = await appRequestRouter.HandleMessage(SessionContext, Request);
            return handlingResult;
        }
        catch (CENCException ex)
        {
            _ceLogger.Device(JournalLevelCode.Information,
                $"In processing request raised exception {(DeviceErrorCode)ex.ErrorCode}");
            _ceLogger.Error($"In processing request throwed exception {(DeviceErrorCode)ex.ErrorCode}");
            // The exception's ErrorCode is cast to DeviceErrorCode and sent back in the NAK.
            return OnErrorResult((DeviceErrorCode)ex.ErrorCode);
        }
        catch (Exception ex)
        {
            _ceLogger.Error($"In processing request throwed exception {ex}");

            return OnErrorResult(DeviceErrorCode.RuntimeException);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposes the per-request scope, which CENCApplicationBase triggers through await using
        // after each request.
        await _serviceScope.DisposeAsync();
    }

    /// <summary>
    /// Called if some error happened in cause of request
    /// </summary>
    private ICENCActionResult OnErrorResult(DeviceErrorCode errorCode)
    {
        // The NAK takes its system address and CRC16 from the failed request and its crypto info
        // from the session.
        var nak =
            DeviceMessageCreator.CreateNak(Request.SystemAddress, SessionContext.CryptoInfo, Request.Crc16,
                errorCode);
        return new DefaultResponseMessageResult<DeviceMessage>(nak);
    }

    public Task
        OnRequest(DeviceSessionContext sessionContext, DeviceMessage message,
            CancellationToken cancellationToken = default)
    {
        sessionContext.Log(JournalLevelCode.Information, $"Received message : {message.Type}");
        return Task.CompletedTask;
    }

    public Task OnResponse(DeviceSessionContext sessionContext, DeviceMessage responceMessage,
        CancellationToken cancellationToken = default)
    {
        sessionContext.Log(JournalLevelCode.Information, $"Send message : {responceMessage.Type}");
        return Task.CompletedTask;
    }
}
