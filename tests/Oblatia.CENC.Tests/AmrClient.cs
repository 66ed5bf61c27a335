/*
 * Drives the daemon's AMR port as a client for the tests. Request turns its parts into a payload,
 * sends one framed AmrMessage and waits for the next answer through Receive. Receive feeds each
 * byte it reads, one at a time, through the ChannelLevelStateMachine. Each complete frame goes to
 * the shared Filter handler chain, which fills an AmrMessage, and the first frame the chain
 * accepts is returned. Bytes read but not yet checked stay in _pending between calls. LogOn
 * connects and requires an ACK to LOGON before it returns the client.
 */
using System.Net.Sockets;
using System.Text;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.ProtocolMessageStack;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Tests;

/// <summary>
/// Plays the AMR software: frames built with AmrMessage.ToByte(), answers read with the project's
/// channel level and handlers.
/// </summary>
public sealed class AmrClient : IDisposable
{
    /// <summary>
    /// One handler chain shared by every client. When Invoke returns null the frame is dropped, and
    /// Receive goes on with the next pending byte.
    /// </summary>
    private static readonly IIncomingHandler<ICENCMessage> Filter = new AdditionalChannelHandler(new ApplicationLevelHandler());
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly ChannelLevelStateMachine _channel = new();
    /// <summary>
    /// Bytes read from the socket but not yet fed to _channel. They are kept across Receive calls,
    /// so a second frame that arrives in the same read as the first is not lost.
    /// </summary>
    private readonly Queue<byte> _pending = new();

    private AmrClient(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public static async Task<AmrClient> Connect(int port = Daemon.AmrPort) => new(await Daemon.Connect(port));

    public static async Task<AmrClient> LogOn(string name = "admin", string password = "admin", int port = Daemon.AmrPort)
    {
        var client = await Connect(port);
        // Name and password travel as one ASCII string with a NUL between them. Any answer other
        // than ACK fails the test here.
        Assert(await client.Request(AmrMessageType.LOGON, $"{name}\0{password}"), AmrMessageType.ACK);
        return client;
    }

    private static void Assert(AmrMessage message, AmrMessageType type) => Xunit.Assert.Equal(type, message.Type);

    public async Task<AmrMessage> Request(AmrMessageType type, params object[] parts)
    {
        // Each part becomes bytes according to its runtime type. Strings become ASCII with no
        // terminator added, and numbers go through BitConverter in the machine's byte order, so on
        // a little-endian machine 500u gives F4 01 00 00. An int or any other type throws, which
        // is why callers write 1u and (byte)0.
        var payload = parts.SelectMany(part => part switch
        {
            string text => Encoding.ASCII.GetBytes(text),
            byte value => new[] { value },
            uint value => BitConverter.GetBytes(value),
            ushort value => BitConverter.GetBytes(value),
            byte[] bytes => bytes,
            _ => throw new ArgumentException($"{part}"),
        }).ToArray();
        await _stream.WriteAsync(new AmrMessage { Type = type, AppLevelPayload = payload }.ToByte());
        // Takes the next message of any kind, not necessarily the answer to this request. If
        // nothing comes in time, the null from Receive is passed on.
        return (await Receive())!;
    }

    /// <summary>
    /// The next message, or null when none comes in time.
    /// </summary>
    public async Task<AmrMessage?> Receive(int timeoutMs = 10000)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        var buffer = new byte[4096];
        while (true)
        {
            // Leftover bytes are checked before reading again, so a frame that already arrived is
            // returned without waiting on the socket.
            while (_pending.TryDequeue(out var value))
            {
                // Check returns null until this byte completes a frame.
                var frame = _channel.Check(value);
                if (frame == null)
                    continue;
                ReadOnlyMemory<byte> memory = frame;
                ICENCMessage message = new AmrMessage();
                if (Filter.Invoke(ref memory, ref message) != null)
                    return (AmrMessage)message;
            }
            try
            {
                // The token covers the whole call, not each read, so timeoutMs bounds the total
                // wait.
                var read = await _stream.ReadAsync(buffer, timeout.Token);
                // Zero bytes read means the server closed the connection.
                if (read == 0)
                    return null;
                foreach (var value in buffer[..read])
                    _pending.Enqueue(value);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The error code of a NAK.
    /// </summary>
    public static AmrErrorCode Error(AmrMessage nak)
    {
        Xunit.Assert.Equal(AmrMessageType.NAK, nak.Type);
        // The code follows the first two payload bytes, the same two bytes that AmrTests.Body
        // skips in an ACK.
        return (AmrErrorCode)nak.AppLevelPayload.Span[2];
    }

    public void Dispose() => _client.Dispose();
}
