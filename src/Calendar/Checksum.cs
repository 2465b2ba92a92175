using System.IO;

namespace Calendar
{
    /// <summary>
    /// CRC-16/MCRF4XX (polynomial 0x1021 reflected, initial value 0xFFFF, no final XOR), used for
    /// NMS frames, protected files and firmware payloads. The CRC is stored big-endian.
    /// </summary>
    public static class Checksum
    {
        private static ushort Update(ushort crc, byte value)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            return crc;
        }

        public static ushort Compute(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte value in data)
                crc = Update(crc, value);
            return crc;
        }

        /// <summary>
        /// CRC of count bytes from offset; the stream is left after the last byte read.
        /// </summary>
        public static ushort Compute(Stream stream, long offset, long count)
        {
            ushort crc = 0xFFFF;
            stream.Position = offset;
            for (long i = 0; i < count; i++)
                crc = Update(crc, (byte)stream.ReadByte());
            return crc;
        }

        /// <summary>
        /// True when the last two bytes are the big-endian CRC of the bytes before them.
        /// </summary>
        public static bool EndsWithOwnCrc(byte[] data)
        {
            if (data.Length < 2)
                return false;
            ushort crc = Compute(new MemoryStream(data), 0, data.Length - 2);
            return crc == (ushort)(data[data.Length - 2] << 8 | data[data.Length - 1]);
        }
    }

    /// <summary>
    /// Table CRC-32 over a reflected polynomial, with the final inversion.
    /// </summary>
    public static class Crc32
    {
        public static uint Compute(uint polynomial, uint seed, byte[] data)
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint entry = i;
                for (int bit = 0; bit < 8; bit++)
                    entry = (entry & 1) != 0 ? (entry >> 1) ^ polynomial : entry >> 1;
                table[i] = entry;
            }
            uint crc = seed;
            foreach (byte value in data)
                crc = (crc >> 8) ^ table[(crc ^ value) & 0xFF];
            return ~crc;
        }
    }
}
