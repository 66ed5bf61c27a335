/*
 * Tries to parse one message from a byte sequence reader, reporting failure via an exception.
 */
using System.Buffers;
using Oblatia.CENC.Application.Messages;

namespace Oblatia.CENC.Application.Sessions;

public interface ICeParser<T> where T : IMessage
{
    bool TryParse(ref SequenceReader<byte> reader, out T message, out Exception exception);
}
