/*
 * Drives one incoming request through a per-request delegate and gives subclasses hooks for when a
 * request arrives, after it is processed and before the session completes. ProcessRequest stamps
 * the accepted-message time and has the request context factory build a delegate. It then runs the
 * delegate's OnRequest and ProcessRequest. A response is logged through OnResponse and sent only
 * if the connection is still open. Any exception is logged and turned into a close request on the
 * context rather than passed to the caller. Context creation and disposal go to the session
 * context factory and to the context itself.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.Application;

public abstract class CENCApplicationBase<TContext, TMessage> : IApplication<TContext>
    where TContext : CENCSessionContextBase<TMessage>
    where TMessage : class, Messages.IMessage
{
    private readonly ISessionContextFactory<TContext> _contextFactory;
    private readonly IRequestContextFactory<TContext, TMessage> _requestDelegateFactory;
    private readonly IClock _clock;
    private readonly ICeLogger _logger;

    public CENCApplicationBase(IRequestContextFactory<TContext, TMessage> requestDelegateFactory,
        ISessionContextFactory<TContext> sessionContextFactory, IClock clock, ICeLogger logger)
    {
        _contextFactory = sessionContextFactory;
        _requestDelegateFactory = requestDelegateFactory;
        _clock = clock;
        _logger = logger;
    }

    public abstract Task OnRequestReceived(TContext context);

    public abstract Task OnRequestProcessed(TContext context);

    /// <summary>
    /// Performs before closing connection and processing round.
    /// </summary>
    public abstract Task BeforeComplete(TContext context);

    public async Task ProcessRequest(TContext applicationContext)
    {
        // Stamped before the delegate is built, so the time is set even when the request later
        // fails.
        applicationContext.LastAcceptedMessageDateTime = _clock.Now;
        try
        {
            // await using disposes the delegate when the try block is left, including when
            // OnRequest or ProcessRequest throws, before the catch runs.
            await using var requestDelegate = _requestDelegateFactory.Create(applicationContext,
                applicationContext.Request);

            await requestDelegate.OnRequest(applicationContext, applicationContext.Request);
            var result = await requestDelegate.ProcessRequest();

            // Results that do not implement IResponseResult, such as DefaultNoResponseResult, send
            // nothing.
            if (result is IResponseResult<TMessage> response)
            {
                await requestDelegate.OnResponse(applicationContext, response.Response);
                // Set before the connection check, so it changes even when the response is
                // dropped.
                applicationContext.LastSentMessageDateTime = _clock.Now;
                if (applicationContext.IsConnected)
                {
                    await applicationContext.Send(response.Response);
                }
                else
                {
                    applicationContext.Log(JournalLevelCode.Error,
                        "Protocol require response message, but connection was closed before request was processed");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            // The exception text becomes the close reason, and the exception is not rethrown.
            applicationContext.RequireClose($"Exception: {ex}");
        }
    }

    public TContext CreateContext(IConnection connection) => _contextFactory.Build(connection);

    public virtual void DisposeContext(TContext context, Exception reason) => context.Dispose();

    public virtual ValueTask DisposeContextAsync(TContext context, Exception reason) => context.DisposeAsync();
}
