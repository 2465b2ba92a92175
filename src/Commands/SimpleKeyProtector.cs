/*
 * Encodes a key by interleaving: even slots hold bytes taken from the end XORed with 0x65, and odd
 * slots hold bytes from the front XORed with 0x36. For key ABCD the stored form is D^0x65, A^0x36,
 * C^0x65, B^0x36, so GetByte(0) reads slot 1 and GetByte(3) reads slot 0.
 */
using Calendar;

namespace Commands
{
    public class SimpleKeyProtector : KeyProtector
    {
        public override void LoadKey(byte[] data)
        {
            _encryptedKey = new byte[data.Length];
            System.Array.Copy(data, _encryptedKey, data.Length);
        }

        public override byte GetByte(int index)
        {
            if (index >= _encryptedKey.Length / 2)
            {
                return (byte)(_encryptedKey[2 * (_encryptedKey.Length - 1 - index)] ^ 0x65);
            }
            return (byte)(_encryptedKey[2 * index + 1] ^ 0x36);
        }

        public override ushort StoreKey(byte[] key)
        {
            _encryptedKey = new byte[key.Length];
            int front = 0;
            int back = key.Length - 1;
            for (int i = 0; i < key.Length; i += 2)
            {
                _encryptedKey[i] = (byte)(key[back] ^ 0x65);
                if (i < key.Length - 1)
                {
                    _encryptedKey[i + 1] = (byte)(key[front] ^ 0x36);
                }
                back--;
                front++;
            }
            return (ushort)_encryptedKey.Length;
        }

        /// <summary>
        /// The encoding keeps the size, so the stored length equals the key length.
        /// </summary>
        public override int GetLength()
        {
            return _encryptedKey.Length;
        }
    }
}
