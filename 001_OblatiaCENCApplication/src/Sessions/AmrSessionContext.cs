/*
 * Runs an AMR session: it turns incoming pipe bytes into AmrMessage requests and tracks which user
 * is logged in. TryParseRequest wraps the pipe buffer in a reader. TryParse feeds that reader one
 * byte at a time to a per-session channel-level state machine until it yields a complete frame,
 * then fills a new AmrMessage by passing the frame through a shared static handler chain. Login
 * and Logout set User, which also decides whether a read with no message ends the connection.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.ProtocolMessageStack;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Entities;
using Oblatia.CENC.Logger;
using System;
using System.Buffers;
using System.IO.Pipelines;

namespace Oblatia.CENC.Application.Sessions
{
    public class AmrSessionContext : CENCSessionContextBase<AmrMessage>
    {
        private readonly ICeLogger _logger;
        /// <summary>
        /// The state machine is kept per session because it is fed one byte per call and persists
        /// between pipe reads, so it can hold a partly received frame.
        /// </summary>
        private ChannelLevelStateMachine _channelLevelFilter = new ChannelLevelStateMachine();
        private static readonly IIncomingHandler<ICENCMessage> _filter =
            new AdditionalChannelHandler(new ApplicationLevelHandler());
        public AmrSessionContext(TimeSpan inactiveToIdle, TimeSpan inactiveToDisconnect, ICeLogger logger)
            : base(inactiveToIdle, inactiveToDisconnect, logger, JournalCode.AMR)
        {
            _logger = logger;
        }

        public bool IsLoggined => User != null;
        public User? User { get; private set; }

        public void Login(User user)
        {
            Log(JournalLevelCode.Userdata, $"LOG_IN Username = {user.UserName} {this}");
            User = user;
        }

        public void Logout()
        {
            Log(JournalLevelCode.Userdata, $"LOG_OFF {this}");
            User = null;
        }

        private bool TryParse(ref SequenceReader<byte> data, out AmrMessage? result)
        {
            result = null;
            // Reading stops at the first completed frame. Bytes after it stay unread, so AdvanceTo
            // leaves them in the pipe for the next call.
            while (data.TryRead(out var value))
            {
                var ready = _channelLevelFilter.Check(value);
                if (ready != null)
                {
                    ReadOnlyMemory<byte> memory = ready.AsMemory();
                    ICENCMessage? message = new AmrMessage();
                    _filter.Invoke(ref memory, ref message);
                    result = (AmrMessage)message;
                    return true;
                }

            }
            return false;
        }

        public override AmrMessage? Request { get; protected set; }

        public override bool TryParseRequest(ReadResult pipeReadResult, out bool endConnection)
        {
            var reader = new SequenceReader<byte>(pipeReadResult.Buffer);
            // If nothing is parsed, a session with no logged-in user ends the connection, while a
            // logged-in one waits for more data.
            endConnection = User == null;
            bool result = false;
            if (TryParse(ref reader, out var message))
            {
                Request = message;
                endConnection = false;
                result = true;
            }

            // reader.Position has moved past every byte handed to the state machine, so those
            // bytes are not offered again.
            Connection!.Transport.Input.AdvanceTo(reader.Position);
            return result;
        }

        protected override bool IsBusy()
        {
            return false;
        }

        public override void Log(JournalLevelCode level, string message) =>
            _logger.AMR(level, $"Message:{message}; user:{User}");
    }
}
