/*
 * Chain link for incoming bytes; Invoke takes remaining input and the message buffer by ref.
 */
using Oblatia.CENC.Application.Messages;

namespace Oblatia.CENC.Application.ProtocolMessageStack
{
    public interface IIncomingHandler<TMessage>  where TMessage : IMessage
    {
        IIncomingHandler<TMessage> Next { get; }
        TMessage Invoke(ref ReadOnlyMemory<byte> incomingBytesToProcess, ref TMessage MessageBuffer);
    }
}
