/*
 * Network listener on one IP endpoint: start, stop, and accept incoming connections asynchronously
 * with cancellation.
 */
using System.Net;
using Oblatia.CENC.Application.Connections;

namespace Oblatia.CENC.Application.Listener;

public interface IListener : IDisposable
{
    IPEndPoint ListenOn { get; }
    bool IsListen { get; }

    Task Start();

    Task Stop();

    Task<IConnection> AcceptAsync(CancellationToken cancellationToken);
}
