/*
 * Parses device frames from a byte sequence into a DeviceMessage. Bytes go one at a time into a
 * channel-level state machine. A completed one-byte frame becomes a short message, and a longer
 * one goes through a static handler chain with the current CryptoInfo. When no frame is recognized
 * and ProtocolVersion.IsSupportPlan() holds, the remaining bytes become one plain message. The
 * caller sets ProtocolVersion and CryptoInfo before each parse.
 */
using Oblatia.CENC.Application.Messages;
using Oblatia.CENC.Application.ProtocolMessageStack;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using Oblatia.CENC.Domain.Extensions;
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace Oblatia.CENC.Application.Sessions
{
    public class DeviceMessageParser : ICeParser<DeviceMessage>
    {
        public ProtocolVersion ProtocolVersion { get; set; }
        public CryptoInfo CryptoInfo { get; set; } = new CryptoInfo();

        /// <summary>
        /// Exceptions are returned through exception with a false result instead of being thrown.
        /// </summary>
        public bool TryParse(ref SequenceReader<byte> reader, [NotNullWhen(true)] out DeviceMessage? message, out Exception? exception)
        {
            message = null;
            exception = null;
            bool result = false;
            try
            {
                result = TryParse_Priv(ref reader, out message);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return result;
        }

        private ChannelLevelStateMachine _channelLevelFilter = new ChannelLevelStateMachine();

        private static readonly IIncomingHandler<ICENCMessage> _filter = 
            new AdditionalChannelHandler(new IdentificationLevelHandler(new CryptoCEHandler(new ApplicationLevelHandler())));

        private bool TryParse_Priv(ref SequenceReader<byte> reader, [NotNullWhen(true)] out DeviceMessage? deviceMessage)
        {
            bool isMessageRecognized = false;
            deviceMessage = null;
            // Counts the bytes read in this call so that Rewind can move the reader back to where
            // it started.
            var position = 0;
            while (!isMessageRecognized && reader.TryRead(out var value))
            {
                var ready = _channelLevelFilter.Check(value);
                if (ready != null)
                {
                    ReadOnlyMemory<byte> memory = ready.AsMemory();
                    ICENCMessage? message = ready.Length == 1 ?
                        DeviceMessage.CreateShort(ready[0]) : new DeviceMessage { CryptoInfo = CryptoInfo };
                    // A frame the chain rejects is dropped, and reading continues with the next
                    // byte.
                    if (_filter.Invoke(ref memory, ref message) is not null)
                    {
                        isMessageRecognized = true;
                        deviceMessage = message as DeviceMessage;
                    }
                }
                position++;
            }

            //осталось распарсить и не получилось:
            bool notRecognized = !isMessageRecognized;
            bool isPlan = ProtocolVersion.IsSupportPlan();
            
            if(notRecognized && isPlan)
            {
                // The partial frame is discarded because the fallback re-reads those same bytes as
                // plain data.
                _channelLevelFilter.Reset();
                reader.Rewind(position);
                var rest = new byte[reader.Length];
                // TryCopyTo needs as many bytes from the current position as the array holds. If
                // the copy fails, the reader stays rewound, so nothing is consumed.
                if(reader.TryCopyTo(rest))
                {
                    // Marks every byte as consumed, so the caller's AdvanceTo removes them from
                    // the pipe.
                    reader.AdvanceToEnd();
                    deviceMessage = DeviceMessage.CreatePlainMessage(rest);
                    isMessageRecognized = true;
                }
            }
            return isMessageRecognized;
        }
    }
}
