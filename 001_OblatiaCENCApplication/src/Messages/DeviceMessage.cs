/*
 * Represents a device message in one of three forms chosen at construction. A plain message's
 * payload is the raw packet, returned unchanged. A short message carries only its type and is
 * packed with just the application and main channel layers. A full message is wrapped in
 * application, crypto, identification, additional channel and main channel layers, in that order.
 * The three Need flags are true only for full messages. Type reads and writes the base type byte
 * as a DeviceMessageType.
 */
using Oblatia.CENC.Application.Connections;
using Oblatia.CENC.Application.Sessions;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain;
using Oblatia.CENC.Domain.Dictionaries;
using System;
using System.Linq;

namespace Oblatia.CENC.Application.Messages
{
    public class DeviceMessage : BaseMessage
    {
        private bool isValidCrypto;
        private uint systemAddress;

        public CryptoInfo CryptoInfo { get; set; } = new CryptoInfo();

        public DeviceMessage()
        {
        }

        private readonly bool _isPlan;
        private readonly bool _isShort;
        public DeviceMessage(in ReadOnlyMemory<byte> packet, bool isPlain, bool isShort, DeviceMessageType type)
        {
            _isPlan = isPlain;
            _isShort = isShort;
            Type = type;
            // Only plain messages keep the packet. Short and full ones start with the default,
            // empty payload.
            if (isPlain)
                AppLevelPayload = packet;
        }

        public override bool IsNeedAdditionalChannelLevel => !_isShort && !_isPlan;
        public override bool IsNeedCryptoLevel => !_isShort && !_isPlan;
        public override bool IsNeedIdentificationLevel => !_isShort && !_isPlan;

        public new DeviceMessageType Type { get => (DeviceMessageType)base.Type; set => base.Type = (byte)value; }

        public bool IsValidCrypto { get => isValidCrypto; set => isValidCrypto = value; }
        public uint SystemAddress { get => systemAddress; set => systemAddress = value; }

        public static DeviceMessage CreatePlainMessage(ReadOnlyMemory<byte> packet)
        {
            // default gives the zero value of DeviceMessageType as the type.
            return new DeviceMessage(packet, true, false, default);
        }

        public static DeviceMessage CreateShort(byte type)
        {
            // The packet is ignored for non-plain messages, so only the type byte matters here.
            return new DeviceMessage(null, false, true, (DeviceMessageType)type);
        }

        public override void Clear()
        {
            SystemAddress = 0;
            Crc16 = 0;
            IsValidCrc = false;
            // Type, CryptoInfo and the plain or short form survive a Clear.
            AppLevelPayload = Array.Empty<byte>();
        }

        public override ReadOnlyMemory<byte> ToByte()
        {
            if (_isPlan)
                return AppLevelPayload;
            else if (_isShort)
            {
                var result = LevelPacker.PackAppLevel(this, null);
                result = LevelPacker.PackMainChannelLevel(result);
                return result;
            }
            else
            {
                // A full message marks its CRC valid whenever it is serialised. The plain and
                // short branches leave the flag as it is.
                IsValidCrc = true;
                // Each packer wraps the previous result, so the order of these calls sets the
                // layer nesting from the inside out.
                var payload = LevelPacker.PackAppLevel(this, AppLevelPayload.ToArray());
                payload = LevelPacker.PackCryptoLevel(this, payload);
                payload = LevelPacker.PackIdnetLevel(this, payload);
                payload = LevelPacker.PackAddChannelLevel(this, payload);
                payload = LevelPacker.PackMainChannelLevel(payload);
                return payload;
            }
        }

        public override string ToString()
        {
            return $"Type {Type}, CRC: {Crc16}, CRC_valid: {IsValidCrc}";
        }
    }
}
