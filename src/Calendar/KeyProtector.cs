/*
 * Base for schemes that hold a key in an encoded form: StoreKey encodes and returns the stored
 * length, LoadKey accepts stored data, and GetByte and GetLength read the plain key back.
 */
using System.Security.Cryptography;

namespace Calendar
{
    public abstract class KeyProtector
    {
        protected byte[] _encryptedKey = new byte[0];

        public abstract byte GetByte(int index);

        public abstract ushort StoreKey(byte[] key);

        public abstract int GetLength();

        public abstract void LoadKey(byte[] data);

        /// <summary>
        /// Returns and replaces the array itself, not a copy.
        /// </summary>
        public byte[] EncryptedKey
        {
            get
            {
                return _encryptedKey;
            }
            set
            {
                _encryptedKey = value;
            }
        }
    }
}
