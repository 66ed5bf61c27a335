using Oblatia.CENC.Application.Messages;

namespace Oblatia.CENC.Application.Application;

/// <summary>
/// Result of request that contains response message
/// </summary>
/// <typeparam name="TMessage"></typeparam>
public class DefaultResponseMessageResult<TMessage> : IResponseResult<TMessage>
    where TMessage : IMessage
{
    /// <summary>
    /// Wraps the reply that ProcessRequest sends if the connection is still open.
    /// </summary>
    public DefaultResponseMessageResult(TMessage message)
    {
        Response = message;
    }

    public TMessage Response { get; }
}
