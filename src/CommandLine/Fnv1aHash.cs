namespace CommandLine
{
    using System;

    /// <summary>
    /// Provides unsigned hashing support on strings.
    /// </summary>
    internal sealed class Fnv1aHash
    {
        /// <summary>
        /// Returns an unsigned 32 bit integer hash of an input string.
        /// </summary>
        /// <param name="str">String to Hash.</param>
        /// <returns>Returns an unsigned integer</returns>
        internal static UInt32 ComputeHash(string str)
        {
            // A null string hashes to 0, while an empty string gives the offset basis 2166136261.
            UInt32 hash = 0;

            if (str != null)
            {
                // FNV-1a 32-bit hash
                hash = 2166136261;

                for (int i = 0; i < str.Length; i++)
                {
                    // Each UTF-16 code unit is XORed in whole, not byte by byte, and unchecked
                    // allows the multiply to wrap modulo 2^32.
                    hash = unchecked((((uint)str[i]) ^ hash) * 16777619);
                }
            }

            return hash;
        }
    }
}
