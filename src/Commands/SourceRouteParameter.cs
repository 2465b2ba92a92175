/*
 * Decodes a source route laid out as a 4-byte terminal address, a hop count byte and then 2-byte
 * hops. It shows the route as text and encodes it back in the same layout; it cannot be set from
 * text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Calendar;

namespace Commands
{
    public class SourceRouteParameter : ParameterValue
    {
        private UInt32 _terminal_address;
        private Byte _hop_count;
        private List<UInt16> _hop;
        private ReadOnlyCollection<UInt16> _roHops;

        #region -Constants-
        /// <summary>
        /// Bytes before the first hop: 4 for the address and 1 for the count.
        /// </summary>
        const Int32 _constLenght = 5;
        #endregion

        #region -Properties-
        /// <summary>
        /// Returns the terminal address.
        /// </summary>
        public UInt32 TerminalAddress
        {
            get { return _terminal_address; }
        }

        /// <summary>
        /// Returns the hop count.
        /// </summary>
        public Int32 HopCount
        {
            get { return _hop_count; }
        }

        public override void SetFromText(string text)
        {
            throw new NotSupportedException("A source route cannot be set from text.");
        }

        /// <summary>
        /// Returns the hops read.
        /// </summary>
        public ReadOnlyCollection<UInt16> Hops
        {
            get
            {
                if (_roHops == null)
                {
                    _roHops = new ReadOnlyCollection<UInt16>(_hop);
                }

                return _roHops;
            }
        }
        #endregion

        #region -Constructors-
        public SourceRouteParameter(NmsDescriptor descriptor, String id, Byte[] data)
            : base(DataKind.SOURCE_ROUTE, descriptor, id)
        {
            _hop = new List<UInt16>();

            _terminal_address = Util.ToUInt32(data);
            // Data of 4 bytes or fewer gives a count of 0 and no hops.
            _hop_count = data.Length > 4 ? data[4] : (Byte)0;
            Int32 hop = 0;
            Int32 offset = _constLenght;
            // Reading stops at the count or when fewer than two bytes remain, so fewer hops than
            // the count may be stored. With 8 bytes and a count of 3, only the hop at offset 5
            // fits.
            while (hop < _hop_count && offset + 1 < data.Length)
            {
                byte[] a = new byte[] { data[offset + 1], data[offset] };
                _hop.Add(BitConverter.ToUInt16(a, 0));
                hop++;
                offset += 2;
            }

        }
        #endregion

        #region -Methods-
        public override String ToDisplayString()
        {
            // E.g. terminal 7 with hops 10 and 20 gives To terminal 7: 2 hops; 10, 20.
            String res = "To terminal " + _terminal_address.ToString() + ": " + _hop_count.ToString() + " hops;";
            int i = 1;
            foreach (UInt16 n in _hop)
            {
                res = res + (i++ == 1 ? " " : ", ") + n.ToString();
            }

            return res;
        }

        public override Byte[] ToBytes()
        {
            // Sized from the stored count, not from the hops read, so missing hops stay as zero
            // bytes: the 8-byte example above encodes to 11 bytes with the last 4 zero.
            Byte[] bytes = new Byte[_constLenght + (_hop_count * 2)];

            Util.intToByteArray(_terminal_address).CopyTo(bytes, 0);

            bytes[4] = _hop_count;

            Int32 offset = _constLenght;

            foreach (UInt16 hop in _hop)
            {
                Util.ToBytes(hop).CopyTo(bytes, offset);
                offset += 2;
            }

            return bytes;
        }
        #endregion
    }
}
