using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Commands;
using Messages;

namespace Calendar
{
    public static class ParameterFactory
    {
        /// <summary>
        /// Converts given id and data to matching model value.
        /// </summary>
        /// <param name="model">Model to look the id up in</param>
        /// <param name="id">Device`s value id</param>
        /// <param name="data">Device`s value data</param>
        /// <returns>Matching model value</returns>
        public static ParameterValue Create(NmsRegistry model, NmsId id, Byte[] data)
        {
            ParameterValue ret = null;
            // find type info by vid
            NmsDescriptor desc = model.FindByText(id.FormatDotted());

            // Get the string id
            string doid = id.FormatDotted();

            // could not find information
            if (desc == null)
            {
                // An id that is not found gives a raw value without a kind, shown as hex.
                ret = new RawParameter(ParameterValue.DataKind.NONE, desc, doid, data);
            }// If its not predetermined presentation
            else if (desc.ValueKind == NmsDescriptor.Kind.STATIC)
            {
                ret = new ChoiceParameter(desc.NmsType, desc, doid, desc.Choices, data);
            } // Else we have array or normal value
            else 
            {
                switch (desc.NmsType)
                {
                    case ParameterValue.DataKind.STRING:
                        ret = new StringParameter(desc, doid, data);
                        break;
                    case ParameterValue.DataKind.IDENTIFIER_LIST:
                        ret = new IdentifierListParameter(desc, doid, data);
                        break;
                    case ParameterValue.DataKind.SOURCE_ROUTE:
                        ret = new SourceRouteParameter(desc, doid, data);
                        break;
                    default:
                        ret = new RawParameter(desc.NmsType, desc, doid, data);
                        break;
                }
            }

            // The descriptor, which may be null, is set again on every result.
            ret.Descriptor = desc;

            return ret;
        }            

        /// <summary>
        /// Converts given id and data to matching model value string presentation.
        /// </summary>
        /// <param name="model">Model to look the id up in</param>
        /// <param name="id">Device`s value id</param>
        /// <param name="data">Device`s value data</param>
        /// <returns>Model`s corresponding value's string presentation.</returns>
        public static String Describe(NmsRegistry model, NmsId id, Byte[] data) {
            // Slash hex is only the fallback; Create never returns null, so the fallback is
            // replaced.
            String ret = HexCodec.BytesToSlashHex(data);

            ParameterValue value = Create(model, (NmsId)id.FormatDotted(), data);

            if (value != null)
            {
                ret = value.ToDisplayString();
            }

            return ret;
        }

        /// <summary>
        /// Converts given hex text to matching model value string presentation.
        /// </summary>
        /// <returns>Model`s corresponding value's string presentation.</returns>
        public static String DescribeText(NmsRegistry model, NmsId id, String text)
        {
            String ret = text;

            Byte[] data = HexCodec.HexToBytes(text);

            ParameterValue value = Create(model, (NmsId)id.FormatDotted(), data);

            if (value != null)
            {
                ret = value.ToDisplayString();
            }

            return ret;
        }
        
        /// <summary>
        /// Converts given string to match given model values  type and encodes it to byte array. Does not include length byte.
        /// </summary>
        /// <returns>Byte array containing converted model value.</returns>
        public static Byte[] EncodeText(NmsRegistry model, NmsId id, String str)
        {
            bool valueInRange = true;

            return EncodeText(model, id, str, out valueInRange);
        }            
        

        /// <summary>
        /// Converts given string to match given model values  type and encodes it to byte array. Does not include length byte.
        /// </summary>
        /// <returns>Byte array containing converted model value, or null if the id is unknown.</returns>
        public static Byte[] EncodeText(NmsRegistry model, NmsId id, String str, out bool valueInRange)
        {
            bool found = false;
            valueInRange = false;

            String doid = id.FormatDotted();

            // find type info by vid
            NmsDescriptor desc = model.FindByText(doid);

            if (desc == null)
            {
                return null;
            }

            String value = str;

            if (desc.ValueKind == NmsDescriptor.Kind.STATIC) // scan theough the static list for match
            {
                // let`s scan through the set and find match case insensitively
                foreach (String s in desc.Choices.KeyList)
                {
                    // The choice text is matched without regard to case and the first match wins;
                    // when nothing matches, the text is parsed as it stands.
                    if (!found && desc.Choices.LookupKey(s).ToLower() == str.ToLower())
                    {
                        found = true;
                        value = s;
                    }

                }
            }

            // inRange comes only from the parse, and is false only for an id that is not found.
            return ParameterValue.ParseValue(value, desc.NmsType, desc, doid, out valueInRange);
        }

        /// <summary>
        /// Converts given string to a model value matching the given id.
        /// </summary>
        /// <returns>Model value, or null if the id is unknown.</returns>
        public static ParameterValue CreateFromText(NmsRegistry model, NmsId id, String str)
        {
            String doid = id.FormatDotted();

            NmsDescriptor desc = model.FindByText(doid);

            if (desc == null)
            {
                return null;
            }

            // The text is parsed with the descriptor's type and then decoded again, so the value
            // goes through its own byte form.
            Byte[] data = ParameterValue.ParseValue(str, desc.NmsType, desc, doid);

            return Create(model, id, data);
        }

        /// <summary>
        /// Converts the value carried in a received message to a model value.
        /// </summary>
        public static ParameterValue CreateFromMessage(NmsRegistry model, ValueCommand command)
        {
            Byte[] data = ToArray(command.Data);

            return Create(model, command.Id, data);
        }

        private static Byte[] ToArray(ReadOnlyCollection<byte> bytes)
        {
            Byte[] data = new Byte[bytes.Count];

            bytes.CopyTo(data, 0);

            return data;
        }
    }
}
