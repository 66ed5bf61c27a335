/*
 * Names stream operations, synchronous and asynchronous reads and writes, plus none.
 */
namespace Oblatia.CENC.Application.Monitor;

public enum StreamMethods
{
    none,
    Read,
    ReadAsync,
    Write,
    WriteAsync
}
