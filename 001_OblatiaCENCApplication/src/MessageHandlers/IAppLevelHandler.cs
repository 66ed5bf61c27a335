/*
 * Handles an application-level message in a session; the optional next handler lets an
 * implementation delegate onward, forming a chain.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application.MessageHandlers;

public interface IAppLevelHandler<TSession,TMessage>
                where TSession : ISessionContext
                where TMessage : ICENCMessage
{
    Task<ICENCActionResult> HandleMessage(TSession session, TMessage message, IAppLevelHandler<TSession, TMessage> next = null);
}
