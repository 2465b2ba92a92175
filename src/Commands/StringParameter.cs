/*
 * Holds a value as text. It is built from a string as given or decoded from bytes by
 * HexCodec.BytesToString, replaced whole by SetFromText, shown unchanged and encoded back to bytes
 * as UTF-8.
 */
using System;

using Calendar;

namespace Commands
{
    public class StringParameter : ParameterValue
    {
        String _str;
        #region -Constructors-
        public StringParameter(NmsDescriptor descriptor, String id, String text)
            : base(DataKind.STRING, descriptor, id)
        {
            _str = text;
        }

        public StringParameter(NmsDescriptor descriptor, String id, Byte[] data)
            : base(DataKind.STRING, descriptor, id)
        {
            _str = HexCodec.BytesToString(data);
        }

        #endregion

        #region -Properties-
        public override string ToDisplayString()
        {
            return _str;
        }

        public override void SetFromText(string text)
        {
            _str = text;
        }

        public override byte[] ToBytes()
        {
            // Re-encodes on each call, so bytes read in come back unchanged only if the two codec
            // calls agree.
            return HexCodec.GetUtf8Bytes(_str);                
        }
        #endregion
    }
}
