using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Logger;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

public class WrdHandler : IDeviceMessageHandler
{
    ///<inheritdoc />
    public void Dispose()
    {
    }
}
