/*
 * Channel-level state machine fed one byte per call, returning a byte array.
 */
namespace Oblatia.CENC.Application
{
    public interface IChannelLevelStateMachine
    {
        public byte[] Check(byte @byte);
    }
}
