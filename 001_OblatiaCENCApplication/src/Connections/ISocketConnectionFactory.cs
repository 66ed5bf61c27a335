/*
 * Wraps an accepted socket into the application's IConnection abstraction.
 */
using System.Net.Sockets;

namespace Oblatia.CENC.Application.Connections;

public interface ISocketConnectionFactory
{
    IConnection Create(Socket socket);
}
