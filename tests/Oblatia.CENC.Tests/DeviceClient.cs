/*
 * Drives the daemon's device port as a field device for the tests. Send builds a DeviceMessage
 * stamped with the current SystemAddress and writes its frame. Receive parses answers from a byte
 * buffer that persists across calls, so bytes after one message wait for the next call. Register
 * sends an INF and stores the address from the ACK, which later Sends then carry; until then
 * SystemAddress is 0. IsClosedByServer inspects the socket without consuming data.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain.Dictionaries;

namespace Oblatia.CENC.Tests;

/// <summary>
/// Plays a field device: frames built with DeviceMessage.ToByte(), answers read with the
/// project's DeviceMessageParser.
/// </summary>
public sealed class DeviceClient : IDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly DeviceMessageParser _parser = new();
    /// <summary>
    /// Bytes not yet parsed. After each attempt, the parser's Consumed count trims them.
    /// </summary>
    private byte[] _pending = Array.Empty<byte>();

    private DeviceClient(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public static async Task<DeviceClient> Connect(int port = Daemon.DevicePort) => new(await Daemon.Connect(port));

    public uint SystemAddress { get; set; }

    public static byte[] Inf5Payload(string tags, ushort minutes = 5) =>
        BitConverter.GetBytes(minutes).Concat(new byte[] { 0, 30, 12, 13, 12, 26, 0 }).Concat(Encoding.ASCII.GetBytes(tags)).ToArray();

    public async Task<DeviceMessage> Send(DeviceMessageType type, byte[]? payload = null)
    {
        // The message is returned so callers can read its Crc16, which the daemon echoes at the
        // start of its ACK.
        var message = new DeviceMessage { Type = type, SystemAddress = SystemAddress, AppLevelPayload = payload ?? Array.Empty<byte>() };
        await Send(message);
        return message;
    }

    public async Task Send(DeviceMessage message) => await _stream.WriteAsync(message.ToByte());

    /// <summary>
    /// The next answer, or null when none comes in time.
    /// </summary>
    public async Task<DeviceMessage?> Receive(int timeoutMs = 10000)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        var buffer = new byte[4096];
        while (true)
        {
            var reader = new SequenceReader<byte>(new ReadOnlySequence<byte>(_pending));
            // Whatever the parser consumed is dropped whether or not a message came out, so those
            // bytes are not parsed again.
            var parsed = _parser.TryParse(ref reader, out var message, out _);
            _pending = _pending[(int)reader.Consumed..];
            if (parsed)
                return message;
            try
            {
                var read = await _stream.ReadAsync(buffer, timeout.Token);
                if (read == 0)
                    return null;
                // New bytes go after the unparsed ones, so a message split across reads is parsed
                // once its last part arrives.
                _pending = _pending.Concat(buffer[..read]).ToArray();
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Registers with an INF5 and takes the system address of the ACK.
    /// </summary>
    public async Task<DeviceMessage> Register(string serialNumber, string type = "TypeA", ushort minutes = 5)
    {
        await Send(DeviceMessageType.INF, Inf5Payload($"SerialNumber={serialNumber},DeviceAddress={type},Version=1.1", minutes));
        // Registration waits up to 30 seconds, three times the default.
        var ack = await Receive(30000);
        // The address is the uint after the ACK's two leading payload bytes.
        SystemAddress = BitConverter.ToUInt32(ack!.AppLevelPayload.Span[2..]);
        return ack;
    }

    public bool IsClosedByServer()
    {
        try
        {
            // The socket is readable but a one-byte peek returns 0 only when the peer has closed;
            // readable with data pending means still open. A SocketException also counts as
            // closed.
            return _client.Client.Poll(0, SelectMode.SelectRead) && _client.Client.Receive(new byte[1], SocketFlags.Peek) == 0;
        }
        catch (SocketException)
        {
            return true;
        }
    }

    public void Dispose() => _client.Dispose();
}
