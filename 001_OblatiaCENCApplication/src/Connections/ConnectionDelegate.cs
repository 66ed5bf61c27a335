/*
 * Delegate for an asynchronous step run against one session context.
 */
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application.Connections;

public delegate Task ConnectionDelegate<T>(T context) where T : ISessionContext;
