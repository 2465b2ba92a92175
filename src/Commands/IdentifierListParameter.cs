/*
 * Decodes a byte array into a list of ids, two bytes each, shows them as dotted texts joined by a
 * comma and a space, and writes them back at two bytes per id; it cannot be set from text.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using Calendar;

namespace Commands
{
    public class IdentifierListParameter : ParameterValue
    {
        private ReadOnlyCollection<NmsId> _roIds;
        private List<NmsId> _ids;
        /// <summary>
        /// The read-only wrapper is made on first use over the live
        /// list.
        /// </summary>
        public ReadOnlyCollection<NmsId> Ids
        {
            get
            {
                if (_roIds == null)
                {
                    _roIds = new ReadOnlyCollection<NmsId>(_ids);
                }

                return _roIds;
            }
        }

        #region -Constructors-
        public IdentifierListParameter(NmsDescriptor descriptor, String id, Byte[] data)
            : base(DataKind.IDENTIFIER_LIST, descriptor, id)
        {
            _ids = new List<NmsId>();

            // A trailing odd byte is ignored, and data of 0 or 1 byte gives an empty list.
            for (int i = 0; (data.Length >= 2) && (i + 1 < data.Length); i += 2)
            {
                // Swapping the pair makes BitConverter read it big-endian on a little-endian
                // machine: bytes 0x01, 0x02 give 0x0102, which is 258.
                byte[] b = { data[i + 1], data[i] };

                _ids.Add(new NmsId(BitConverter.ToUInt16(b, 0)));
            }
        }
        #endregion        

        #region -Properties-
        
        public override String ToDisplayString()
        {
            String text = String.Empty;

            foreach (NmsId nmsId in _ids)
            {
                if (!String.IsNullOrEmpty(text))
                {
                    text += ", ";
                }

                text += nmsId.FormatDotted();
            }

            return text;
        }

        public override void SetFromText(string text)
        {
            throw new NotSupportedException("An identifier list cannot be set from text.");
        }

        public override Byte[] ToBytes()
        {
            // An empty list still encodes as a single zero byte.
            Byte[] bytes = new Byte[_ids.Count > 0 ? _ids.Count * 2 : 1];

            Int32 offset = 0;

            foreach (NmsId nmsId in _ids)
            {
                Util.ToBytes((UInt16)nmsId).CopyTo(bytes, offset);

                offset += 2;
            }

            return bytes;
        }

        #endregion
    }
}
