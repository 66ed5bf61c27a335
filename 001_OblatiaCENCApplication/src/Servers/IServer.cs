/*
 * Server entry point, run asynchronously with a cancellation token.
 */
namespace Oblatia.CENC.Application.Servers;

public interface IServer
{
    Task Run(CancellationToken cancellationToken);
}
