/*
 * Creates a listener for the given endpoint.
 */
using System.Net;

namespace Oblatia.CENC.Application.Listener;

public interface IListenerFactory
{
    IListener CreateListener(EndPoint ep);
}
