/*
 * Implements the reply helpers for device handlers. ACK and NAK build the answer from the current
 * Request and Context and wrap it as a response result. NoResponse returns the shared no-response
 * instance.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Dictionaries;
using System;
using System.Linq;

namespace Oblatia.CENC.Application.MessageHandlers
{
    public class DeviceMessageHandlerBase : CENCApplicationHandlerBase<DeviceSessionContext, DeviceMessage>
    {

        protected override ICENCActionResult NoResponse()
        {
            return DefaultNoResponseResult.Instance;
        }

        protected override ICENCActionResult ACK(byte[] payload = null)
        {
            var answer = Request.CreateACK(Context, payload);
            return new DefaultResponseMessageResult<DeviceMessage>(answer);
        }

        /// <summary>
        /// This overload takes typed codes, e.g. NAK(code1, code2). The byte[] override below
        /// converts each byte and builds the same kind of NAK.
        /// </summary>
        protected ICENCActionResult NAK(params DeviceErrorCode[] errorCodes)
        {
            var answer = Request.CreateNAK(Context, errorCodes);
            return new DefaultResponseMessageResult<DeviceMessage>(answer);
        }

        protected override ICENCActionResult NAK(byte[] errorCodes)
        {
            // A null array throws here; an empty one passes an empty code list to CreateNAK.
            if (errorCodes == null) throw new ArgumentNullException(nameof(errorCodes));
            var errors = errorCodes.Cast<DeviceErrorCode>().ToArray();
            var answer = Request.CreateNAK(Context, errors);
            return new DefaultResponseMessageResult<DeviceMessage>(answer);
        }
    }
}
