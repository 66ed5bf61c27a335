/*
 * Contract for an application that owns per-connection session contexts. It creates a context from
 * a connection, disposes it with the exception that ended it, and runs request processing with
 * hooks around receipt, processing and completion.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application.Application;

public interface IApplication<TContext> where TContext: class, ISessionContext
{
    public TContext CreateContext(IConnection connection);
    public void DisposeContext(TContext context, Exception reason);
    public ValueTask DisposeContextAsync(TContext context, Exception reason);

    public Task ProcessRequest(TContext context);

    public Task OnRequestReceived(TContext context);

    public Task OnRequestProcessed(TContext context);

    public Task BeforeComplete(TContext context);

}
