/*
 * Wraps a Packet for sending. Serialize clears the output list, writes the content, appends the
 * content's checksum, and then puts the STX byte and a two-byte content length in front of it.
 */
using Core;
using Calendar;
using Messages;
using Commands;

namespace Core
{
    public class Frame
    {
        public const byte _stx = 0x02;
        protected Packet _content;

        public Packet Content()
        {
            return _content;
        }

        public void Content(Packet value)
        {
            _content = value;
        }

        public Frame(Packet content)
        {
            _content = content;
        }

        public virtual void Serialize(System.Collections.Generic.List<byte> dataOut)
        {
            // backwards:
            dataOut.Clear();
            _content.Serialize(dataOut);
            // The length is taken before the checksum is appended, so it counts content bytes
            // only. It is inserted at index 1, after the STX byte at index 0.
            ushort clen = (ushort)dataOut.Count;
            dataOut.AddRange(ByteConverter.GetBytes(Checksum.Compute(dataOut.ToArray())));
            dataOut.Insert(0, _stx);
            dataOut.InsertRange(1, ByteConverter.GetBytes(clen));
        }
    }
}
