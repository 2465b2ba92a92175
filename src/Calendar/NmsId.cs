/*
 * Wraps a 16-bit NMS value id whose top four bits are an access level (0 to 15) and whose low
 * twelve bits are a value number (0 to 4095). An id can be built from a raw ushort, from a level
 * and number pair, or from text; every text entry point goes through the implicit string
 * conversion, which accepts a dotted form or a prefixed number and range-checks both parts.
 * Equality and hashing compare only the raw value. IsAssigned treats the raw value 0xFFFF, which
 * is also the field's initial value, as no id.
 */
namespace Calendar
{
    // STRUCTURE : U16  NMSid;
    //
    public class NmsId
    {
        public ushort AccessLevel
        {
            get
            {
                return System.Convert.ToUInt16(this._id >> 12);
            }
            set
            {
                // Keeps only the low four bits of the given level and leaves the value number bits
                // untouched, so setting level 17 stores level 1.
                this._id = System.Convert.ToUInt16((int)((value & 0xFu) << 12) | (int)this._id & 0xFFF);
            }
        }

        public bool IsAssigned()
        {
            return !(this._id == ushort.MaxValue);
        }

        public ushort ValueNumber
        {
            get
            {
                return System.Convert.ToUInt16((int)this._id & 0xFFF);
            }
            set
            {
                // Numbers above 4095 wrap into twelve bits instead of failing, so 4097 is stored
                // as 1, and the access level bits are left as they are.
                this._id = System.Convert.ToUInt16((int)value & 0xFFF | (int)this._id & 0xF000);
            }
        }

        public NmsId(ushort id)
        {
            this._id = id;
        }

        public NmsId(ushort level, ushort number)
        {
            // Level 2 with number 5 gives 0x2005. Out-of-range parts are masked here instead of
            // rejected, unlike the text form.
            this._id = System.Convert.ToUInt16((int)((level & 0xFu) << 12) | (number & 0xFFF));
        }

        public NmsId(string text)
        {
            // Delegates to the implicit string conversion, so bad text throws ArgumentException
            // here too.
            NmsId parsed = text;
            this._id = parsed._id;
        }

        public string FormatDotted()
        {
            return this.AccessLevel.ToString() + "." + this.ValueNumber.ToString();
        }

        public static implicit operator NmsId(ushort id)
        {
            return new NmsId(id);
        }

        public static implicit operator NmsId(string text)
        {
            ushort value = 0;
            ushort level = 0;
            ushort number = 0;
            bool success = false;
            // The dotted form is tried first: one or two digits, a separator, then one to four
            // digits, as in "2.5".
            System.Text.RegularExpressions.Match match = idMatch.Match(text);
            success = match.Success;
            if (success)
            {
                level = System.Convert.ToUInt16(match.Groups["high"].Value);
                number = System.Convert.ToUInt16(match.Groups["low"].Value);
            }
            else
            {
                // Otherwise a prefixed number is read. For "i" and "d" the prefix is stripped
                // before parsing, while text starting with "x" is passed whole to
                // HexCodec.ParseIntOrZero.
                if (text.StartsWith("i"))
                {
                    value = (ushort)(HexCodec.ParseIntOrZero(text.Substring(1)));
                    success = true;
                }
                else if (text.StartsWith("d"))
                {
                    value = (ushort)(HexCodec.ParseIntOrZero(text.Substring(1)));
                    success = true;
                }
                else if (text.StartsWith("x"))
                {
                    value = (ushort)(HexCodec.ParseIntOrZero(text));
                    success = true;
                }
                if (success)
                {
                    // Splits the raw value into level and number so both paths share the range
                    // checks below; 0x2005 gives level 2 and number 5.
                    level = (ushort)((int)(value & -4096) >> 12);
                    number = (ushort)(value & 0xFFF);
                }
            }
            if (success)
            {
                // Only the dotted path can exceed these ranges, as with "16.1" or "1.5000"; a raw
                // 16-bit value always splits into parts within range.
                if (level > 15)
                {
                    throw new System.ArgumentException("Invalid access level: greater than 15.");
                }
                if (number > 4095)
                {
                    throw new System.ArgumentException("Invalid access value id: greater than 4095.");
                }
                value = (ushort)((int)level << 12 | number);
                return new NmsId(value);
            }
            // Text that matches neither form ends here.
            throw new System.ArgumentException("Invalid NMS value ID '" + text + "'");
        }

        public static bool operator ==(NmsId left, NmsId right)
        {
            // Reference equality covers two nulls, and a single null gives false before any field
            // is read.
            if ((object)left == (object)right)
            {
                return true;
            }
            if ((object)left == null || (object)right == null)
            {
                return false;
            }
            return left._id == right._id;
        }

        public static bool operator !=(NmsId left, NmsId right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            return (int)this._id;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Compares the raw value as == does, so it agrees with GetHashCode.
            return (this._id == ((NmsId)obj)._id);
        }

        public static implicit operator ushort(NmsId id)
        {
            return id._id;
        }

        public static void SplitParts(string text, out ushort level, out ushort number)
        {
            // Parses through the implicit string conversion, so bad text throws here just as it
            // does there.
            NmsId id = text;
            level = id.AccessLevel;
            number = id.ValueNumber;
        }

        private static System.Text.RegularExpressions.Regex idMatch = new System.Text.RegularExpressions.Regex("^(?<high>[0-9]?[0-9]).(?<low>[0-9][0-9]?[0-9]?[0-9]?)$");

        private ushort _id = ushort.MaxValue;
    }
}
