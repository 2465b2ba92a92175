/*
 * Keeps a value's bytes in a list together with a backslash hex text. It builds them either by
 * parsing that text or by encoding given bytes, and serves them cut to the size that
 * ParameterValue.GetByteLength gives for the contained type and id. Each constructor rejects input
 * with fewer bytes than that size, so RawBytes can always take its range. DisplayText, RawBytes
 * and WireBytes are all derived from the stored list on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calendar
{
    /// <summary>
    /// Holds the bytes of a value together with their hex notation.
    /// </summary>
    public class ValueBuffer
    {
        private ParameterValue.DataKind _containedType;
        /// <summary>
        /// Null when built by the type, id and hex constructor.
        /// </summary>
        private NmsDescriptor _containedDesc;
        /// <summary>
        /// Hex constructors keep the caller's text unchanged; the byte constructor rebuilds it from
        /// the stored bytes.
        /// </summary>
        private String _hexEncoded;

        /// <summary>
        /// Returns the hex notation of the contained bytes.
        /// </summary>
        public String HexText
        {
            get { return _hexEncoded; }
        }

        /// <summary>
        /// Returns the contained value formatted for its type, or the hex notation if that gives nothing.
        /// </summary>
        public String DisplayText
        {
            get
            {
                String text = ParameterValue.FormatValue(RawBytes, _containedType, _containedDesc, _containedDoId);

                if (!String.IsNullOrEmpty(text))
                {
                    return text;
                }

                return _hexEncoded;
            }
        }

        /// <summary>
        /// Returns the contained bytes cut to the size of the contained type.
        /// </summary>
        public byte[] RawBytes
        {
            get
            {
                // Types whose size is the given count, such as STRING and ACCESS_1, return every
                // byte. Fixed-size types return the leading bytes, e.g. three bytes held as UINT16
                // give the first two, and types sized 0 give an empty array. The id can change the
                // size through ResolveKind.
                return _bytes.GetRange(0, ParameterValue.GetByteLength(_bytes.Count, _containedType, _containedDesc, _containedDoId)).ToArray();
            }
        }

        /// <summary>
        /// Returns the contained bytes in the byte order of the data.
        /// </summary>
        public byte[] WireBytes
        {
            // Swaps 16- and 32-bit kinds only on a little-endian machine, and keys on the
            // contained type, not on the kind ResolveKind derives from the id.
            get { return ParameterValue.ToWireOrder(RawBytes, _containedType); }
        }

        private void UpdateHexText()
        {
            _hexEncoded = HexCodec.BytesToBackslashHex(_bytes.ToArray());
        }

        private void ParseHexText()
        {
            // Each backslash followed by two hex digits yields one byte, e.g. \01\ff gives 0x01
            // and 0xFF; other characters between such pairs are skipped.
            MatchCollection matches = new Regex("\\\\(?<number>[0-9|A-F|a-f][0-9|A-F|a-f])").Matches(_hexEncoded);

            if (matches.Count == 0)
            {
                throw new Exception("Invalid hex data format! Got input: " + _hexEncoded);
            }

            foreach (Match match in matches)
            {
                _bytes.Add(byte.Parse(match.Groups["number"].Value, NumberStyles.HexNumber));
            }
        }

        private String _containedDoId = "";
        private List<byte> _bytes = new List<byte>();

        public ValueBuffer(ParameterValue.DataKind type, String doid, String hex)
        {
            _containedType = type;
            _containedDoId = doid;
            _containedDesc = null;
            _hexEncoded = hex;

            ParseHexText();

            if (ParameterValue.GetByteLength(_bytes.Count, type, null, doid) > _bytes.Count)
            {
                throw new Exception("Hexadecimal notation didnt contain enough bytes to match with contained type!");
            }
        }

        public ValueBuffer(ParameterValue.DataKind type, NmsDescriptor descriptor, String doid, byte[] data, bool swap)
        {
            _containedType = type;
            _containedDoId = doid;
            _containedDesc = descriptor;

            // With swap set, ConvertEndian reverses 16- and 32-bit types before they are stored,
            // so both the stored bytes and the rebuilt hex text hold the swapped order.
            _bytes.AddRange(swap ? ParameterValue.ConvertEndian(data, type) : data);

            if (ParameterValue.GetByteLength(_bytes.Count, type, descriptor, doid) > _bytes.Count)
            {
                throw new Exception("Not enough data for given type!");
            }

            UpdateHexText();
        }

        public ValueBuffer(ParameterValue.DataKind type, NmsDescriptor descriptor, String doid, String hex)
        {
            _containedType = type;
            _containedDoId = doid;
            _containedDesc = descriptor;
            _hexEncoded = hex;

            ParseHexText();

            if (ParameterValue.GetByteLength(_bytes.Count, type, descriptor, doid) > _bytes.Count)
            {
                throw new Exception("Hexadecimal notation didnt contain enough bytes to match with contained type!");
            }
        }
    }
}
