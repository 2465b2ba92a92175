using System;
using System.Collections.Generic;

namespace Calendar
{
    /// <summary>
    /// Represents a model object
    /// </summary>
    public abstract class ParameterValue
    {
        /// <summary>
        /// Defines possible base types for a model
        /// </summary>
        public enum DataKind
        {
            NONE,
            UINT8,
            UINT16,
            UINT32,
            UINT64,
            BOOLEAN,
            INT8,
            INT16,
            INT32,
            WORD,
            STRING,
            RSSI_RECORD_TYPE_1,
            RSSI_RECORD_TYPE_2,
            BYTE,
            VIRTUAL_ROUTE,
            SOURCE_ROUTE,
            IDENTIFIER_LIST,
            DATE,
            DATETIME,
            ALARM_BITS_1,
            DIAGNOSTICS_MESSAGE_1,
            RSSI_CALIBRATION_VALUES,
            ACCESS_1,
            PACKET_FILTER_NAME,
            PACKET_FILTER_HEADER,
            PACKET_FILTER_LINES,
            MIXED_STRING,
            PACKET_FILTER_EX,
            ARRAY,
            PRROUTE_ARRAY,
            IP_ROUTE_ARRAY,
            IP_ADDR_ARRAY,
            RMAC_RSSI_SNR,
            FW_CALLBOOK_ARRAY,
        };

        /// <summary>
        /// Optional text and formatting description; it may be null, and the static conversions
        /// pass null when none is given.
        /// </summary>
        protected NmsDescriptor _nmsIdInfoDesc;
        /// <summary>
        /// Used to read model value. Contains Hex string or string, which encapsulates data contained in message.
        /// </summary>
        public abstract string ToDisplayString();

        /// <summary>
        /// returns the data that is encapsuled in the object.
        /// </summary>
        /// <returns>byte array for encapsulated value.</returns>
        public abstract byte[] ToBytes();

        /// <summary>
        /// Used to set the contained value with a string.
        /// </summary>
        /// <param name="text">A string value.</param>
        public abstract void SetFromText(string text);

        /// <summary>
        /// Returns the value type of the model value.
        /// </summary>
        public DataKind ValueKind
        {
            get { return _type; }
        }

        protected DataKind _type;

        protected String _doid = "";

        /// <summary>
        /// Model values identification.
        /// </summary>
        public String Identifier
        {
            get { return _doid; }
            set { _doid = value; }
        }

        /// <summary>
        /// Values text and formatting description.
        /// </summary>
        public NmsDescriptor Descriptor
        {
            get { return _nmsIdInfoDesc; }
            set { _nmsIdInfoDesc = value; }
        }

        /// <summary>
        /// Constructor to use with cutom types.
        /// </summary>
        /// <param name="type">Base type of the value to be contained.</param>
        /// <param name="descriptor">Values text and formatting description.</param>
        /// <param name="id">Values identification.</param>
        protected ParameterValue(DataKind type, NmsDescriptor descriptor, String id)
        {
            _type = type;
            _nmsIdInfoDesc = descriptor;
            _doid = id;
        }

        /// <summary>
        /// Returns the size of the value given. If no descriptor is given or the type is not known, 0 is returned; strings return the given byte count.
        /// </summary>
        /// <param name="length">Customly encoded data length.</param>
        /// <param name="kind">Base type of the value to be contained.</param>
        /// <param name="descriptor">Values text and formatting description.</param>
        /// <param name="id">Values identification.</param>
        /// <returns>Numeric value for size in bytes.</returns>
        public static int GetByteLength(int length, DataKind kind, NmsDescriptor descriptor, String id)
        {
            // The result is the fixed number of bytes a value of the resolved kind takes, and
            // callers size or cut buffers by it.
            int size;

            // The id can override the given kind, so the size follows the resolved kind and not
            // the declared one.
            switch (ParameterValue.ResolveKind(descriptor, kind, id))
            {
                case DataKind.BOOLEAN:
                case DataKind.INT8:
                case DataKind.UINT8:
                case DataKind.BYTE:
                    size = 1;
                    break;
                case DataKind.WORD:
                case DataKind.UINT16:
                case DataKind.INT16:
                    size = 2;
                    break;
                case DataKind.UINT32:
                case DataKind.INT32:
                    size = 4;
                    break;
                case DataKind.UINT64:
                    size = 8;
                    break;
                case DataKind.STRING:
                case DataKind.ACCESS_1:
                    // Strings and access values have no fixed width, so the caller's length is
                    // returned as it stands.
                    size = length;
                    break;
                case DataKind.RSSI_RECORD_TYPE_2:
                    // Two bytes of unsigned number followed by one signed byte, as FormatValue
                    // reads them.
                    size = 3;
                    break;
                case DataKind.RMAC_RSSI_SNR:
                    // Two bytes of big-endian number, one signed byte and one unsigned byte.
                    size = 4;
                    break;
                // Array modelvalues have variable type and size...
                case DataKind.IP_ADDR_ARRAY:
                    size = 9;    // ip 4 + prefix_length 1 + address 4
                    break;
                case DataKind.PRROUTE_ARRAY:
                    // Two bytes "via", two bytes "to" and one byte "lq".
                    size = 5;
                    break;
                case DataKind.FW_CALLBOOK_ARRAY:
                    // Three 32-bit unsigned numbers of 4 bytes each.
                    size = 12;
                    break;
                default:
                    // Unknown kinds give 0, so a ValueBuffer of such a kind returns no raw bytes.
                    size = 0;
                    break;
            }

            return size;
        }

