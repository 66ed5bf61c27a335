/*
 * An action result that also carries a response message.
 */
using Oblatia.CENC.Application.Messages;

namespace Oblatia.CENC.Application.Application;

public interface IResponseResult<TMessage> : ICENCActionResult
    where TMessage : IMessage
{
    TMessage Response { get;  }
}
