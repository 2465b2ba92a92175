/*
 * Turns a byte payload into a protected file and back. On writing, the payload can be prefixed
 * with a file ID and a CR LF pair and can be zlib-compressed; then each byte is XORed with a
 * cycling key byte and a fresh random mask byte, and the mask/encoded pairs are placed between a
 * 48-byte header and a 2-byte CRC. Reading reverses this: it checks total length and CRC first,
 * then removes masks and key, decompresses when the header says so, and strips or adopts the file
 * ID. Both directions read key, file ID and flags from instance state, so the setters must run
 * before any protect or unprotect call. Each unprotect call also rewrites the key length and the
 * validity flag, and in passive mode the stored file ID.
 */
using Core;
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Calendar
{
    public class FileProtector
    {
        /// <summary>
        /// VERSION and PROTECTOR_ID are written into every header; neither read path compares them
        /// against the file.
        /// </summary>
        private const uint VERSION = 0x100;
        private const uint PROTECTOR_ID = 705;
        /// <summary>
        /// Key length in effect for the latest unprotect call, taken from the key storage or the
        /// raw key; the protect path uses a local instead.
        /// </summary>
        private int _keyLength = 0;
        private bool _isDataCompressed;
        private bool _decompressWithoutKey;
        private bool _useFileId;
        /// <summary>
        /// When set, unprotecting takes the file ID found in the file instead of comparing it
        /// against _fileID.
        /// </summary>
        private bool _passiveFileId;
        /// <summary>
        /// Outcome of the latest unprotect call's file ID check; it is true whenever file IDs are
        /// off or passive mode is on.
        /// </summary>
        private bool _isValidKeyFile;

        /// <summary>
        /// Raw key bytes, used directly as the XOR key, or loaded into SingleKeyStorage when the ck
        /// argument is true.
        /// </summary>
        private byte[] _cryptKey = new byte[] { };
        /// <summary>
        /// ID bytes placed ahead of the payload when _useFileId is set; its length goes into the
        /// header even when it is not.
        /// </summary>
        private byte[] _fileID = new byte[] { };

        public FileProtector() { }

        public void SetCryptKey(string s)
        {
            // Converts the text through HexCodec using the ISO-8859-1 encoding.
            _cryptKey = HexCodec.EncodeText(s, Encoding.GetEncoding("iso-8859-1"));
        }

        public void SetCryptKey(byte[] s)
        {
            // Copies the array so later changes by the caller do not alter the key.
            _cryptKey = new byte[s.Length];
            Array.Copy(s, _cryptKey, s.Length);
        }

        public void SetFileId(string s)
        {
            _fileID = HexCodec.GetUtf8Bytes(s);
        }

        public string GetFileId()
        {
            // After a passive-mode unprotect this returns the ID that was read from the file.
            return HexCodec.BytesToString(_fileID);
        }

        public void SetUseFileId(bool b)
        {
            _useFileId = b;
        }

        public void SetDataCompressed(bool b)
        {
            _isDataCompressed = b;
        }                   

        public void SetDecompressWithoutKey(bool b)
        {
            // When set, the byte-array unprotect path runs a second zlib decompression on the
            // payload left after the file ID is removed.
            _decompressWithoutKey = b;
        }

        public void SetPassiveFileId(bool b)
        {
            _passiveFileId = b;
        }

        public bool IsValidKeyFile()
        {
            // Only meaningful after an unprotect call, which sets it.
            return _isValidKeyFile;
        }

        public void ProtectStream(MemoryStream ms, string outFileName, bool ck)
        {
            // ToArray takes the whole buffer regardless of the stream's current Position.
            this.WriteProtectedFile(ms.ToArray(), outFileName, ck);
        }

        public void ProtectFile(string inFileName, string outFileName)
        {
            this.ProtectFile(inFileName, outFileName, false);
        }

        public void ProtectFile(string inFileName, string outFileName, bool ck)
        {
            byte[] data = null;
            try
            {
                data = File.ReadAllBytes(inFileName);
            }
            catch(Exception e)
            {
                // Read failures become an IOException carrying only the original message.
                throw new IOException(e.Message);
            }
            this.WriteProtectedFile(data, outFileName, ck);
        }

        public void WriteProtectedFile(byte[] inData, string outFileName, bool ck)
        {
            // so first collects the plain record (ID, CR LF, data), then is cleared and reused for
            // the output file image.
            List<byte> so = new List<byte>();

            if(_useFileId)
            {
                foreach (byte bi in this._fileID)
                    so.Add(bi);
                // CR LF separates the ID from the data; the read paths skip exactly these two
                // bytes after fileIdSize.
                so.Add(0x0D);
                so.Add(0x0A);

                foreach (byte bi in inData)
                    so.Add(bi);

                // Compression covers the ID and separator together, so a reader must decompress
                // before it can find the ID.
                if (this._isDataCompressed)
                    inData = ZlibHelper.Compress(so.ToArray());
                else
                    inData = so.ToArray();
            }
            else if(this._isDataCompressed)
            { 
                inData = ZlibHelper.Compress(inData);
            }

            // dataSize is the length after compression, which is the number of mask/encoded pairs
            // that will follow; fileIdSize is recorded even when IDs are not used.
            ProtectionHeader header = new ProtectionHeader(PROTECTOR_ID, VERSION, Convert.ToUInt32(inData.Length), this._isDataCompressed, Convert.ToUInt32(this._fileID.Length));
            byte[] hdrBa = header.ToBytes();

            so.Clear();
            foreach (byte bi in hdrBa)
                so.Add(bi);

            // The masks need not be reproducible, because each one is stored beside the byte it
            // covers.
            Random rn = new Random();
            int locKeyLength = 0;
            SingleKeyStorage keyStorage = null;
            // With ck the key bytes come from a SingleKeyStorage loaded from _cryptKey, and its
            // reported length sets the cycle.
            if (ck)
            {
                keyStorage = new SingleKeyStorage();
                keyStorage.Load(this._cryptKey);
                locKeyLength = keyStorage.GetLength();
            }
            else
            {
                locKeyLength = this._cryptKey.Length;
            }
            int kP = 0;
            for (int i = 0; i < inData.Length; i++)
            {
                // The index wraps so the key repeats; with a 3-byte key, payload bytes 0 to 5 use
                // key positions 0,1,2,0,1,2.
                if (kP == locKeyLength)
                    kP = 0;

                byte xor3 = 0xFF;
                if (ck)
                    xor3 = keyStorage.GetByte(kP);
                else
                    xor3 = this._cryptKey[kP];
                kP++;

                // Each output pair is the mask, then data XOR key XOR mask. Example: data 0x41,
                // key byte 0x10, mask 0x07 gives 0x41^0x10=0x51, then 0x51^0x07=0x56, so 0x07,0x56
                // is written.
                byte enc = (byte)(inData[i] ^ xor3);
                byte xor2 = (byte)rn.Next(256);
                enc ^= xor2;
                so.Add(xor2);
                so.Add(enc);
            }
            // The CRC covers the header and every pair, which is everything except its own two
            // bytes.
            ushort crc = Checksum.Compute(so.ToArray());
            byte[] crcBytes = BitConverter.GetBytes(crc);
            // The two CRC bytes go out in reversed BitConverter order; UnprotectToStream reads
            // them back into cc[1] and then cc[0] to match.
            so.Add(crcBytes[1]);
            so.Add(crcBytes[0]);

            FileStream sf = null;
            BinaryWriter wr = null;
            try
            {
                // FileMode.Create replaces an existing output file.
                sf = new FileStream(outFileName, FileMode.Create);
                wr = new BinaryWriter(sf);
                foreach (byte bi in so)
                    wr.Write(bi);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }
            finally
            {
                // Closing the writer also closes the underlying stream; the separate close of sf
                // covers a writer that was never created.
                if (wr != null)
                    wr.Close();
                if (sf != null)
                    sf.Close();
            }
        }

        public byte[] Unprotect(string inFileName, bool ck)
        {
            byte[] cw = null;
            try
            {
                cw = File.ReadAllBytes(inFileName);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }

            return this.Unprotect(cw, ck);
        }

        public byte[] Unprotect(byte[] inData, bool ck)
        {
            return this.Unprotect(inData, ck, false);
        }

        public byte[] Unprotect(byte[] inData, bool ck, bool iF)
        {
            // 50 is the 48-byte header plus the 2-byte CRC, the size of a file with an empty
            // payload.
            if (inData.Length < 50)
                throw new ProtectionException("Invalid file size!");
            byte[] hdrBa = new byte[48];
            ProtectionHeader hdr = new ProtectionHeader();
            Array.Copy(inData, hdrBa, hdrBa.Length);
            hdr.FromBytes(hdrBa);
            // Total size must be header + 2 bytes per payload byte + CRC; for a 10-byte payload
            // that is 48 + 20 + 2 = 70.
            if (((hdr.dataSize * 2) + hdrBa.Length  + 2) != inData.Length)
                throw new ProtectionException("Invalid file size!");
            // The CRC is checked before any key is applied, so a damaged file fails here rather
            // than being decoded.
            if (!Checksum.EndsWithOwnCrc(inData))
                throw new ProtectionException("Invalid CRC!");

            int cr = 0;
            int h = 0;
            SingleKeyStorage keyStorage = null;
            if (ck)
            {
                keyStorage = new SingleKeyStorage();
                keyStorage.Load(this._cryptKey);
                this._keyLength = keyStorage.GetLength();
            }
            else
            {
                this._keyLength = this._cryptKey.Length;
            }
            h = 0;
            cr = hdrBa.Length;
            int cP = 0;
            byte[] dec = new byte[hdr.dataSize];
            byte tmp;
            byte xor;
            byte xor3;
            while(h < hdr.dataSize)
            {
                tmp = inData[cr];
                xor = inData[cr + 1];
                // XOR of the stored pair cancels the mask and leaves data XOR key (0x07^0x56=0x51,
                // then 0x51^0x10=0x41). The key index advances exactly as in WriteProtectedFile,
                // so the same key and ck choice are needed to recover the data.
                xor = (byte)(tmp ^ xor);

                if (cP == this._keyLength)
                    cP = 0;

                xor3 = 0xFF;
                if (ck)
                    xor3 = keyStorage.GetByte(cP);
                else
                    xor3 = this._cryptKey[cP];
                cP++;

                dec[h] = (byte)(xor ^ xor3);
                h++;
                cr += 2;
            }
            // Only the header flag decides decompression here; the instance's compression setting
            // is not consulted.
            if(hdr.dataCompressed == 1)
            {
                try
                {
                    dec = ZlibHelper.Decompress(dec);
                }
                catch(Exception)
                {
                    throw new ProtectionException("Error in decompression!");
                }
            }
            // The ID sits at the start of the decoded, decompressed payload and is fileIdSize
            // bytes long.
            if(_useFileId)
            {
                byte[] current_key_file_id = new byte[hdr.fileIdSize];
                Array.Copy(dec, 0, current_key_file_id, 0, hdr.fileIdSize);
                string scurID = HexCodec.BytesToString(current_key_file_id);

                // Passive mode adopts the file's ID as this instance's own, so GetFileId returns
                // it afterwards.
                if (_passiveFileId)
                {
                    this._fileID = new byte[current_key_file_id.Length];
                    h = 0;
                    foreach (byte bi in current_key_file_id)
                    {
                        this._fileID[h] = bi;
                        h++;
                    }

                    _isValidKeyFile = true;
                }
                else
                {
                    // IDs are compared in their HexCodec string form; on a mismatch the payload is
                    // still returned, and only IsValidKeyFile reports it.
                    if (String.Compare(scurID, HexCodec.BytesToString(this._fileID)) == 0)
                        _isValidKeyFile = true;
                    else
                        _isValidKeyFile = false;
                }
                // Skips the ID plus the CR LF pair written after it.
                h = (int)(hdr.fileIdSize + 2);
            }
            else
            {
                _isValidKeyFile = true;
                h = 0;
            }

            // With IDs off, h is 0 and the whole payload is copied.
            byte[] result = new byte[(dec.Length) - h];
            Array.Copy(dec, h, result, 0, dec.Length - h);
            if (this._decompressWithoutKey)
            {
                try
                {
                    result = ZlibHelper.Decompress(result);
                }
                catch (Exception)
                {
                    throw new ProtectionException("Error in decompression!");
                }
            }
            return result;
        }

        public void UnprotectToFile(string inFileName, string outFileName, bool ck)
        {
            // Decoding finishes in memory before the output file is opened, so a failed check
            // leaves outFileName untouched.
            byte[] cw = this.Unprotect(inFileName, ck);

            FileStream sf = null;
            BinaryWriter wr = null;
            try
            {
                sf = new FileStream(outFileName, FileMode.Create);
                wr = new BinaryWriter(sf);
                foreach (byte bi in cw)
                    wr.Write(bi);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }
            finally
            {
                if (wr != null)
                    wr.Close();
                if (sf != null)
                    sf.Close();
            }
        }

        public void UnprotectToStream(string inFileName, ref MemoryStream outms, bool ck)
        {
            // FileShare.Read lets other readers keep the input open, and the finally block closes
            // it even if decoding throws.
            FileStream fs = new FileStream(inFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                this.UnprotectToStream(fs, ref outms, ck);
            }
            finally
            {
                fs.Close();
            }
        }

        public void UnprotectToStream(Stream fs, ref MemoryStream outms, bool ck)
        {
            MemoryStream ms = new MemoryStream();
            // Same 48 + 2 minimum as the byte-array path; the stream must support Length and
            // Position.
            if (fs.Length < 50)
                throw new ProtectionException("Invalid file size!");

            // CRC CONTROL
            ushort crc = Checksum.Compute(fs, 0, fs.Length - 2);
            // The checksum covers every byte except the last two. Those two are read in file order
            // into cc[1] and then cc[0], which undoes the reversed order used when writing.
            fs.Position = fs.Length - 2;
            byte[] cc = new byte[2];
            fs.Read(cc, 1, 1);
            fs.Read(cc, 0, 1);
            if (BitConverter.ToUInt16(cc, 0) != crc)
                throw new ProtectionException("Invalid CRC!");            
            // CRC CONTROL

            fs.Position = 0;
            byte[] hdrBa = new byte[48];
            ProtectionHeader hdr = new ProtectionHeader();
            fs.Read(hdrBa, 0, hdrBa.Length);
            // ReadHeader marshals the 48 bytes straight into the struct, so reserved fields come
            // from the file here, unlike FromBytes, which zeroes them.
            hdr = ReadHeader(hdrBa);
            // Same size rule as the byte-array path, checked against the stream length.
            if (((hdr.dataSize * 2) + hdrBa.Length + 2) != fs.Length)
                throw new ProtectionException("Invalid file size!");

            int cr = 0;
            int h = 0;
            SingleKeyStorage keyStorage = null;
            if (ck)
            {
                keyStorage = new SingleKeyStorage();
                keyStorage.Load(this._cryptKey);
                this._keyLength = keyStorage.GetLength();
            }
            else
            {
                this._keyLength = this._cryptKey.Length;
            }
            byte[] maskByte = new byte[1];
            byte[] dataByte = new byte[1];
            h = 0;
            cr = hdrBa.Length;
            int cP = 0;
            byte xor3;
            MemoryStream mss = new MemoryStream();
            // Each pair is read as a mask byte and then a data byte, starting right after the
            // header; the decoded bytes collect in mss.
            while (h < hdr.dataSize)
            {
                fs.Read(maskByte, 0, 1);
                fs.Read(dataByte, 0, 1);

                dataByte[0] = (byte)(dataByte[0] ^ maskByte[0]);

                if (cP == this._keyLength)
                    cP = 0;

                xor3 = 0xFF;
                if (ck)
                    xor3 = keyStorage.GetByte(cP);
                else
                    xor3 = this._cryptKey[cP];

                cP++;

                mss.WriteByte((byte)(dataByte[0] ^ xor3));

                h++;
                cr += 2;
            }

            mss.Position = 0;
            // Here decompression needs both the header flag and SetDataCompressed(true); otherwise
            // the decoded bytes are used as they are.
            if (hdr.dataCompressed == 1 && this._isDataCompressed)
            {
                try
                {
                    ms = ZlibHelper.Decompress(mss);
                }
                catch (Exception)
                {
                    // Both streams are closed before the failure is reported.
                    mss.Close();
                    ms.Close();
                    throw new ProtectionException("Error in decompression!");
                }
            }
            else
            {
                ms = mss;
            }            

            ms.Position = 0;
            if (_useFileId)
            {
                byte[] current_key_file_id = new byte[hdr.fileIdSize];
                // Reads the ID, then drops the two separator bytes with ReadByte, leaving ms
                // positioned at the data.
                ms.Read(current_key_file_id, 0, (int) hdr.fileIdSize);
                ms.ReadByte();
                ms.ReadByte();
                string scurID = HexCodec.BytesToString(current_key_file_id);

                if (_passiveFileId)
                {
                    this._fileID = new byte[current_key_file_id.Length];
                    h = 0;
                    foreach (byte bi in current_key_file_id)
                    {
                        this._fileID[h] = bi;
                        h++;
                    }

                    _isValidKeyFile = true;
                }
                else
                {
                    if (String.Compare(scurID, HexCodec.BytesToString(this._fileID)) == 0)
                        _isValidKeyFile = true;
                    else
                        _isValidKeyFile = false;
                }
            }
            else
            {
                _isValidKeyFile = true;
            }
            // Whatever remains in ms after the ID is appended to outms in chunks of up to 255
            // bytes, at outms's current position; the SetDecompressWithoutKey step is not applied
            // on this path.
            byte[] dt = new byte[255];
            int cm;
            while ((cm = ms.Read(dt, 0, dt.Length)) != 0)
            {
                outms.Write(dt, 0, cm);
            }

            ms.Close();
            mss.Close();
        }

        // Hdr

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ProtectionHeader
        {
            /// <summary>
            /// Sequential layout with Pack = 1 places the twelve uint fields at 4-byte steps with
            /// no padding, 48 bytes in all, matching the offsets ToBytes and FromBytes use.
            /// </summary>
            public uint ProtectorId;
            public uint version;
            public uint dataSize;
            public uint dataCompressed;
            public uint fileIdSize;
            /// <summary>
            /// Reserved fields are always set to zero by the constructor, and ToBytes does not
            /// serialize them.
            /// </summary>
            public uint reserv3;
            public uint reserv4;
            public uint reserv5;
            public uint reserv6;
            public uint reserv7;
            public uint reserv8;
            public uint reserv9;

            public ProtectionHeader(uint PId, uint ver, uint dS, bool dc, uint fIdSz)
            {
                this.ProtectorId = PId;
                this.version = ver;
                this.dataSize = dS;
                if (dc)
                    this.dataCompressed = 1;
                else
                    this.dataCompressed = 0;                

                this.fileIdSize = fIdSz;
                this.reserv3 = 0;
                this.reserv4 = 0;
                this.reserv5 = 0;
                this.reserv6 = 0;
                this.reserv7 = 0;
                this.reserv8 = 0;
                this.reserv9 = 0;
            }

            public byte[] ToBytes()
            {
                // Only the first five fields are serialized, in host byte order through
                // BitConverter; bytes 20 to 47 stay zero.
                byte[] so = new byte[48];
                Array.Copy(BitConverter.GetBytes(this.ProtectorId), 0, so, 0, BitConverter.GetBytes(this.ProtectorId).Length);
                Array.Copy(BitConverter.GetBytes(this.version), 0, so, 4, BitConverter.GetBytes(this.version).Length);
                Array.Copy(BitConverter.GetBytes(this.dataSize), 0, so, 8, BitConverter.GetBytes(this.dataSize).Length);
                Array.Copy(BitConverter.GetBytes(this.dataCompressed), 0, so, 12, BitConverter.GetBytes(this.dataCompressed).Length);                
                Array.Copy(BitConverter.GetBytes(this.fileIdSize), 0, so, 16, BitConverter.GetBytes(this.fileIdSize).Length);
                return so;
            }

            public void FromBytes(byte[] so)
            {
                byte[] crb = new byte[4];
                // Reads back the five fields at offsets 0, 4, 8, 12 and 16; the reserved words are
                // reset to zero rather than read.
                Array.Copy(so, 0, crb, 0, 4);
                this.ProtectorId = BitConverter.ToUInt32(crb, 0);
                Array.Copy(so, 4, crb, 0, 4);
                this.version = BitConverter.ToUInt32(crb, 0);
                Array.Copy(so, 8, crb, 0, 4);
                this.dataSize = BitConverter.ToUInt32(crb, 0);
                Array.Copy(so, 12, crb, 0, 4);
                this.dataCompressed = BitConverter.ToUInt32(crb, 0);
                Array.Copy(so, 16, crb, 0, 4);
                this.fileIdSize = BitConverter.ToUInt32(crb, 0);
                this.reserv3 = 0;
                this.reserv4 = 0;
                this.reserv5 = 0;
                this.reserv6 = 0;
                this.reserv7 = 0;
                this.reserv8 = 0;
                this.reserv9 = 0;
            }            
        }

        private static FileProtector.ProtectionHeader ReadHeader(byte[] data)
        {
            ProtectionHeader header = new ProtectionHeader();
            // Marshal.SizeOf gives 48 for this layout, so data must hold at least 48 bytes.
            int size = Marshal.SizeOf(header);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(data, 0, ptr, size);
            header = (ProtectionHeader)Marshal.PtrToStructure(ptr, header.GetType());
            // Frees the unmanaged buffer once the struct has been copied out of it.
            Marshal.FreeHGlobal(ptr);
            return header;
        }

        public class ProtectionException : ApplicationException
        {
            /// <summary>
            /// Raised for size, CRC and decompression failures, separate from the IOException used
            /// for file access.
            /// </summary>
            public ProtectionException(string message) : base(message) { }
        }
    }
}