        /// <summary>
        /// Returns the type of endcapsulated value... mainly used in case where standard model value type is not enough to decode the given type.
        /// </summary>
        /// <param name="descriptor">Values text and formatting description</param>
        /// <param name="kind">base type of the modelvalue</param>
        /// <param name="id">model value id</param>
        /// <returns></returns>
        public static DataKind ResolveKind(NmsDescriptor descriptor, DataKind kind, String id)
        {
            // Ids not listed below keep the kind they were given; the descriptor is not consulted.
            DataKind resolved = kind;

            // These ids carry structured values that their declared base type cannot decode, so
            // the kind is forced by id.
            switch (id)
            {
                case "1.149":
                    resolved = DataKind.RMAC_RSSI_SNR;
                    break;
                case "1.150":
                    resolved = DataKind.RMAC_RSSI_SNR;
                    break;
                case "1.55":
                    resolved = DataKind.RSSI_RECORD_TYPE_2;
                    break;
                case "1.3208":
                    resolved = DataKind.IP_ADDR_ARRAY;
                    break;
                case "1.2304":
                    resolved = DataKind.PRROUTE_ARRAY;
                    break;
                case "1.2317":
                    resolved = DataKind.FW_CALLBOOK_ARRAY;
                    break;
                default:
                    break;
            }

            return resolved;
        }

        /// <summary>
        /// Converts bytearray to string for model value.
        /// </summary>
        /// <param name="data">Data to convert.</param>
        /// <param name="kind">Base type to convert the data into.</param>
        /// <returns>String for given data based on given base type.</returns>
        public static String FormatValue(byte[] data, DataKind kind)
        {
            return FormatValue(data, kind, null, "");
        }

