/*
 * Wraps a key in a 5-byte header followed by the output of a KeyProtector chosen by algorithm, and
 * reads it back. Header byte 0 holds a check nibble and the algorithm code, and bytes 3 and 4 hold
 * the body length in BitConverter byte order. Bytes 1 and 2 are written as zero and ignored on
 * load. Load or Serialize must run before GetLength or GetByte, which forward to the protector.
 */
using System;
using Commands;

namespace Calendar
{
    public class SingleKeyStorage
    {
        private CipherAlgorithm _algorithm;

        private KeyProtector _keyProtector;

        public SingleKeyStorage()
        {
        }

        /// <summary>
        /// A null argument returns and leaves the previous protector in place; data shorter than 5
        /// plus the stored length makes Array.Copy throw.
        /// </summary>
        public void Load(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            byte check = (byte)(data[0] >> 4);
            byte algorithm = (byte)(data[0] & 0xF);
            // The high nibble must cancel the low one mod 16, so a code of 1 needs byte 0xF1,
            // since 15 + 1 = 16.
            if (((check + algorithm) & 0xF) != 0)
            {
                throw new ArgumentException("Wrong single key storage format!");
            }
            _algorithm = (CipherAlgorithm)algorithm;

            ushort length = BitConverter.ToUInt16(new byte[2] { data[3], data[4] }, 0);
            byte[] keyData = new byte[length];
            Array.Copy(data, 5, keyData, 0, length);
            switch (_algorithm)
            {
                case CipherAlgorithm.DESAlgorithm:
                    _keyProtector = new DesKeyProtector();
                    break;
                case CipherAlgorithm.SimpleAlgorithm:
                    _keyProtector = new SimpleKeyProtector();
                    break;
                default:
                    throw new ArgumentException("Wrong single key storage format!");
            }
            _keyProtector.LoadKey(keyData);
        }

        public int GetLength()
        {
            return _keyProtector.GetLength();
        }

        public byte GetByte(int index)
        {
            return _keyProtector.GetByte(index);
        }

        public byte[] Serialize(CipherAlgorithm algorithm, byte[] key)
        {
            byte[] result = null;
            byte[] header = new byte[5];
            switch (algorithm)
            {
                case CipherAlgorithm.DESAlgorithm:
                    _keyProtector = new DesKeyProtector();
                    break;
                case CipherAlgorithm.SimpleAlgorithm:
                    _keyProtector = new SimpleKeyProtector();
                    break;
                default:
                    throw new ArgumentException("Wrong single key storage format!");
            }
            ushort length = _keyProtector.StoreKey(key);
            result = new byte[length + header.Length];
            // Shifting the negated code and keeping the low byte yields that check nibble: for
            // code 1, -1 << 4 truncates to 0xF0, and ORing in 1 gives 0xF1.
            header[0] = (byte)((byte)(-(int)algorithm << 4) | ((int)algorithm & 0xF));
            header[1] = 0;
            header[2] = 0;
            header[3] = BitConverter.GetBytes(length)[0];
            header[4] = BitConverter.GetBytes(length)[1];
            header.CopyTo(result, 0);
            _keyProtector.EncryptedKey.CopyTo(result, header.Length);
            return result;
        }
    }
}
