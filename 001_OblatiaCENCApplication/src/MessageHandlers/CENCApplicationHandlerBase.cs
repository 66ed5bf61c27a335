/*
 * Defines the common shape of a message handler: the incoming request, its session context and a
 * result slot. It also declares three abstract ways to reply: acknowledge with a payload, reject
 * with error codes, or send nothing.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.Sessions;
using System.Diagnostics.CodeAnalysis;

namespace Oblatia.CENC.Application.MessageHandlers
{
    public abstract class CENCApplicationHandlerBase<TSessionContext, TMessage> where TSessionContext : class, ISessionContext where TMessage : class, IMessage
    {
        /// <summary>
        /// Request and Context must be set before a subclass builds an ACK or NAK, because replies
        /// are built from both.
        /// </summary>
        public TMessage Request { get; set; }
        public TSessionContext Context { get; set; }
        public ICENCActionResult Result { get; set; }

        protected abstract ICENCActionResult ACK(byte[] payload);
        protected abstract ICENCActionResult NAK(byte[] errorCodes);
        protected abstract ICENCActionResult NoResponse();
    }
}
