/*
 * Converts between bytes and several text forms: plain hex, hex with separators, delimiter-quoted
 * printable text mixed with hex, UTF-8 and ASCII strings, and decimal, hex or binary number
 * strings. The typed parsers (ParseByteChecked through ParseInt32Checked) first ask
 * LooksLikeHexBytes whether the text is separator-marked hex bytes. If so, they decode it with
 * HexToBytes; otherwise they read it as a number with TryParseNumberStrict. ParseValue and
 * FormatValue use DataType to pick the parser, the byte width and the ByteConverter routine for a
 * value. The class has no state, so calls may come in any order.
 */
namespace Calendar
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class HexCodec
    {
        //
        // String functions
        //

        /// <summary>
        /// Count number of bytes in a string of a string of hex bytes
        /// </summary>
        /// <param name="hexString">A string containing hex digits</param>
        /// <returns>Number of bytes as an integer</returns>
        public static int CountHexBytes(string hexString)
        {
            // Every hex digit anywhere in the string is counted and all other characters are
            // skipped. For example, "E4:CA:1" has 5 digits.
            int nlegalchars = 0;
            for (int i = 0; i < hexString.Length; i++)
            {
                if (IsHexDigit(hexString[i]))
                {
                    nlegalchars++;
                }
            }
            // A final unpaired digit does not make a byte, so 5 digits become 4 and the result is
            // 2.
            if (nlegalchars % 2 != 0)
            {
                nlegalchars--;
            }
            return nlegalchars / 2;
        }
        /// <summary>
        ///Converts a string of hex digits (ex: E4CA) to a byte array. 
        /// </summary>
        /// <param name="hexString">The string containing hex digits.</param>
        /// <returns>Returns an array of bytes.</returns>
        public static byte[] HexToBytes(string hexString)
        {
            // All non-hex characters are dropped first, so any separator (commas, spaces, slashes,
            // dashes) works. For example, "E4-CA-B" becomes "E4CAB".
            string legalhex = "";
            foreach (char c in hexString)
            {
                if (IsHexDigit(c))
                {
                    legalhex += c.ToString();
                }
            }
            // A trailing unpaired digit is discarded, so "E4CAB" becomes "E4CA" and yields the
            // bytes E4 and CA.
            if (legalhex.Length % 2 != 0)
            {
                legalhex = legalhex.Substring(0, legalhex.Length - 1);
            }
            byte[] returnBytes = new byte[legalhex.Length / 2];
            int j = 0;
            for (int i = 0; i < returnBytes.Length; i++)
            {
                // Byte i is built from filtered characters 2i and 2i+1, and j tracks that offset.
                string s = new string(new char[] { legalhex[j], legalhex[j + 1] });
                returnBytes[i] = HexToByte(s);
                j += 2;
            }
            return returnBytes;
        }

        /// <summary>
        ///Converts a string of comma separated hex digits (ex: E4,CA) to a byte list. 
        /// </summary>
        /// <param name="hexString">The string containing hex digits.</param>
        /// <returns>Returns a list of bytes.</returns>
        public static List<byte> HexToByteList(string hexString)
        {
            // Despite the summary, any separator or none is accepted, because HexToBytes removes
            // every non-hex character.
            return new List<byte>(HexToBytes(hexString));
        }

        /// <summary>
        /// Convert a UTF8 string to byte[]
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] GetUtf8Bytes(String str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        public static byte[] EncodeText(String str, Encoding encode)
        {
            return encode.GetBytes(str);
        }
        public static string Utf8ToHex(string input)
        {
            return (BytesToHex(EncodeText(input, Encoding.UTF8)));
        }

        public static string AsciiToHex(string input)
        {
            return (BytesToHex(EncodeText(input, Encoding.ASCII)));
        }

        /// <summary>
        /// A backslash is written before every byte, so bytes 01 and 02 become \01\02.
        /// </summary>
        public static string BytesToBackslashHex(byte[] input)
        {
            return BytesToHexWithSeparatorMode(input, input.Length, "\\", true);
        }

        public static string BytesToSlashHex(byte[] input)
        {
            // A slash is written before every byte, giving /01/02. ParseHexByteAt and
            // ParseBooleanWord accept this form.
            return BytesToHexWithSeparatorMode(input, input.Length, "/", true);
        }

        public static string BytesToHex(byte[] input)
        {
            // Two uppercase digits per byte with no separators, e.g. 0A FF becomes "0AFF".
            return BytesToHexPrefix(input, input.Length);
        }

        public static string BytesToDelimitedHex(byte[] input, char delim)
        {
            // A space prefix means hex bytes are only separated by spaces and never start with a
            // prefix character.
            return FormatHexBytes(input, delim, ' ');
        }

        /// <summary>
        /// Runs of printable bytes are written as text inside a pair of delim characters, and every
        /// other byte is written as prefix plus two hex digits. For example, with delim ' and
        /// prefix space, the bytes 'A','B',0x01,'C' trace to 'AB' 01 'C'. ParseDelimitedBytes reads
        /// this form back.
        /// </summary>
        public static string FormatHexBytes(byte[] input, char delim, char prefix)
        {
            string s = "";
            int i;
            bool instring = false;
            bool containsBad = false;
            for (i = 0; i < input.Length; i++)
            {
                char c = '\0';
                c = (char)input[i];
                // A byte is written as hex if it is a control character (below 32, 127 and 128 to
                // 159), or if it is the delimiter or a double quote, which would otherwise end or
                // confuse a text run.
                containsBad = Char.IsControl(c);
                if (c == delim || c == '"') containsBad = true;
                if (input[i] < 32) containsBad = true;
                // A new text run opens with delim, and a space goes before it when output already
                // exists.
                if ((instring == false) && (containsBad == false))
                {
                    if (s.Length > 0)
                    {
                        s += " ";
                    }
                    s += delim.ToString();
                    instring = true;
                }
                else if (instring == true)
                {
                    // A hex byte ends the open text run before its hex digits are written.
                    if (containsBad == true)
                    {
                        s += delim.ToString();
                        instring = false;
                    }
                }
                if (containsBad == true)
                {
                    // The prefix is left out only when nothing has been written yet and the prefix
                    // is a space, so the output never starts with a space.
                    if (s.Length != 0 || prefix != ' ') s += prefix.ToString();
                    s += input[i].ToString("X2");
                }
                else
                {
                    s += c.ToString();
                }
            }
            // A text run still open at the end is closed, so delimiters always come in pairs.
            if (instring == true) s += delim.ToString();
            return (s);
        }

        /// <summary>
        /// Reads the FormatHexBytes form. Each delim toggles text mode. Inside text, each character
        /// becomes one byte. Outside text, spaces are skipped and anything else is read as a hex
        /// byte. The bytes are appended to stringData and their count is returned. For example,
        /// with delim ', the input 'AB' 01 'C' gives 41 42 01 43.
        /// </summary>
        static private int parseHexAndBinString(string input, char delim, ref List<byte> stringData)
        {
            int bytes = 0;
            bool instring = false;
            int i = 0;
            int count = input.Length;
            if (string.IsNullOrEmpty(input)) return 0;
            while (i < count)
            {
                char c = input[i];
                byte b = (byte)c;
                if (instring == false && c == delim)
                {
                    instring = true;
                }
                else if (instring == true && c == delim)
                {
                    instring = false;
                }
                else if (instring == false)
                {
                    //ignore
                    if (c != ' ')
                    {
                        //we expect HEX
                        int consumed = 0;
                        // ParseHexByteAt reads optional slash, backslash or space separators and
                        // then one or two hex digits, so /0A and 0A both work. Moving i by
                        // consumed-1, followed by the i++ below, lands just past the digits. A
                        // non-hex character here makes byte.Parse throw.
                        byte val = ParseHexByteAt(input.Substring(i), out consumed);
                        stringData.Add(val);
                        bytes++;
                        i += (consumed - 1);
                    }
                }
                else if (instring == true)
                {
                    // Only the low 8 bits of the character are kept, so text runs carry single
                    // bytes and not multi-byte characters.
                    stringData.Add(b);
                    bytes++;
                }
                i++;
            }
            return bytes;
        }

        public static byte[] ParseDelimitedBytes(string input, char delim)
        {
            List<byte> data = new List<byte>();
            // The byte count is not needed here, because the list itself holds the result.
            parseHexAndBinString(input, delim, ref data);
            return data.ToArray();
        }
        /*
         * 
         * Converts a byte[] into a HEX string
         * 
         */
        public static string BytesToHexPrefix(byte[] input, int count)
        {
            // Writes the first count bytes as two uppercase hex digits each. A count larger than
            // the array writes every byte, and a count of 0 returns an empty string.
            if (count == 0)
            {
                return string.Empty;
            }
            StringBuilder stringBuilder = new StringBuilder(count * 3 + 16);

            int i = 0;
            foreach (byte b in input)
            {
                if (i++ < count)
                {
                    stringBuilder.Append(b.ToString("X2"));
                }
            }

            string s = stringBuilder.ToString();
            stringBuilder.Length = 0;
            return s;
        }

        /// <summary>
        /// Convert byte[] to string as ex 11 22 33 
        /// </summary>
        /// <param name="input"></param>
        /// <param name="count"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public static string BytesToHexWithSeparator(byte[] input, int count, string prefix)
        {
            return BytesToHexWithSeparatorMode(input, count, prefix, false);
        }

        /// <summary>
        /// With noSpacing, prefix goes before every byte: bytes 01 and 02 with "/" give "/01/02".
        /// Without it, prefix goes only between bytes: with " " they give "01 02". Output stops at
        /// count or at the array length, whichever comes first. A null array or a count of 0
        /// returns empty.
        /// </summary>
        public static string BytesToHexWithSeparatorMode(byte[] input, int count, string prefix, bool noSpacing)
        {
            if (count == 0 || input == null)
            {
                return string.Empty;
            }

            StringBuilder stringBuilder = new StringBuilder(count * 3 + 64);

            string s;

            for (int i = 0; i < count && i < input.Length; ++i)
            {
                if (noSpacing)
                {
                    stringBuilder.Append(prefix);

                }

                stringBuilder.Append(input[i].ToString("X2"));
                // Both limits are checked so that no separator trails the last byte actually
                // written.
                if (!noSpacing && (i < (count) - 1) && (i < input.Length - 1))
                {

                    stringBuilder.Append(prefix);

                }


            }

            s = stringBuilder.ToString();
            stringBuilder.Length = 0;

            return s;
        }

        public static string ListToHexWithSeparatorMode(List<byte> input, int count, string prefix, bool noSpacing)
        {
            return ListToHexFormatted(input, count, prefix, noSpacing);
        }

        public static string ListToHexWithSeparator(List<byte> input, int count, string prefix)
        {
            return ListToHexFormatted(input, count, prefix, false);
        }

        /// <summary>
        /// Same layout as BytesToHexWithSeparatorMode, but for a List. Capacity is sized from the
        /// real prefix length.
        /// </summary>
        public static string ListToHexFormatted(List<byte> input, int count, string prefix, bool noSpacing)
        {
            if (count == 0 || input == null)
            {
                return string.Empty;
            }

            StringBuilder stringBuilder = new StringBuilder(count * (2 + prefix.Length) + 64);

            string s;

            for (int i = 0; i < count && i < input.Count; ++i)
            {
                if (noSpacing)
                {
                    stringBuilder.Append(prefix);

                }

                stringBuilder.Append(input[i].ToString("X2"));
                if (!noSpacing && (i < (count) - 1) && (i < input.Count - 1))
                {

                    stringBuilder.Append(prefix);

                }


            }

            s = stringBuilder.ToString();
            stringBuilder.Length = 0;

            return s;
        }

        /// <summary>
        /// Wrapper
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string BytesToString(byte[] input)
        {
            return Utf8StringUntilNull(input);
        }
        /// <summary>
        /// Convert a byte[] to UTF8 String.
        /// Stop at first 0
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string Utf8StringUntilNull(byte[] input)
        {
            // Counts the bytes before the first zero and decodes only those. Once a zero is seen,
            // later bytes are no longer counted. For example, 41 42 00 43 decodes to "AB".
            int count = 0;
            bool stop = false;
            foreach (byte b in input)
            {
                if (b == 0)
                {
                    stop = true;
                }
                else if (stop == false)
                {
                    count++;
                }
            }
            if (count != input.Length)
            {
                return Encoding.UTF8.GetString(input, 0, count);
            }
            else
            {
                return Encoding.UTF8.GetString(input, 0, input.Length);
            }
        }

        /// <summary>
        /// Convert to UTF8 String
        /// Will skip "skip" bytes in the start.
        /// 
        /// </summary>
        /// <param name="input"></param>
        /// <param name="skip"></param>
        /// <returns></returns>
        public static string Utf8StringFrom(byte[] input, int skip)
        {
            // Decodes from skip to the end of the array, so skip must be between 0 and the array
            // length.
            return Encoding.UTF8.GetString(input, skip, (input.Length - (skip)));
        }

        public static string Utf8Substring(byte[] input, int skip, int count)
        {
            return Encoding.UTF8.GetString(input, skip, count);
        }

        public static string AsciiString(byte[] input)
        {
            return Encoding.ASCII.GetString(input, 0, input.Length);
        }

        public static string AsciiStringFrom(byte[] input, int skip)
        {
            return Encoding.ASCII.GetString(input, skip, (input.Length - (skip)));
        }

        public static string AsciiSubstring(byte[] input, int skip, int count)
        {
            return Encoding.ASCII.GetString(input, skip, count);
        }

        public static bool IsHexString(string hex)
        {
            // An empty string passes, because the loop never runs.
            bool _return = true;
            foreach (char c in hex)
            {
                if (IsHexDigit(c) == false)
                {
                    _return = false;
                    break;
                }
            }
            return _return;
        }
        public static bool IsHexDigit(char hex)
        {
            int intAscii;
            // A character is a hex digit if its uppercase form is one of the six letters starting
            // at A or one of the ten digits starting at 0.
            int aVal = System.Convert.ToInt32('A');
            int zVal = System.Convert.ToInt32('0');
            hex = char.ToUpper(hex);
            intAscii = System.Convert.ToInt32(hex);
            if ((intAscii >= aVal) && (intAscii < (aVal + 6)))
            {
                return true;
            }
            if ((intAscii >= zVal) && (intAscii < (zVal + 10)))
            {
                return true;
            }
            return false;
        }

        private static byte HexToByte(string hex)
        {
            // Only one or two characters are accepted. HexToBytes always passes exactly two.
            if (hex.Length > 2 || hex.Length <= 0)
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            return byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// convert hex string to byte.
        /// Allowed formats:
        /// /01
        /// /1
        /// 00
        /// </summary>
        /// <param name="hex"></param>
        /// <param name="consumed"></param>
        /// <returns></returns>
        public static byte ParseHexByteAt(string hex, out int consumed)
        {
            // Skips leading slash, backslash or space characters, then takes at most two following
            // characters up to the next separator as hex digits. For example, "/0A/0B" uses
            // separatorCount 1 and data "0A", and returns 0x0A with consumed 3. "\\5 x" returns 5
            // with consumed 2.
            consumed = 0;
            int separatorCount = 0;
            int digitEnd = 0;
            int digitCount = 0;
            string data = "";
            while (((consumed < hex.Length) && ((hex[consumed] == '/') || (hex[consumed] == ' ') || (hex[consumed] == '\\'))))
            {
                consumed++;
                separatorCount++;
            }
            consumed = 0;
            digitEnd = separatorCount;
            // Reading stops at the second digit or at the next separator, so "/1/2" yields only
            // "1".
            while ((digitEnd < hex.Length) && (((digitEnd - separatorCount) < 2) && (((hex[digitEnd] != '/') &&
                (hex[digitEnd] != ' ')) && (hex[digitEnd] != '\\'))))
            {
                if ((hex[digitEnd] != ' ') && (hex[digitEnd] != '/') && (hex[digitEnd] != '\\'))
                {
                    digitCount++;
                }
                digitEnd++;
            }
            data = hex.Substring(separatorCount, digitCount);
            // With no digits, as in "/" or an empty string, an ArgumentException is thrown.
            // Non-hex characters make byte.Parse throw.
            if (data.Length > 2 || data.Length <= 0) throw new ArgumentException("hex must be 1 or 2 characters in length");
            byte @byte = byte.Parse(data, System.Globalization.NumberStyles.HexNumber);
            // consumed counts the separators plus the digits, so a caller can move to the next
            // byte.
            consumed = (separatorCount + digitCount);
            return @byte;
        }

        public static bool ParseBoolean(string input)
        {
            bool b;
            if (ParseBooleanWord(input, out b)) return b;
            // Unrecognised words give false, the same result as a recognised false word.
            return false;
        }

        /// <summary>
        /// Checks if input matches trygull false,0 1  etc
        /// </summary>
        /// <param name="input"></param>
        /// <param name="parsedBool"></param>
        /// <returns></returns>
        public static bool ParseBooleanWord(string input, out bool parsedBool)
        {
            bool _return = false;
            // Putting commas around the trimmed, lowercase input makes the search match a whole
            // list entry only. " Yes " becomes ",yes," and is found, while "ye" becomes ",ye," and
            // is not.
            string sInput = "," + input.Trim().ToLower() + ",";
            parsedBool = false;
            if (",1,true,yes,on,/01,\\01,01,".IndexOf(sInput) >= 0)
            {
                parsedBool = true;
                _return = true;
            }
            else if (",0,false,no,off,/00,\\00,00,".IndexOf(sInput) >= 0)
            {
                parsedBool = false;
                _return = true;
            }
            return _return;
        }

        public static bool TryParseInt(string input, out int output)
        {
            int consumed = 0;
            output = 0;
            // Null and blank input are rejected here, because ParseNumberCore would otherwise
            // succeed with 0 on an empty string.
            if (input == null) return false;
            input = input.Trim();
            if (input.Length == 0) return false;
            return TryParseNumber(input, ref output, ref consumed);
        }

        public static int ParseIntOrZero(string input)
        {
            int output = 0;
            int consumed = 0;
            // Parse failure is ignored, and whatever value was built before the bad character is
            // returned. "12z" gives 12.
            TryParseNumber(input, ref output, ref consumed);
            return output;
        }

        public static bool TryParseIntRef(string input, ref int output)
        {
            int consumed = 0;
            return TryParseNumber(input, ref output, ref consumed);
        }

        public static bool TryParseNumber(string input, ref int output, ref int consumed)
        {
            return ParseNumberCore(input, ref output, ref consumed, false);
        }

        public static bool TryParseNumberStrict(string input, ref int output, ref int consumed)
        {
            return ParseNumberCore(input, ref output, ref consumed, true);
        }

        /// <summary>
        /// Reads an optional sign, a base prefix and digits, and stores the value in output and the
        /// index where it stopped in consumed. A space ends the number without error. Any other
        /// non-digit ends it with failure. A digit too large for the base stops reading, and it
        /// fails only when _strict is set. So "12a" gives 12, and true when not strict, false when
        /// strict. An empty string gives 0 and true.
        /// </summary>
        public static bool ParseNumberCore(string input, ref int output, ref int consumed, bool _strict)
        {
            bool _return = true;
            int index = 0;
            int len = input.Length;
            int t = 0;
            int negate = 1;
            int _base = 10;
            int digit = 0;
            bool _shouldbedigit = true;
            consumed = 0;

            /* spaces */
            while (index < len && input[index] == ' ')
                ++index;

            /* minus sign */
            while (index < len && input[index] == '-')
            {
                // Each minus sign flips the sign, so "--5" gives 5 and "---5" gives -5.
                ++index;
                negate *= -1;
            }

            /* trim zero's */
            while (index < len && input[index] == '0')
                ++index;

            // After leading zeros are skipped, a lowercase x selects base 16 and a lowercase b
            // selects base 2. "0x1F" gives 31 and "0b101" gives 5. An uppercase X or B is not a
            // prefix.
            if (index < len && input[index] == 'x')
            {
                _base = 16;
                ++index;
            }
            else if (index < len && input[index] == 'b')
            {
                _base = 2;
                ++index;
            }
            while (index < len && _shouldbedigit)
            {
                digit = 0;
                char c = input[index];
                if (c >= '0' && c <= '9')
                {
                    digit = c - '0';
                } else if (c >= 'a' && c <= 'f')
                {
                    digit = c - 'a' + 10;
                }
                else if (c >= 'A' && c <= 'F')
                {
                    digit = c - 'A' + 10;
                }
                else
                {
                    // The space case leaves index on the space, so consumed points at it.
                    if (c == ' ')
                    {
                        _shouldbedigit = false;
                    }
                    else
                    {
                        _shouldbedigit = false;
                        _return = false;
                    }
                }
                // Letters are always decoded as hex values, and the base test rejects them for
                // bases 10 and 2. For example, 'A' is 10, which is not below base 10.
                if (digit >= _base)
                {
                    _shouldbedigit = false;
                    if (_strict)
                    {
                        _return = false;
                    }
                }
                else if (_shouldbedigit)
                {
                    t = t * _base + digit;
                }
                if (_shouldbedigit) ++index;
            }
            // The sign is applied only after all digits are collected, so the digits are built as
            // a positive value.
            output = t * negate;
            consumed = index;
            return _return;
        }

        /// <summary>
        /// Builds the value as a negative number, t*10 minus the digit. The range of negative
        /// values is one larger, so "-2147483648" fits. An indexStart of 0 means there was no sign,
        /// so the result is negated at the end. Accumulation starts from the incoming output value.
        /// Any step where n/10 no longer equals t reports overflow, with output 0 and false.
        /// </summary>
        private static bool convertNumberStringToInt(string input, int indexStart, ref int output)
        {
            if (indexStart == input.Length)
                return false;
            int t = output;
            int index = indexStart;
            do
            {
                // Example: for "123", t goes 0, -1, -12, -123, and it is negated to 123 below.
                int n = t * 10 + '0' - input[index];
                ++index;
                if (t != n / 10)
                {
                    output = 0;
                    return false;
                }
                t = n;
            } while (index < input.Length);

            if (indexStart == 0) // if number was positive 
            {
                // A positive result of Int32.MinValue cannot be negated, so it fails.
                if (t == Int32.MinValue)
                {
                    output = 0;
                    return false;
                }
                t = -t;
            }
            output = t;
            return true;
        }

        /// <summary>
        /// Counts non-overlapping matches by restarting the search just past each hit. "aaaa" with
        /// "aa" gives 2.
        /// </summary>
        private static int nSubString(string parent, string needle)
        {
            int count = 0;
            int index = 0;
            while (index >= 0)
            {
                index = parent.IndexOf(needle, index);
                if (index >= 0)
                {
                    count++;
                    index += needle.Length;
                }
            }
            return count;
        }

        /// <summary>
        /// Checks for two-digit hex bytes separated by exactly one ignore character after optional
        /// leading spaces. If ignore is not a space, the text must also start with it. "/0A/0B"
        /// passes for '/', but "0A/0B" fails. A single digit or a trailing separator fails.
        /// </summary>
        public static bool IsSeparatedHexBytes(string str, char ignore)
        {
            int len = str.Length;
            bool _return = true;
            int i = 0;
            for (; str[i] == ' ' && i < len; ++i)
            {
            }
            if (ignore != ' ')
            {
                // Text made only of spaces counts as a match.
                if (i >= len) return true;
                if (str[i] != ignore) return false;
                ++i;
            }

            while (_return && i < len)
            {
                if ((i > len - 2) || IsHexDigit(str[i]) == false || IsHexDigit(str[i + 1]) == false)
                {
                    return false;
                }
                i += 2;
                if (i < len)
                {
                    // After each pair, the next character must be the separator and more text must
                    // follow it. "/0A/" fails.
                    if (str[i] != ignore) return false;
                    ++i;
                    if (i == len) return false;
                }
                else
                {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Tests slash and backslash forms for any trimmed length of 2 or more, but dash and space
        /// forms only from 5 characters, which is two bytes. So "12" does not look like hex and is
        /// later read as decimal 12, while "/12" looks like hex and gives 0x12, which is 18. "0A
        /// 0B" qualifies through the space form.
        /// </summary>
        public static bool LooksLikeHexBytes(string hexAscii)
        {
            if (string.IsNullOrEmpty(hexAscii)) return false;

            String _data = hexAscii.Trim();

            if (string.IsNullOrEmpty(_data)) return false;

            if (_data.Length < 2) return false;

            bool _ret = IsSeparatedHexBytes(_data, '/');
            if (_ret == false)
            {
                _ret = IsSeparatedHexBytes(_data, '\\');
            }

            if (_data.Length >= 5)
            {
                if (_ret == false)
                {
                    _ret = IsSeparatedHexBytes(_data, '-');
                }

                if (_ret == false)
                {
                    _ret = IsSeparatedHexBytes(_data, ' ');
                }
            }

            return _ret;
        }
        /// <summary>
        /// Convert string to byte
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <returns></returns>
        public static byte ParseByte(string hexAscii)
        {
            bool parse = true;
            return ParseByteChecked(hexAscii, out parse);
        }
        /// <summary>
        /// Convert hexstring to byte
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <param name="parse"></param>
        /// <returns></returns>
        public static byte ParseByteChecked(string hexAscii, out bool parse)
        {
            // Text that does not look like hex bytes is parsed as a number. The cast keeps only
            // the low 8 bits, so 300 becomes 44 while parse stays true.
            byte uRet = 0;
            parse = true;
            if (LooksLikeHexBytes(hexAscii) == false)
            {
                int nRet = 0;
                int consumed = 0;
                parse = TryParseNumberStrict(hexAscii, ref nRet, ref consumed);
                uRet = (byte)nRet;
            }
            else
            {
                byte[] retArray = HexToBytes(hexAscii);
                // Hex input must give exactly one byte. If not, parse is false but the first byte
                // is still returned.
                if (retArray.Length != 1) parse = false;
                uRet = retArray[0];
            }
            return uRet;
        }
        /// <summary>
        /// Convert string to UInt16
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <returns></returns>
        public static ushort ParseUInt16(string hexAscii)
        {
            bool parse = true;
            return ParseUInt16Checked(hexAscii, out parse);
        }
        /// <summary>
        /// Convert string to UInt16
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <param name="parse"></param>
        /// <returns></returns>
        public static ushort ParseUInt16Checked(string hexAscii, out bool parse)
        {
            // Numeric input is cast to 16 bits. Hex input must hold exactly two bytes for parse to
            // stay true, and ByteConverter combines them.
            parse = true;
            UInt16 uRet = 0;
            if (LooksLikeHexBytes(hexAscii) == false)
            {
                int nRet = 0;
                int consumed = 0;
                parse = TryParseNumberStrict(hexAscii, ref nRet, ref consumed);
                uRet = (UInt16)nRet;
            }
            else
            {
                byte[] retArray = HexToBytes(hexAscii);
                if (retArray.Length != 2) parse = false;
                uRet = ByteConverter.byteToUInt16(retArray);
            }
            return uRet;
        }
        /// <summary>
        /// Convert string to UInt32
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <returns></returns>
        public static uint ParseUInt32(string hexAscii)
        {
            bool parse = true;
            return ParseUInt32Checked(hexAscii, out parse);
        }
        /// <summary>
        /// Convert string to UInt32
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <param name="parse"></param>
        /// <returns></returns>
        public static uint ParseUInt32Checked(string hexAscii, out bool parse)
        {
            // Numeric input keeps its bits when cast to uint, so -1 gives 4294967295. Hex input
            // must hold exactly four bytes.
            parse = true;
            uint uRet = 0;
            if (LooksLikeHexBytes(hexAscii) == false)
            {
                int nRet = 0;
                int consumed = 0;
                parse = TryParseNumberStrict(hexAscii, ref nRet, ref consumed);
                uRet = (UInt32)nRet;
            }
            else
            {
                byte[] retArray = HexToBytes(hexAscii);
                if (retArray.Length != 4) parse = false;
                uRet = ByteConverter.byteToUInt32(retArray);
            }
            return uRet;
        }
        /// <summary>
        /// Convert string to signed byte value
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <returns></returns>
        public static int ParseInt(string hexAscii)
        {
            bool parse = true;
            return ParseIntChecked(hexAscii, out parse);
        }
        /// <summary>
        /// Convert string to signed byte value
        /// </summary>
        /// <param name="hexAscii"></param>
        /// <param name="parse"></param>
        /// <returns></returns>
        public static int ParseIntChecked(string hexAscii, out bool parse)
        {
            // Numeric input returns the full int with no byte range limit. Hex input must hold one
            // byte, which ByteConverter turns into a signed value.
            int uRet = 0;
            parse = true;
            if (LooksLikeHexBytes(hexAscii) == false)
            {
                int nRet = 0;
                int consumed = 0;
                parse = TryParseNumberStrict(hexAscii, ref nRet, ref consumed);
                uRet = nRet;
            }
            else
            {
                byte[] retArray = HexToBytes(hexAscii);
                if (retArray.Length != 1) parse = false;
                uRet = ByteConverter.byteToSigned8(retArray);
            }
            return uRet;
        }

        public static short ParseInt16(string hexAscii)
        {
            bool parse = true;
            return ParseInt16Checked(hexAscii, out parse);
        }

        /// <summary>
        /// Numeric input is cast to 16 bits. Hex input must hold exactly two bytes for parse to
        /// stay true.
        /// </summary>
        public static short ParseInt16Checked(string hexAscii, out bool parse)
        {
            parse = true;
            short uRet = 0;
            if (LooksLikeHexBytes(hexAscii) == false)
            {
                int nRet = 0;
                int consumed = 0;
                parse = TryParseNumberStrict(hexAscii, ref nRet, ref consumed);
                uRet = (short)nRet;
            }
            else
            {
                byte[] retArray = HexToBytes(hexAscii);
                if (retArray.Length != 2) parse = false;
                uRet = ByteConverter.byteToSigned16(retArray);
            }
            return uRet;
        }

        public static int ParseInt32(string hexAscii)
        {
            bool parse = true;
            return ParseInt32Checked(hexAscii, out parse);
        }

        /// <summary>
        /// Numeric input is returned as is. Hex input must hold exactly four bytes.
        /// </summary>
        public static int ParseInt32Checked(string hexAscii, out bool parse)
        {
            int uRet = 0;
            parse = true;
            if (LooksLikeHexBytes(hexAscii) == false)
            {
                int nRet = 0;
                int consumed = 0;
                parse = TryParseNumberStrict(hexAscii, ref nRet, ref consumed);
                uRet = nRet;
            }
            else
            {
                byte[] retArray = HexToBytes(hexAscii);
                if (retArray.Length != 4) parse = false;
                uRet = ByteConverter.byteToInt32(retArray);
            }
            return uRet;
        }

        /// <summary>
        /// Returns the fixed byte width for each numeric DataType. NONE, UINT64, STRING and any
        /// unlisted value give 0, which ParseValue treats as a variable-length string.
        /// </summary>
        public static int SizeOfDataType(int byteCount, DataType type)
        {
            int encoded = 0;
            switch (type)
            {
                case DataType.UINT8:
                case DataType.BYTE:
                case DataType.BOOLEAN:
                case DataType.INT8:
                    encoded = 1;
                    break;
                case DataType.UINT16:
                case DataType.INT16:
                case DataType.WORD:
                    encoded = 2;
                    break;
                case DataType.UINT32:
                case DataType.INT32:
                    encoded = 4;
                    break;
                case DataType.NONE:
                default:
                    encoded = 0;
                    break;
            }
            return encoded;
        }

        /// <summary>
        /// Formats the leading bytes of input as the decimal value of type. Any exception, such as
        /// an array too short for the type, falls back to plain hex. Types without a case are also
        /// written as hex.
        /// </summary>
        public static string FormatValue(byte[] input, DataType type)
        {
            string fmt = "{0}";
            string rets = string.Empty;
            try
            {
                switch (type)
                {
                    case DataType.BOOLEAN:
                        // Any nonzero first byte prints True.
                        rets = string.Format(fmt, (input[0] > 0));
                        break;
                    case DataType.UINT8:
                    case DataType.BYTE:
                        rets = string.Format(fmt, (input[0]));
                        break;
                    case DataType.INT8:
                        // The sbyte cast reads bytes 128 to 255 as negative, so FF prints -1.
                        rets = string.Format(fmt, (sbyte)(input[0]));
                        break;
                    case DataType.UINT16:
                    case DataType.WORD:
                        rets = string.Format(fmt, ByteConverter.byteToUShort(input));
                        break;
                    case DataType.INT16:
                        rets = string.Format(fmt, ByteConverter.byteToSigned16(input));
                        break;
                    case DataType.UINT32:
                        rets = string.Format(fmt, ByteConverter.byteToUInt32(input));
                        break;
                    case DataType.INT32:
                        rets = string.Format(fmt, ByteConverter.byteToInt32(input));
                        break;
                    default:
                        rets = BytesToHex(input);
                        break;
                }
            }
            catch (Exception)
            {
                rets = BytesToHex(input);
            }
            return rets;
        }

        /// <summary>
        /// Parses input as type and returns its encoded bytes. parsed reports whether the text was
        /// valid for that type. BOOLEAN and the 8-bit types fill a one-byte array. Wider types
        /// replace the array with ByteConverter's encoding. NONE, UINT64 and STRING return the
        /// UTF-8 bytes of the text.
        /// </summary>
        public static byte[] ParseValue(string input, DataType type, out bool parsed)
        {
            byte[] ret = new byte[SizeOfDataType(input.Length, type)];
            parsed = true;
            switch (type)
            {
                case DataType.BOOLEAN:
                    // Unrecognised boolean words store 0, and parsed stays true.
                    ret[0] = Convert.ToByte(ParseBoolean(input));
                    break;
                case DataType.UINT8:
                case DataType.BYTE:
                case DataType.INT8:
                    int retval = ParseIntChecked(input, out parsed);
                    // A negative value is stored as its two's complement byte; a value outside
                    // -128 to 255 does not fit in a byte and is reported as not parsed.
                    if (retval < -128 || retval > 255) parsed = false;
                    ret[0] = (byte)retval;
                    break;
                case DataType.UINT16:
                case DataType.WORD:
                    ret = ByteConverter.int16touchar(ParseUInt16Checked(input, out parsed));
                    break;
                case DataType.INT16:
                    ret = ByteConverter.shortTouchar(ParseInt16Checked(input, out parsed));
                    break;
                case DataType.UINT32:
                    ret = ByteConverter.intTouchar(ParseUInt32Checked(input,out parsed));
                    break;
                case DataType.INT32:
                    ret = ByteConverter.intTouchar(ParseInt32Checked(input, out parsed));
                    break;
                default:
                    ret = GetUtf8Bytes(input);
                    break;

            }
            return ret;
        }
        /// <summary>
        /// SizeOfDataType, FormatValue and ParseValue have no UINT64 case, so such values are
        /// handled as text or hex.
        /// </summary>
        public enum DataType
        {
            NONE = 0,
            UINT8 = 1,
            BYTE = 2,
            UINT16 = 3,
            UINT32 = 4,
            UINT64 = 5,
            BOOLEAN = 6,
            INT8 = 7,
            INT16 = 8,
            INT32 = 9,
            WORD = 10,
            STRING = 11
        };
    }
}
