/*
 * Packs a network address into one 16-bit value: the low 12 bits hold the node and the high 4 bits
 * hold the subunit. It can be built from a raw ushort, from node and subunit, or from text such as
 * "12.3", "ru", "cu" or "local.cu". The implicit conversions let ushort and string values stand in
 * for an Address, and the conversion back to ushort gives the raw value that headers serialize.
 */
using Core;
using Calendar;
using Messages;
using Commands;

namespace Core
{
    ///<summary>
    /// Address = 12 bit NodeId + 4 bit subunit
    ///</summary>
    public class Address
    {
        private const char cSubunitSeparator = '.';

        private ushort _address = 0;

        public ushort NodeAddress()
        {
            return (ushort)(_address & 0x0FFF);
        }

        public byte SubunitIndex()
        {
            return (byte)(_address >> 12);
        }

        private void SetSubunit(byte value)
        {
            // ORs the bits in without clearing them first, so it only gives the right result when
            // the high nibble is still zero. Both callers clear it first. Example: 0x1F is masked
            // to 0xF and shifted to 0xF000.
            _address |= (ushort)((value & 0x0F) << 12);
        }

        public ushort Subunit()
        {
            return (ushort)((_address & 0xF000) >> 12);
        }

        public ushort Node()
        {
            return (ushort)(_address & 0x0FFF);
        }

        public Address(ushort address, byte subUnit)
        {
            _address = (ushort)(address & 0x0FFF);
            SetSubunit(subUnit);
        }

        public Address(ushort address)
        {
            // Keeps all 16 bits without masking, so 0xFFFE reads back as node 4094, subunit 15.
            _address = address;
        }

        public Address(string indata)
        {
            ushort subunit = 0;
            // Aliases are rewritten into "node.subunit" form before parsing: "ru" becomes "0.ru"
            // and then "0.0"; "cu" becomes "0.1"; "local.cu" becomes "0.1"; "5.cu" becomes "5.1".
            string val = indata.Trim().ToLower();
            if (val == "ru")
            {
                val = "0.ru";
            }
            else if (val == "cu")
            {
                val = "0.cu";
            }

            val = val.Replace("local", "0");
            val = val.Replace(".cu", ".1");
            val = val.Replace(".ru", ".0");

            int dotPos = val.IndexOf('.');

            // A leading dot such as ".3" gets node 0 and is read as "0.3".
            if (dotPos == 0)
            {
                val = "0" + val;
                dotPos = 1;
            }

            if (dotPos >= 0)
            {
                _address = (ushort)HexCodec.ParseIntOrZero(val.Substring(0, dotPos));
                // The subunit is cast to byte here and cut to 4 bits inside SetSubunit.
                subunit = (ushort)HexCodec.ParseIntOrZero(val.Substring(dotPos + 1));

                // to 'cut' bits above 4095:
                _address &= 0x0FFF;
                SetSubunit((byte)subunit);
            }
            else
            {
                // With no dot, the whole parsed value is stored unmasked, so a large number also
                // sets subunit bits.
                _address = (ushort)HexCodec.ParseIntOrZero(val);
            }
        }

        public string ToDottedString()
        {
            return Node().ToString() + cSubunitSeparator + Subunit().ToString();
        }

        public override string ToString()
        {
            // A zero subunit is left out of the text: raw 0x1005 prints "5.1", and raw 5 prints
            // "5".
            return (Subunit() == 0) ? Node().ToString() : ToDottedString();
        }

        public bool IsSameAddress(Address comparTo)
        {
            // Compares the full 16-bit values, so the same node with a different subunit is not
            // equal.
            return (comparTo._address == _address) ? true : false;
        }

        #region implicit conversions

        public static implicit operator Address(ushort addressasucshort)
        {
            return new Address(addressasucshort);
        }

        public static implicit operator ushort(Address address)
        {
            return address._address;
        }

        public static implicit operator Address(string addressasstring)
        {
            return new Address(addressasstring);
        }

        #endregion
    }
}
