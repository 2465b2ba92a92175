/*
 * Holds a value shown as one of a fixed set of choices. The bytes live unswapped in a ValueBuffer.
 * ToDisplayString looks them up in the Choices set and falls back to the buffer's own formatting
 * if the lookup throws. SetFromText maps a choice text back to its key and parses that key as
 * backslash hex.
 */
using System;
using System.Collections.Generic;

using Calendar;

namespace Commands
{
    public class ChoiceParameter : ParameterValue
    {
        ValueBuffer _value;
        Choices _choises;

        List<String> _order;
        /// <summary>
        /// Returns the choice texts in their given order.
        /// </summary>
        public String[] ChoiceTexts
        {
            get { return _order.ToArray(); }
        }

        #region -Constructors-

        public ChoiceParameter(DataKind type, NmsDescriptor descriptor, String doid, Choices choises, Byte[] Data)
            : base(type, descriptor, doid)
        {
            _order = new List<String>();

            _value = new ValueBuffer(type, descriptor, doid, Data, false);
            _choises = choises;

            // Copies the choice texts once, so ChoiceTexts reflects the set as it was at
            // construction.
            _order.AddRange(choises.Values);
        }

        #endregion

        #region -Properties-
        public override String ToDisplayString()
        {
            String res = String.Empty;

            try
            {
                res = _choises.Lookup(_value);
            }
            catch (Exception)
            {
                res = _value.DisplayText;
            }

            return res;
        }

        public override Byte[] ToBytes()
        {
            return _value.RawBytes;
        }
        #endregion

        #region -Methods-

        private String FindChoiceKey(String val)
        {
            // Exact, case-sensitive match on the choice text; the first matching key wins, and no
            // match throws.
            foreach (string sset in _choises.Keys)
            {
                if (_choises.LookupKey(sset) == val)
                    return sset;
            }
            throw new ArgumentOutOfRangeException("NMSParameter Static Index out of range.");
        }

        public override void SetFromText(string text)
        {
            _value = new ValueBuffer(base.ValueKind, Descriptor, Identifier, FindChoiceKey(text));
        }
        #endregion

        #region -Private Methods-
        private String ChoiceAt(Int32 index)
        {
            String choice = _order[index];
            return FindChoiceKey(choice);
        }
        #endregion
    }
}
