/*
 * Encrypts and decrypts by XORing data with an AES keystream built from single-block encryptions.
 * Each message first derives a 16-byte nonce: the IV XORed with the message counter's bytes, then
 * encrypted under the aux key for that direction. Each keystream block is that nonce XORed with
 * the block index, encrypted under the crypto key, so encryption and decryption run the same code.
 * Set the crypto key and the matching aux key before BeginEncryptMessage or BeginDecryptMessage.
 * Those methods reset the block index, and later EncryptBlocks or DecryptBlocks calls continue
 * from it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Calendar
{
    public class AesCtrCipher
    {
        private const int NBITS = 128;

        private const int BLOCK_SIZE_BITS = 128;

        private const int NMCBITS = 32;

        private const int NBYTES = 16;

        private byte[] _decryptAuxKey;

        private byte[] _encryptAuxKey;

        private uint _msgCounter;

        private byte[] _msgNonce = new byte[16];

        private byte[] _IV = new byte[16];

        private byte[] _aesCryptoKey;

        private int _blockCount;

        /// <summary>
        /// A single instance fixed to 128-bit blocks and keys, ECB and no padding, so each call
        /// encrypts exactly one 16-byte block under whatever key is passed.
        /// </summary>
        private RijndaelManaged _aesCipher;

        private readonly byte[] CRYPT_STATIC_DATA = new byte[16]
        {
            99, 124, 119, 123, 242, 107, 111, 197, 48, 1,
            103, 43, 254, 215, 171, 118
        };

        public AesCtrCipher()
        {
            _aesCipher = new RijndaelManaged();
            _aesCipher.BlockSize = BLOCK_SIZE_BITS;
            _aesCipher.KeySize = 128;
            _aesCipher.Mode = CipherMode.ECB;
            _aesCipher.Padding = PaddingMode.None;
            // Copies this table into the IV; SetIV or SetKeyAndIV can overwrite it later.
            SetIV(CRYPT_STATIC_DATA);
        }

        /// <summary>
        /// Always allocates 16 bytes, so a shorter key is zero-padded and a longer one truncated;
        /// for example, a 10-byte key leaves bytes 10 to 15 at zero.
        /// </summary>
        public void SetCryptoKey(byte[] key)
        {
            _aesCryptoKey = new byte[16];
            for (int i = 0; i < key.Length && i < _aesCryptoKey.Length; i++)
            {
                _aesCryptoKey[i] = key[i];
            }
        }

        /// <summary>
        /// Unlike the key setters, keeps the existing array, so an IV shorter than 16 bytes
        /// replaces only the leading bytes and the rest keep their previous values.
        /// </summary>
        public void SetIV(byte[] iv)
        {
            for (int i = 0; i < iv.Length && i < _IV.Length; i++)
            {
                _IV[i] = iv[i];
            }
        }

        public void SetDecryptAuxKey(byte[] key)
        {
            _decryptAuxKey = new byte[16];
            for (int i = 0; i < key.Length && i < _decryptAuxKey.Length; i++)
            {
                _decryptAuxKey[i] = key[i];
            }
        }

        public void SetEncryptAuxKey(byte[] key)
        {
            _encryptAuxKey = new byte[16];
            for (int i = 0; i < key.Length && i < _encryptAuxKey.Length; i++)
            {
                _encryptAuxKey[i] = key[i];
            }
        }

        public void SetKeyAndIV(byte[] key, byte[] iv)
        {
            SetCryptoKey(key);
            SetIV(iv);
        }

        /// <summary>
        /// Uses a separate Rijndael instance to produce a random 16-byte key and IV; this object's
        /// state is untouched until they are passed to SetKeyAndIV.
        /// </summary>
        public void GenerateKeyAndIV(out byte[] key, out byte[] iv)
        {
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.BlockSize = BLOCK_SIZE_BITS;
            rijndaelManaged.KeySize = 128;
            rijndaelManaged.Mode = CipherMode.CFB;
            rijndaelManaged.Padding = PaddingMode.PKCS7;
            rijndaelManaged.GenerateKey();
            rijndaelManaged.GenerateIV();
            key = rijndaelManaged.Key;
            iv = rijndaelManaged.IV;
        }

        /// <summary>
        /// Handles a whole message in one call, starting the keystream at block 0 for the given
        /// counter.
        /// </summary>
        public int DecryptMessage(uint counter, byte[] input, out byte[] output)
        {
            BeginDecryptMessage(counter);
            int result = DecryptBlocks(input, input.Length, out output);
            EndDecryption();
            return result;
        }

        public void BeginDecryptMessage(uint counter)
        {
            _msgCounter = counter;
            _blockCount = 0;
            ComputeNonce(_decryptAuxKey);
        }

        public int DecryptBlocks(byte[] input, int length, out byte[] output)
        {
            return ApplyKeystream(input, length, out output);
        }

        public void EndDecryption()
        {
        }

        public int EncryptMessage(uint counter, byte[] input, out byte[] output)
        {
            BeginEncryptMessage(counter);
            int result = EncryptBlocks(input, input.Length, out output);
            EndEncryption();
            return result;
        }

        public void BeginEncryptMessage(uint counter)
        {
            _msgCounter = counter;
            _blockCount = 0;
            ComputeNonce(_encryptAuxKey);
        }

        public int EncryptBlocks(byte[] input, int length, out byte[] output)
        {
            return ApplyKeystream(input, length, out output);
        }

        /// <summary>
        /// Produces one keystream block per 16 input bytes and XORs byte by byte. For example,
        /// length 20 uses blocks 0 and 1, discards the last 12 bytes of block 1, returns 20 and
        /// advances _blockCount by 2. Because unused bytes are dropped, a following call starts on
        /// a fresh block. Length 0 gives an empty array and no blocks, and length must not exceed
        /// input.Length.
        /// </summary>
        private int ApplyKeystream(byte[] input, int length, out byte[] output)
        {
            System.Collections.Generic.List<byte> list = new System.Collections.Generic.List<byte>();
            byte[] keystream = new byte[16];
            int index = 0;
            while (index < length)
            {
                GenerateKeystreamBlock((uint)_blockCount, out keystream);
                _blockCount++;
                foreach (byte b in keystream)
                {
                    if (index < length)
                    {
                        list.Add((byte)(input[index] ^ b));
                    }

                    index++;
                }
            }

            output = list.ToArray();
            return list.Count;
        }

        public void EndEncryption()
        {
        }

        private void ComputeNonce(byte[] auxKey)
        {
            DeriveBlock(_msgCounter, auxKey, _IV, out _msgNonce);
        }

        private void GenerateKeystreamBlock(uint blockIndex, out byte[] block)
        {
            DeriveBlock(blockIndex, _aesCryptoKey, _msgNonce, out block);
        }

        /// <summary>
        /// BitConverter gives the counter's four bytes in machine byte order, repeated across all
        /// 16 bytes; on a little-endian machine a counter of 1 XORs seed bytes 0, 4, 8 and 12 with
        /// 1 and leaves the others unchanged.
        /// </summary>
        private void DeriveBlock(uint counter, byte[] key, byte[] seed, out byte[] result)
        {
            result = new byte[16];
            byte i = 0;
            byte[] block = new byte[16];
            byte[] counterBytes = BitConverter.GetBytes(counter);
            for (i = 0; i < 16; i++)
            {
                block[i] = (byte)(seed[i] ^ counterBytes[i % 4]);
            }

            EncryptRaw(block, key, null, out result);
        }

        /// <summary>
        /// With padding off, the 16-byte block passed in comes back as exactly 16 encrypted bytes.
        /// </summary>
        private void EncryptRaw(byte[] data, byte[] key, byte[] iv, out byte[] result)
        {
            result = null;
            ICryptoTransform transform = _aesCipher.CreateEncryptor(key, iv);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(data, 0, data.Length);
                    cryptoStream.FlushFinalBlock();
                    result = memoryStream.ToArray();
                }
            }
        }
    }
}
