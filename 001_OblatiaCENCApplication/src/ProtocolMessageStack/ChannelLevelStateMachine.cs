namespace Oblatia.CENC.Application.ProtocolMessageStack;

/// <summary>
/// Main channel level: frames are F0 02 data F0 03, with an F0 inside the data doubled.
/// </summary>
public class ChannelLevelStateMachine : IChannelLevelStateMachine
{
    private const byte Marker = 0xF0, Start = 0x02, End = 0x03;
    private readonly List<byte> _frame = new();
    private bool _inFrame;
    private bool _afterMarker;

    /// <summary>
    /// Returns the unstuffed data when the byte ends a frame, else null.
    /// </summary>
    public byte[] Check(byte @byte)
    {
        if (!_afterMarker && @byte == Marker)
        {
            _afterMarker = true;
            return null!;
        }
        if (!_afterMarker)
        {
            if (_inFrame) _frame.Add(@byte);
            return null!;
        }
        _afterMarker = false;
        switch (@byte)
        {
            case Start:
                _frame.Clear();
                _inFrame = true;
                return null!;
            case End when _inFrame:
                _inFrame = false;
                var frame = _frame.ToArray();
                _frame.Clear();
                return frame;
            case Marker when _inFrame:
                _frame.Add(Marker);
                return null!;
            default:
                Reset();
                return null!;
        }
    }

    public void Reset()
    {
        _frame.Clear();
        _inFrame = false;
        _afterMarker = false;
    }
}
