/*
 * Keeps a key as DES ciphertext together with the DES key and IV that decrypt it, and the
 * constructor draws a random key and IV. StoreKey builds a layout of 8 key bytes, 8 IV bytes, one
 * plain-length byte and then the ciphertext. LoadKey splits that layout back apart and opens a
 * decrypting stream. GetByte then reads plain bytes in order, reopening the stream from the start
 * when an earlier index is requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Calendar;

namespace Commands
{
    public class DesKeyProtector : KeyProtector
    {
        private CipherKey _kpd;

        private int position;

        private MemoryStream _msDecrypt;

        private CryptoStream _csDecrypt;

        public CipherKey ProtectorData
        {
            get
            {
                return _kpd;
            }
            set
            {
                _kpd = value;
            }
        }

        public DesKeyProtector()
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            _kpd.IV = des.IV;
            _kpd.key = des.Key;
        }

        /// <summary>
        /// LoadKey must run first to open the stream. From position 0, GetByte(3) reads four bytes
        /// and returns the last, and a later GetByte(1) reopens the stream and reads two. Past the
        /// end, Read fills nothing and 0 is returned.
        /// </summary>
        public override byte GetByte(int index)
        {
            byte result = 0;
            if (position > index)
            {
                ResetDecryptor();
            }

            while (position <= index)
            {
                result = ReadByte();
                position++;
            }

            return result;
        }

        /// <summary>
        /// The length byte keeps only the low 8 bits of key.Length. With the provider's default
        /// padding, a 16-byte key encrypts to 24 bytes, so the result is 8 + 8 + 1 + 24 = 41.
        /// Unlike LoadKey, this leaves the whole layout in _encryptedKey.
        /// </summary>
        public override ushort StoreKey(byte[] key)
        {
            byte[] encrypted = EncryptDes(key, _kpd.key, _kpd.IV);
            _encryptedKey = new byte[encrypted.Length + 17];
            _kpd.key.CopyTo(_encryptedKey, 0);
            _kpd.IV.CopyTo(_encryptedKey, 8);
            _encryptedKey[16] = (byte)key.Length;
            Array.Copy(encrypted, 0, _encryptedKey, 17, encrypted.Length);
            return (ushort)_encryptedKey.Length;
        }

        public byte ReadByte()
        {
            byte[] buffer = new byte[1];
            _csDecrypt.Read(buffer, 0, 1);
            return buffer[0];
        }

        private void ResetDecryptor()
        {
            _msDecrypt?.Close();

            _csDecrypt?.Close();

            position = 0;
            _msDecrypt = new MemoryStream(_encryptedKey);
            _csDecrypt = new CryptoStream(_msDecrypt, new DESCryptoServiceProvider().CreateDecryptor(_kpd.key, _kpd.IV), CryptoStreamMode.Read);
        }

        /// <summary>
        /// Returns the length byte read by LoadKey, not the ciphertext size.
        /// </summary>
        public override int GetLength()
        {
            return _kpd.length;
        }

        /// <summary>
        /// Prints the message and returns null if the provider raises CryptographicException.
        /// </summary>
        public static byte[] EncryptDes(byte[] data, byte[] key, byte[] iv)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, new DESCryptoServiceProvider().CreateEncryptor(key, iv), CryptoStreamMode.Write);
                cryptoStream.Write(data, 0, data.Length);
                cryptoStream.FlushFinalBlock();
                byte[] result = memoryStream.ToArray();
                cryptoStream.Close();
                memoryStream.Close();
                return result;
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Expects at least 17 bytes; afterwards _encryptedKey holds only the ciphertext that the
        /// decryptor reads.
        /// </summary>
        public override void LoadKey(byte[] data)
        {
            _kpd.key = new byte[8];
            Array.Copy(data, 0, _kpd.key, 0, 8);
            _kpd.IV = new byte[8];
            Array.Copy(data, 8, _kpd.IV, 0, 8);
            _kpd.length = data[16];
            _encryptedKey = new byte[data.Length - 17];
            Array.Copy(data, 17, _encryptedKey, 0, data.Length - 17);
            ResetDecryptor();
        }
    }
}
