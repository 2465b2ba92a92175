/*
 * Compresses and decompresses data in the zlib format through the Ionic.Zlib ZlibStream, either as
 * whole buffers or by reading from a stream.
 */
using System.IO;
using Ionic.Zlib;

namespace Calendar
{
    /// <summary>
    /// zlib (RFC 1950) compression of protected file contents.
    /// </summary>
    public static class ZlibHelper
    {
        public static byte[] Compress(byte[] data)
        {
            return ZlibStream.CompressBuffer(data);
        }

        public static byte[] Decompress(byte[] data)
        {
            return ZlibStream.UncompressBuffer(data);
        }

        public static MemoryStream Decompress(Stream data)
        {
            MemoryStream result = new MemoryStream();
            // The true argument leaves the source stream open after the ZlibStream is disposed.
            // The result comes back positioned at its end, so reset Position before reading it.
            using (ZlibStream zlib = new ZlibStream(data, CompressionMode.Decompress, true))
                zlib.CopyTo(result);
            return result;
        }
    }
}
