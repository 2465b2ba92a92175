/*
 * Converts between integers and big-endian byte arrays. Every public method is a thin cast over
 * one of two helpers: ToNumber, which folds bytes into a long most significant byte first, and
 * ToBytes, which fills an array of fixed length from its last slot backwards.
 */
namespace Calendar
{
    /// <summary>
    /// Converts integers to and from bytes in wire (big-endian) order.
    /// </summary>
    public static class ByteConverter
    {
        /// <summary>
        /// Shifts each byte in after the earlier ones, so {0x12, 0x34} gives 0x1234. Any length is
        /// accepted, and with more than eight bytes the earliest ones are shifted out of the long.
        /// </summary>
        private static long ToNumber(byte[] bytes)
        {
            long value = 0;
            foreach (byte b in bytes)
                value = (value << 8) | b;
            return value;
        }

        /// <summary>
        /// Puts the low byte of value in the last slot, then shifts right once for each earlier
        /// slot, so 0x1234 with count 2 gives {0x12, 0x34}. Bits above what count bytes can hold
        /// are dropped.
        /// </summary>
        private static byte[] ToBytes(long value, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = count - 1; i >= 0; i--, value >>= 8)
                bytes[i] = (byte)value;
            return bytes;
        }

        public static ushort ToUInt16(byte[] bytes) { return (ushort)ToNumber(bytes); }
        public static byte[] GetBytes(ushort value) { return ToBytes(value, 2); }

        public static ushort byteToUInt16(byte[] bytes) { return (ushort)ToNumber(bytes); }
        public static ushort byteToUShort(byte[] bytes) { return (ushort)ToNumber(bytes); }
        public static uint byteToUInt32(byte[] bytes) { return (uint)ToNumber(bytes); }
        public static int byteToInt32(byte[] bytes) { return (int)ToNumber(bytes); }
        public static short byteToSigned16(byte[] bytes) { return (short)ToNumber(bytes); }
        /// <summary>
        /// Only the lowest byte survives the cast and it is read as signed, so {0xFF} gives -1 and
        /// {0x80} gives -128.
        /// </summary>
        public static int byteToSigned8(byte[] bytes) { return (sbyte)ToNumber(bytes); }
        public static byte[] int16touchar(ushort value) { return ToBytes(value, 2); }
        public static byte[] shortTouchar(short value) { return ToBytes(value, 2); }
        public static byte[] intTouchar(uint value) { return ToBytes(value, 4); }
        public static byte[] intTouchar(int value) { return ToBytes(value, 4); }
    }
}
