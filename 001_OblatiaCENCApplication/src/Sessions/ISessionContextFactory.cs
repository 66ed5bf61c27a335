/*
 * Builds a session context of the given type for a network connection.
 */
using Oblatia.CENC.Application.Connections;

namespace Oblatia.CENC.Application.Sessions;

/// <summary>
/// Фабрика контекстов
/// </summary>
public interface ISessionContextFactory<T> where T : ISessionContext
{           
    T Build(IConnection connection);
}
