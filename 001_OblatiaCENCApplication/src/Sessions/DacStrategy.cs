/*
 * Forwards raw device bytes and their DeviceSessionContext to a delegate given at construction.
 * ReceiveDeviceMessage is virtual, so a subclass can replace that behaviour.
 */
using System;
using System.Threading.Tasks;

namespace Oblatia.CENC.Application.Sessions
{
    public class DacStrategy
    {
        private readonly Func<ReadOnlyMemory<byte>, DeviceSessionContext, Task> _receiveDelegate;

        public DacStrategy(Func<ReadOnlyMemory<byte>, DeviceSessionContext, Task> receiveDelegate)
        {
            _receiveDelegate = receiveDelegate;
        }

        public virtual Task ReceiveDeviceMessage(ReadOnlyMemory<byte> data, DeviceSessionContext context) 
            => _receiveDelegate.Invoke(data, context);
    }

}
