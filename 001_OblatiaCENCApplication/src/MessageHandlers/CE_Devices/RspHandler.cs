using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Core;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Constants;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Domain.Extensions;
using Oblatia.CENC.Domain.Messages;
using Oblatia.CENC.Logger;
using Exception = System.Exception;
using RspRequest = Oblatia.CENC.Application.Utils.RspRequest;
using RspStatus = Oblatia.CENC.Domain.Dictionaries.RspStatus;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatia.CENC.Application.MessageHandlers.CE_Devices;

public class RspHandler : IDeviceMessageHandler
{
}
