/*
 * A factory binds one session and one message into a request context. That context runs the
 * request to an action result, exposes the session and message, and offers request and response
 * hooks. The context is asynchronously disposable, so it must be disposed after use.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application.Application;

public interface IRequestContextFactory<TSessionContext, TMessage> 
                where TSessionContext : ISessionContext
                where TMessage : IMessage
{
    IRequestContext<TSessionContext, TMessage> Create(TSessionContext context, TMessage request);
}

public interface IRequestContext<TSessionContext, TMessage> : IAsyncDisposable
                where TSessionContext : ISessionContext
                where TMessage : IMessage
{
    Task<ICENCActionResult> ProcessRequest(CancellationToken cancellationToken = default);
    TSessionContext SessionContext { get; }
    TMessage Request { get; }

    Task OnRequest(TSessionContext sessionContext, TMessage message, CancellationToken cancellationToken = default);
    Task OnResponse(TSessionContext sessionContext, TMessage responseMessage, CancellationToken cancellationToken= default);
}
