using System;

using Calendar;

namespace Commands
{
    /// <summary>
    /// This Type is used when devices value size is uknown or if its a misinon or TLV value inside TLV.
    /// </summary>
    public class RawParameter : ParameterValue
    {
        Byte[] _data;

        #region -Constructors-
        public RawParameter(DataKind type, NmsDescriptor descriptor, String doid, Byte[] data)
            : base(type, descriptor, doid)
        {
            _data = data;
        }

        #endregion

        #region -Properties-

        /// <summary>
        /// Converts bytearray to string for this model value.
        /// </summary>
        public override String ToDisplayString()
        {
            return ParameterValue.FormatValue(_data, _type, Descriptor, Identifier);
        }

        /// <summary>
        /// Returns a copy of encapsulated Data.
        /// </summary>
        /// <returns>Copy of encapsulated data</returns>
        public override Byte[] ToBytes()
        {
            // A copy is returned, so callers cannot change the stored bytes.
            return (Byte[]) _data.Clone();
        }

        /// <summary>
        /// Sets encapsulated data from string which is formatted to match models formatting.
        /// </summary>
        /// <param name="text">The value to set in string format.</param>
        public override void SetFromText(string text)
        {
            // The stored data is replaced with the parsed bytes; range results are not kept.
            _data = ParameterValue.ParseValue(text, _type, Descriptor, Identifier);
        }      
        #endregion
    }
}
