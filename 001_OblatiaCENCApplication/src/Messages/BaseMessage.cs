/*
 * Holds the state shared by all messages: which protocol layers a message needs, its application
 * payload, CRC, CRC validity flag and raw type byte. Subclasses supply clearing and serialisation.
 * AddPayload appends bytes by copying both parts into a fresh array.
 */
using Oblatia.CENC.Application.Application;
using Oblatia.CENC.Application.Utils;
using Oblatia.CENC.Domain.Dictionaries;
using System;
using System.Collections.Generic;

namespace Oblatia.CENC.Application.Messages
{
    public abstract class BaseMessage : ICENCMessage
    {
        public abstract bool IsNeedAdditionalChannelLevel { get; }
        public abstract bool IsNeedCryptoLevel { get; }
        public abstract bool IsNeedIdentificationLevel { get; }

        public ReadOnlyMemory<byte> AppLevelPayload { get; set; }
        public ushort Crc16 { get; set; }
        public bool IsValidCrc { get; set; }
        public byte Type { get; set; }
        public abstract void Clear();
        public abstract ReadOnlyMemory<byte> ToByte();
        public virtual long LenghtInBytes { get; set; }


        public void AddPayload(in ReadOnlyMemory<byte> adding)
        {
            if (adding.Length < 1)
                return;
            // Example: a 3-byte payload plus 2 added bytes gives a new 5-byte array, with the old
            // bytes at 0–2 and the new ones at 3–4. An empty addition returns early and leaves the
            // payload untouched.
            var newPayload = new byte[AppLevelPayload.Length + adding.Length];
            Memory<byte> origin = new Memory<byte>(newPayload, 0, AppLevelPayload.Length);
            Memory<byte> addingMem = new Memory<byte>(newPayload, AppLevelPayload.Length, adding.Length);
            AppLevelPayload.CopyTo(origin);
            adding.CopyTo(addingMem);

            AppLevelPayload = newPayload;
        }
    }
}