        /// <summary>
        /// Converts bytearray to string for model value.
        /// </summary>
        /// <param name="data">Data to convert.</param>
        /// <param name="kind">Base type to convert the data into.</param>
        /// <param name="descriptor">Model values text and formatting descriptor.</param>
        /// <param name="id">Model values identification.</param>
        /// <returns>String for given data based on given base type and optionally given model value description.</returns>
        public static String FormatValue(byte[] data, DataKind kind, NmsDescriptor descriptor, String id)
        {
            String format = "{0}";
            String text = String.Empty;

            // Formatting must use the same id-based kind as GetByteLength, or sizes and text would
            // disagree.
            DataKind resolved = ResolveKind(descriptor, kind, id);

            // Short data makes the indexers below throw; the catch falls back to hex so a display
            // never fails.
            try
            {
                switch (resolved)
                {
                    case DataKind.BOOLEAN:
                        // Any nonzero byte reads as true.
                        text = String.Format(format, data[0] > 0);
                        break;
                    case DataKind.INT8:
                        text = String.Format(format, (SByte)data[0]);
                        break;
                    case DataKind.UINT8:
                    case DataKind.BYTE:
                        text = String.Format(format, data[0]);
                        break;
                    case DataKind.INT16:
                        text = String.Format(format, Util.ToShort(data));
                        break;
                    case DataKind.UINT16:
                    case DataKind.WORD:
                        text = String.Format(format, Util.ToUshort(data));
                        break;
                    case DataKind.INT32:
                        text = String.Format(format, Util.ToInt32(data));
                        break;
                    case DataKind.UINT32:
                        text = String.Format(format, Util.ToUInt32(data));
                        break;
                    case DataKind.STRING:
                        text = HexCodec.BytesToString(data);
                        break;
                    case DataKind.RSSI_RECORD_TYPE_2:
                        text = String.Format(format, Util.ToUshort(data));
                        text += ",";
                        text += String.Format(format, (SByte)data[2]);
                        break;
                    case DataKind.RMAC_RSSI_SNR:
                        // The first two bytes are read big-endian here; for example 0x01 0x02
                        // gives 258.
                        text = ((ushort)(data[0] * 256 + data[1])).ToString();
                        // The third byte is signed, so 0xFF shows as -1.
                        int s8 = Util.ToSByte(new byte[] { data[2] });
                        text = text + "," + s8;
                        text = text + "," + (data[3]);
                        break;
                    case DataKind.IP_ADDR_ARRAY:
                        // Other lengths fall through and leave the text empty.
                        if (data.Length >= 9) // ip + prefix + 4 byte address.
                        {
                            text = data[0].ToString() + "." + data[1].ToString() + "." + data[2].ToString() + "." + data[3].ToString() + "/" + data[4].ToString() + " ";
                            text += HexCodec.Utf8StringFrom(data, 5);
                        }
                        else if(data.Length == 2)
                        {
                            text = String.Format(format, Util.ToUshort(data));
                        }
                        break;
                    case DataKind.PRROUTE_ARRAY:
                        if (data.Length >= 5)
                        {
                            text = "via: " + ((ushort)(data[0] * 256 + data[1])).ToString() + " to: " + ((ushort)(data[2] * 256 + data[3])).ToString() + " lq: " + data[4].ToString();
                        }
                        else if(data.Length == 2)
                        {
                            text = String.Format(format, Util.ToUshort(data));
                        }
                        break;
                    case DataKind.FW_CALLBOOK_ARRAY:
                        // SubArray returns fewer bytes when data is short, so a short callbook value
                        // reaches ToUInt32 with less than 4 bytes.
                        text = String.Format(format, Util.ToUInt32(SubArray(data, 0, 4)));
                        text = text + "," + String.Format(format, Util.ToUInt32(SubArray(data, 4, 4)));
                        text = text + "," + String.Format(format, Util.ToUInt32(SubArray(data, 8, 4)));
                        break;
                    default:
                        // Kinds without their own text form are shown as hex.
                        text = HexCodec.BytesToHex(data);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception err: " + e.Message + " STACK:" + e.StackTrace);
                text = HexCodec.BytesToHex(data);
            }
            return text;
        }

        /// <summary>
        /// Copies at most size bytes starting at from; past the end of data the result is shorter,
        /// and it is empty when from is beyond the end.
        /// </summary>
        private static byte[] SubArray(byte[] data, int from, int size)
        {
            List<byte> ret = new List<byte>();

            for (int ind = from; ind < data.Length && (ind - from) < size; ind++)
            {
                ret.Add(data[ind]);
            }

            return ret.ToArray();
        }


        /// <summary>
        /// Converts data formatted in model value formatting to byte array for given model value type.
        /// </summary>
        /// <param name="text">Data to convert.</param>
        /// <param name="kind">Base type to convert the data into.</param>
        /// <returns>Converted byte array.</returns>
        public static byte[] ParseValue(String text, DataKind kind)
        {
            return ParseValue(text, kind, null, "");
        }

        /// <summary>
        /// Converts data formatted in model value formatting to byte array for given model value type.
        /// </summary>
        /// <param name="text">Data to convert.</param>
        /// <param name="kind">Base type to convert the data into.</param>
        /// <param name="descriptor">Model values text and formatting descriptor.</param>
        /// <param name="id">Model values identification.</param>
        /// <returns>Converted byte array.</returns>
        public static byte[] ParseValue(String text, DataKind kind, NmsDescriptor descriptor, String id)
        {
            bool inRange = true;
            return ParseValue(text, kind, descriptor, id, out inRange);
        }

        /// <summary>
        /// Converts data formatted in model value formatting to byte array for given model value type.
        /// </summary>
        /// <param name="text">Data to convert.</param>
        /// <param name="kind">Base type to convert the data into.</param>
        /// <param name="descriptor">Model values text and formatting descriptor.</param>
        /// <param name="id">Model values identification.</param>
        /// <param name="inRange">Set`s to false if the data was out of range.</param>
        /// <returns>Converted byte array.</returns>
        public static byte[] ParseValue(String text, DataKind kind, NmsDescriptor descriptor, String id, out bool inRange)
        {

            // The buffer is first sized from the resolved kind; several cases below replace it
            // with an array of their own.
            byte[] result = new byte[GetByteLength(text.Length, kind, descriptor, id)];

            inRange = true;

            ushort word = 0;
            int number = 0;

            String[] parts;

            // Separators ; : and , become spaces and runs of spaces are squeezed, so the tokens
            // are split on single spaces.
            String[] tokens = text.Replace(';', ' ').Replace(':', ' ').Replace(',', ' ').Replace("   ", " ").Replace("  ", " ").Split(' ');

            Array.Clear(result, 0, result.Length);

            DataKind resolved = ResolveKind(descriptor, kind, id);

            switch (resolved)
            {
                case DataKind.BOOLEAN:
                    // ParseBoolean gives true or false, stored as 1 or 0.
                    result[0] = Convert.ToByte(HexCodec.ParseBoolean(text));
                    break;
                case DataKind.INT8:
                case DataKind.UINT8:
                case DataKind.BYTE:
                    // inRange carries the checked parser's verdict, and for the unsigned kinds the
                    // 0 to 255 range, back to the caller.
                    number = HexCodec.ParseIntChecked(text, out inRange);
                    if (resolved != DataKind.INT8)
                    {
                        inRange = inRange && number >= 0 && number <= 255;
                        result[0] = (byte)number;
                    }
                    else
                    {
                        // INT8 is written through a 16-bit conversion, so the result has two bytes
                        // and not one.
                        result = Util.ToBytes((short)number);
                    }
                    break;
                case DataKind.WORD:
                case DataKind.UINT16:
                    word = HexCodec.ParseUInt16Checked(text, out inRange);
                    result = Util.ToBytes(word);
                    break;
                case DataKind.INT16:
                    result = Util.shortToBytes(HexCodec.ParseInt16Checked(text, out inRange));
                    break;
                case DataKind.UINT32:
                    result = Util.intToByteArray(HexCodec.ParseUInt32Checked(text, out inRange));
                    break;
                case DataKind.INT32:
                    result = Util.intToByteArray(HexCodec.ParseInt32Checked(text, out inRange));
                    break;
                case DataKind.MIXED_STRING:
                    result = HexCodec.HexToBytes(text);
                    break;
                case DataKind.RSSI_RECORD_TYPE_2:
                    // The text is "number,signed"; each part that is present fills its bytes and
                    // missing parts stay zero.
                    parts = text.Split(',');

                    if (parts.Length >= 1)
                    {
                        word = HexCodec.ParseUInt16Checked(parts[0], out inRange);
                        // The 16-bit part goes high byte first, so 258 gives 0x01 0x02.
                        result[0] = (byte) ((word & 0xff00) >> 8);
                        result[1] = (byte) (word & 0xff);
                    }

                    if (parts.Length >= 2)
                    {
                        // When both parts are present, inRange holds both parts' checks.
                        bool secondInRange;
                        number = HexCodec.ParseIntChecked(parts[1], out secondInRange);
                        inRange = inRange && secondInRange;
                        // Only the first byte of the 16-bit conversion is kept as the signed third
                        // byte.
                        result[2] = Util.ToBytes((short) number)[0];
                    }

                    break;
                case DataKind.RMAC_RSSI_SNR:
                    parts = text.Split(',');
                    UInt16 rmac = 0;
                    byte rssi = 0;
                    // The middle byte defaults to 129 when the text has no second part.
                    rssi = 129;
                    byte snr = 0;

                    if (parts.Length >= 1)
                    {
                        // The parsers used for this kind do not report a range check, so inRange
                        // stays true.
                        rmac = HexCodec.ParseUInt16(parts[0]);
                    }

                    if (parts.Length >= 2)
                    {
                        rssi = (byte)HexCodec.ParseInt(parts[1]);
                    }

                    if (parts.Length >= 3)
                    {
                        snr = HexCodec.ParseByte(parts[2]);
                    }

                    result[0] = (byte)((rmac & 0xff00) >> 8);
                    result[1] = (byte)((rmac & 0xff));
                    result[2] = rssi;
                    result[3] = snr;
                    break;
                case DataKind.IP_ADDR_ARRAY:
                    // The text must hold at least four dot-separated parts, or the indexing
                    // throws.
                    parts = text.Split('.');

                    result[0] = HexCodec.ParseByte(parts[0]);
                    result[1] = HexCodec.ParseByte(parts[1]);
                    result[2] = HexCodec.ParseByte(parts[2]);
                    result[3] = HexCodec.ParseByte(parts[3]);

                    parts = text.Split('/');

                    // The prefix is only taken when the text has exactly one "/".
                    if (result.Length >= 5 && parts.Length == 2)
                    {
                        result[4] = HexCodec.ParseByte(parts[1]);
                    }

                    parts = text.Split(' ');

                    // The address is only taken when the text has exactly one space; bytes past
                    // the buffer end are dropped.
                    if (result.Length >= 9 && parts.Length == 2)
                    {
                        byte[] addressBytes = HexCodec.GetUtf8Bytes(parts[1]);
                        int offset = 5;
                        foreach (byte value in addressBytes)
                        {
                            if (offset < result.Length)
                            {
                                result[offset++] = value;
                            }
                        }
                    }

                    break;

                case DataKind.PRROUTE_ARRAY:
                    // Each part has the form "name: number" (the space after the colon is dropped
                    // before the split); the part after the first colon is parsed.
                    parts = text.Replace(": ", ":").Split(' ');
                    ushort via = 0;
                    ushort to = 0;
                    byte lq = 0;

                    if (parts.Length >= 1)
                    {
                        // A part with no colon makes the index of 1 throw.
                        via = HexCodec.ParseUInt16(parts[0].Trim().Split(':')[1].Trim());
                    }

                    if (parts.Length >= 2)
                    {
                        to = HexCodec.ParseUInt16(parts[1].Trim().Split(':')[1].Trim());
                    }

                    if (parts.Length >= 3)
                    {
                        lq = HexCodec.ParseByte(parts[2].Trim().Split(':')[1].Trim());
                    }

                    result[0] = (byte)((via & 0xff00) >> 8);
                    result[1] = (byte)((via & 0xff));
                    result[2] = (byte)((to & 0xff00) >> 8);
                    result[3] = (byte)((to & 0xff));
                    result[4] = lq;
                    break;

                case DataKind.FW_CALLBOOK_ARRAY:
                    int cb_offset = 0;

                    // Each token is written as 4 bytes in turn; more than three tokens overrun the
                    // 12-byte buffer and BlockCopy throws.
                    foreach (String token in tokens)
                    {
                        byte[] fw_cb_a = Util.intToByteArray(HexCodec.ParseUInt32(token.Trim()));
                        Buffer.BlockCopy(fw_cb_a, 0, result, cb_offset, fw_cb_a.Length);
                        cb_offset += fw_cb_a.Length;
                    }
                    break;
                default:
                    // Kinds without their own parsing are stored as UTF-8 text.
                    result = HexCodec.GetUtf8Bytes(text);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Converts contained data from BE to LE or LE to BE.
        /// </summary>
        /// <param name="data">Data to convert.</param>
        /// <param name="kind">Base type to convert the data into.</param>
        /// <returns>Converted byte array.</returns>
        public static byte[] ConvertEndian(byte[] data, DataKind kind)
        {
            // Only 16- and 32-bit integers are swapped; all other kinds come back unchanged.
            switch (kind)
            {
                case DataKind.UINT16:
                case DataKind.INT16:
                    return Util.Reverse16(data);
                case DataKind.UINT32:
                case DataKind.INT32:
                    return Util.Reverse32(data);
            }
            return data;
        }

        /// <summary>
        /// Converts contained data from endianess of running machine to endianess contained in the data.
        /// </summary>
        /// <param name="data">Data to convert.</param>
        /// <param name="kind">Base type to convert the data into.</param>
        /// <returns>Converted byte array.</returns>
        public static byte[] ToWireOrder(byte[] data, DataKind kind)
        {
            // On a big-endian machine the bytes are already in order and are returned unchanged.
            if (BitConverter.IsLittleEndian == false)
            {
                return data;
            }

            return ParameterValue.ConvertEndian(data, kind);
        }

    }
}
