/*
 * Tests firmware file protection, checksums, package files and the get command against temporary
 * files under a per-test directory. Protect writes the shared Payload as a protected file, and
 * Read opens it with a fresh reader whose flags mirror the writer's. Tests then copy, corrupt or
 * edit those files and assert the exact refusal message or exit code. WritePackage wraps a
 * protected file into a .pff that later package and get tests load, edit or extract. Dispose
 * clears file attributes before deleting, because one test leaves a read-only file behind.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Calendar;
using Xunit;
using ProtectionException = Calendar.FileProtector.ProtectionException;

namespace Flasher.Tests
{
    /// <summary>
    /// Protected firmware files, their CRC, and packages (.pff) with the get job.
    /// </summary>
    public class FileTests : IDisposable
    {
        private const string FileId = "FirmwarePkg:2_0_28";
        private static readonly byte[] TestKey = { 0x5A, 0x13, 0xC7, 0x08, 0x9E, 0x41, 0x2B };
        /// <summary>
        /// Protect and Read both take the key in this serialized storage form, not as the raw
        /// TestKey bytes.
        /// </summary>
        private static readonly byte[] Key = new SingleKeyStorage().Serialize(CipherAlgorithm.SimpleAlgorithm, TestKey);
        /// <summary>
        /// 600 deterministic bytes, e.g. index 40 gives 280 % 251 = 29; the payload is long enough
        /// to exercise compression.
        /// </summary>
        private static readonly byte[] Payload = Enumerable.Range(0, 600).Select(i => (byte)(i * 7 % 251)).ToArray();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own unique directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "flasher_files_" + Guid.NewGuid().ToString("N"));

        public FileTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            // Clears read-only flags first; a read-only file can make the recursive delete below
            // fail on Windows.
            foreach (string file in Directory.GetFiles(_dir, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes the payload under FileId with compression on; Read has to set the same file-id
        /// and compression flags to read it back.
        /// </summary>
        private string Protect(string name, byte[] key)
        {
            FileProtector protector = new FileProtector();
            protector.SetUseFileId(true);
            protector.SetDataCompressed(true);
            protector.SetFileId(FileId);
            protector.SetCryptKey(key);
            string path = Path.Combine(_dir, name);
            protector.WriteProtectedFile(Payload, path, true);
            return path;
        }

        /// <summary>
        /// Always writes to the same copy.bin, so each call overwrites the previous damaged copy.
        /// </summary>
        private string Save(byte[] data)
        {
            string path = Path.Combine(_dir, "copy.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>Reads with a fresh reader, by the byte[] path or the stream path.</summary>
        private static byte[] Read(bool stream, string path, out string id)
        {
            FileProtector reader = new FileProtector();
            reader.SetUseFileId(true);
            reader.SetDataCompressed(true);
            // Only the reader sets this flag; after reading, GetFileId returns the id stored by
            // Protect, as the first theory asserts.
            reader.SetPassiveFileId(true);
            reader.SetCryptKey(Key);
            byte[] data;
            if (stream)
            {
                MemoryStream ms = new MemoryStream();
                // The stream overload fills the MemoryStream passed by ref; ToArray then copies
                // out its whole content.
                reader.UnprotectToStream(path, ref ms, true);
                data = ms.ToArray();
            }
            else
                data = reader.Unprotect(path, true);
            id = reader.GetFileId();
            return data;
        }

        /// <summary>
        /// Fails the test if no ProtectionException is thrown; otherwise returns its message for an
        /// exact comparison.
        /// </summary>
        private static string Refusal(bool stream, string path)
            => Assert.Throws<ProtectionException>(() => Read(stream, path, out _)).Message;

        [Theory, InlineData(false), InlineData(true)]
        public void ProtectedFileReadsBackOnlyWithItsKey(bool stream)
        {
            string id;
            Assert.Equal(Payload, Read(stream, Protect("fw.bin", Key), out id));
            Assert.Equal(FileId, id);
            // Flipping bits in the first byte only gives a key that differs from Key in one byte
            // but otherwise has the same form.
            byte[] otherKey = (byte[])TestKey.Clone();
            otherKey[0] ^= 0x55;
            string foreign = Protect("other.bin", new SingleKeyStorage().Serialize(CipherAlgorithm.SimpleAlgorithm, otherKey));
            // The reader still uses Key, so the foreign file is read with the wrong key; the
            // refusal surfaces as the decompression error.
            Assert.Equal("Error in decompression!", Refusal(stream, foreign));
        }

        [Fact]
        public void StreamPathReadsReadOnlyFile()
        {
            string path = Protect("fw.bin", Key);
            // The stream path must open the file without write access; AsUnprivileged keeps root
            // from ignoring the read-only mode.
            File.SetAttributes(path, FileAttributes.ReadOnly);
            byte[] data = null;
            AsUnprivileged(() => data = Read(true, path, out _));
            Assert.Equal(Payload, data);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void DamagedFileIsRefused(bool stream)
        {
            byte[] good = File.ReadAllBytes(Protect("fw.bin", Key));
            byte[] flipped = (byte[])good.Clone();
            // A single flipped bit in the middle of the file changes its content under an
            // unchanged trailer, so the CRC check refuses it.
            flipped[flipped.Length / 2] ^= 0x01;
            Assert.Equal("Invalid CRC!", Refusal(stream, Save(flipped)));
            // The file is cut by one byte or grown by a zero byte; the test accepts either the
            // size or the CRC refusal for these.
            foreach (byte[] resized in new[] { good[..^1], [.. good, 0x00] })
                Assert.Contains(Refusal(stream, Save(resized)), new[] { "Invalid file size!", "Invalid CRC!" });
            // one more data pair under a correct CRC: only the header's size can refuse it
            byte[] body = [.. good[..^2], 0x12, 0x34];
            // body has the same length as good (two trailer bytes dropped, two data bytes added),
            // so with its new CRC the file is two bytes longer while its CRC is correct.
            ushort crc = Checksum.Compute(body);
            Assert.Equal("Invalid file size!", Refusal(stream, Save([.. body, (byte)(crc >> 8), (byte)crc])));
        }

        [Fact]
        public void ChecksumIsMcrf4xxWithBigEndianTrailer()
        {
            byte[] frame = { 0x00, 0x00, 0x2D, 0x00, 0x00, 0x00, 0x00, 0x00, 0x22, 0x3A, 0x01 };
            Assert.Equal(0xE618, Checksum.Compute(frame));
            // The stream overload takes offset 2 and length 11, skipping the two leading bytes and
            // the one trailing byte, so it checksums exactly frame.
            Assert.Equal(0xE618, Checksum.Compute(new MemoryStream([0xAA, 0xBB, .. frame, 0xCC]), 2, frame.Length));
            // The trailer is the high byte followed by the low byte, 0xE6 then 0x18; the swapped
            // order on the next line must fail.
            byte[] framed = [.. frame, 0xE6, 0x18];
            Assert.True(Checksum.EndsWithOwnCrc(framed));
            Assert.False(Checksum.EndsWithOwnCrc([.. frame, 0x18, 0xE6]));
            // A one-bit change in the content under the old trailer must also be rejected.
            framed[3] ^= 0x01;
            Assert.False(Checksum.EndsWithOwnCrc(framed));
        }

        /// <summary>
        /// Each call rewrites fw.bin through Protect and pkg.pff at the same path, so a second call
        /// replaces the package the first call returned.
        /// </summary>
        private string WritePackage()
        {
            List<IdentificationStep> none = new List<IdentificationStep>();
            ProductDescriptor product = new ProductDescriptor
            {
                productName = "Modem X", identificationMethods = none, inittransfer = none, prerun = none, postrun = none,
                attachmentid = "fw1", version = "2.0.28", attachment = Protect("fw.bin", Key), encryption = "0",
                expression = "", selectors = "eu,us",
            };
            string pff = Path.Combine(_dir, "pkg.pff");
            // The selectorsavailable header lists the selectors the product's own selectors field
            // refers to.
            new PackageFile().WritePackage(pff, new NameValueCollection { { "selectorsavailable", "eu,us" } }, new List<ProductDescriptor> { product });
            return pff;
        }

        /// <summary>
        /// Asserting the text is present keeps a replace that changes nothing from letting a test
        /// pass vacuously.
        /// </summary>
        private static void Edit(string pff, string from, string to)
        {
            string xml = File.ReadAllText(pff);
            Assert.Contains(from, xml);
            File.WriteAllText(pff, xml.Replace(from, to));
        }

        [Fact]
        public void PackageChecksumCoversOriginalAndVersionMustMatch()
        {
            string pff = WritePackage();
            PackageFile package = new PackageFile();
            package.LoadAndVerify(pff, out bool valid);
            Assert.True(valid);
            Assert.Equal(new[] { "fw1" }, package.ListAttachmentIds());

            // Renaming the product changes content the package checksum covers, so loading reports
            // invalid instead of throwing.
            Edit(pff, ">Modem X<", ">Modem Y<");
            new PackageFile().LoadAndVerify(pff, out valid);
            Assert.False(valid);

            // WritePackage returns the same pkg.pff path, so pff now names this fresh package with
            // only the minor version lowered, which throws rather than reporting invalid.
            Edit(WritePackage(), "<verminor>3<", "<verminor>2<");
            ApplicationException ex = Assert.Throws<ApplicationException>(() => new PackageFile().LoadAndVerify(pff, out _));
            Assert.Equal("Old version of pff file!", ex.Message);
        }

        [Fact]
        public void ProductsSharingAFileUnderTwoIdsGetBoth()
        {
            List<IdentificationStep> none = new List<IdentificationStep>();
            string fw = Protect("fw.bin", Key);
            List<ProductDescriptor> products = new List<ProductDescriptor>();
            // Both products point at the same protected file; the listing must give both ids in
            // order, not merge them.
            foreach (string id in new[] { "fw1", "fw2" })
                products.Add(new ProductDescriptor { productName = "Modem " + id, identificationMethods = none, inittransfer = none, prerun = none, postrun = none, attachmentid = id, version = "1", attachment = fw, encryption = "0", expression = "", selectors = "eu" });
            string pff = Path.Combine(_dir, "two.pff");
            new PackageFile().WritePackage(pff, new NameValueCollection { { "selectorsavailable", "eu" } }, products);
            PackageFile package = new PackageFile();
            package.LoadAndVerify(pff, out bool valid);
            Assert.True(valid);
            Assert.Equal(new[] { "fw1", "fw2" }, package.ListAttachmentIds());
        }

        [Fact]
        public void WildcardPatternsMatchTheWholeTextLiterally()
        {
            // The asterisks span the CR LF line breaks, so a whole multi-line reply can match.
            Assert.True(PackageFile.MatchesAnyPattern("SLFLOEM\r\nH8_ ok\r\n", "*H8_*"));
            // The bar separates alternatives; 2.0.28 matches the second one.
            Assert.True(PackageFile.MatchesAnyPattern("2.0.28", "1.9|2.0.*"));
            // Matching is against the whole text, so a pattern that is only a suffix fails.
            Assert.False(PackageFile.MatchesAnyPattern("XSPL0020", "SPL0020"));
            // The dot is a literal character, not a regex wildcard, so 2x0 fails.
            Assert.False(PackageFile.MatchesAnyPattern("2x0", "2.0"));
        }

        [Fact]
        public void NumbersTakeOnlyTheirBaseDigitsAndBytesDoNotOverflow()
        {
            int value = 0, consumed = 0;
            // The 0b prefix selects binary; the digit 2 is invalid there, so the strict parse
            // fails with value holding the 1 read before it.
            Assert.False(HexCodec.TryParseNumberStrict("0b12", ref value, ref consumed));
            Assert.Equal(1, value);
            // The lenient parse stops at the first non-digit: 12a yields 12 and success.
            Assert.True(HexCodec.TryParseNumber("12a", ref value, ref consumed));
            Assert.Equal(12, value);
            // -2 stored as INT8 gives its two's-complement byte 0xFE.
            Assert.Equal(new byte[] { 0xFE }, HexCodec.ParseValue("-2", HexCodec.DataType.INT8, out bool parsed));
            Assert.True(parsed);
            // 300 is outside 0..255 for UINT8, so parsed is false.
            HexCodec.ParseValue("300", HexCodec.DataType.UINT8, out parsed);
            Assert.False(parsed);
        }

        [Fact]
        public void AesCtrCipherDecryptsWhatItEncrypted()
        {
            AesCtrCipher cipher = new AesCtrCipher();
            cipher.SetCryptoKey(TestKey);
            cipher.SetEncryptAuxKey(Key);
            cipher.SetDecryptAuxKey(Key);
            // The same message number 7 is used for encryption and decryption; the ciphertext must
            // differ from the plaintext and decrypt back to it.
            cipher.EncryptMessage(7, Payload[..40], out byte[] sealedText);
            Assert.NotEqual(Payload[..40], sealedText);
            cipher.DecryptMessage(7, sealedText, out byte[] plain);
            Assert.Equal(Payload[..40], plain);
        }

        /// <summary>
        /// Runs the command line in-process and captures its output; the extracted file goes to an
        /// out subdirectory that is created only on success.
        /// </summary>
        private int Get(string pff, string id, out string output)
            => Start.Run(out output, "--cmd", "get", "--fwfile", pff, "--id", id, "--outdir", Path.Combine(_dir, "out"), "---exit");

        [Fact]
        public void GetWritesTheAttachment()
        {
            string pff = WritePackage();
            Assert.Equal(0, Get(pff, "fw1", out string output));
            string written = Path.Combine(_dir, "out", "fw.bin");
            // The written file equals the protected fw.bin as stored, so get copies the attachment
            // bytes without unprotecting them.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "fw.bin")), File.ReadAllBytes(written));
            Assert.Contains("Written " + written + Environment.NewLine, output);
            // the package reader has no key, so the id it prints is empty
            Assert.Contains("File id: " + Environment.NewLine, output);
        }

        [Fact]
        public void GetRefusesUnknownIdBrokenPackageAndMissingFile()
        {
            string pff = WritePackage();
            Assert.Equal(12, Get(pff, "fw9", out string output));
            Assert.Contains("No attachment found by ID 'fw9'", output);

            // A checksum failure exits with the same code 12 as an unknown id, and no output
            // directory may exist afterwards.
            Edit(pff, ">Modem X<", ">Modem Y<");
            Assert.Equal(12, Get(pff, "fw1", out output));
            Assert.Contains("Invalid PFF file: wrong checksum", output);
            Assert.False(Directory.Exists(Path.Combine(_dir, "out")));

            // A missing package file gives exit code 1.
            Assert.Equal(1, Get(Path.Combine(_dir, "none.pff"), "fw1", out output));
            Assert.Contains("none.pff can't be found", output);
        }

        /// <summary>
        /// Runs the action with the file-system uid of "nobody" on this thread, so that read-only
        /// modes hold even when the tests run as root.
        /// </summary>
        private static void AsUnprivileged(Action action)
        {
            // On other platforms, or when not privileged, the action simply runs as the current
            // user.
            if (!OperatingSystem.IsLinux() || !Environment.IsPrivilegedProcess)
            {
                action();
                return;
            }
            // setfsuid returns the previous file-system uid, which the finally block restores even
            // if the action throws.
            int previous = setfsuid(65534);
            try
            {
                action();
            }
            finally
            {
                setfsuid(previous);
            }
        }

        [DllImport("libc")]
        private static extern int setfsuid(int uid);
    }
}
