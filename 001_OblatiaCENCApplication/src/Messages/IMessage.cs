/*
 * Base message contract: reset its contents and serialize to bytes.
 */
using Oblatia.CENC.Application.Sessions;

namespace Oblatia.CENC.Application.Messages;

public interface IMessage
{
    void Clear();
    ReadOnlyMemory<byte> ToByte();
}
