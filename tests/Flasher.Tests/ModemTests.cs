using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Calendar;
using Core;
using Xunit;

namespace Flasher.Tests
{
    /// <summary>
    /// Runs stubs/ModemStandIn on a free port of 127.0.0.1 and keeps what it prints.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public readonly string Connection;

        public StandIn(params string[] args)
        {
            // Runs ModemStandIn.dll from the test output directory; port 0 lets the OS choose a
            // free port.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ModemStandIn.dll"));
            foreach (string arg in new[] { "--tcp", "127.0.0.1:0" }.Concat(args))
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            // The first line must announce the listening address; the port is the text after its
            // last colon.
            string first = _process.StandardOutput.ReadLine();
            Assert.StartsWith("listening on 127.0.0.1:", first);
            Connection = "sockettcp:ip=127.0.0.1,port=" + first.Substring(first.LastIndexOf(':') + 1) + ",baud=38400";
            // A background task keeps draining stdout into _lines under the lock, which Output
            // reads from another thread.
            Task.Run(() =>
            {
                for (string line; (line = _process.StandardOutput.ReadLine()) != null;)
                    lock (_lines) _lines.Add(line);
            });
        }

        public string Output
        {
            get { Thread.Sleep(200); lock (_lines) return string.Join("\n", _lines); }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    public class ModemTests : IDisposable
    {
        private static readonly string[] Values = { "--value", "9.1223=SPL0020", "--value", "0.3=1" };
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "flasher_modem_" + Guid.NewGuid().ToString("N"));

        public ModemTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private static IdentificationStep Nms(string id, string type, string nmsId, string data, string response)
        {
            return new IdentificationStep { id = id, protocol = "NorviniaNMS", request = new Request { type = type, id = nmsId, data = data }, response = response, subunit = "" };
        }

        /// <summary>
        /// A firmware file protected with a test key (the product's own key is withheld).
        /// </summary>
        private string Firmware()
        {
            FileProtector protector = new FileProtector();
            protector.SetUseFileId(true);
            protector.SetDataCompressed(true);
            protector.SetFileId("SPL0020");
            protector.SetCryptKey(new SingleKeyStorage().Serialize(CipherAlgorithm.SimpleAlgorithm, new byte[] { 0x5A, 0x13, 0xC7 }));
            string path = Path.Combine(_dir, "fw.bin");
            protector.WriteProtectedFile(new byte[266], path, true);
            return path;
        }

        /// <summary>
        /// The product identifies by reading 9.1223 and comparing it to expectedVersion, with the
        /// expression naming that step's id; before transfer it sends SLFLOEM expecting a reply
        /// matching *H8_*, and its prerun sets 1.3086 to 7.
        /// </summary>
        private string Package(string expectedVersion)
        {
            List<IdentificationStep> none = new List<IdentificationStep>();
            ProductDescriptor product = new ProductDescriptor
            {
                productName = "Modem", identificationMethods = new List<IdentificationStep> { Nms("version", "GET", "9.1223", "", expectedVersion) },
                inittransfer = new List<IdentificationStep> { new IdentificationStep { id = "", protocol = "NorviniaSLFlash", request = new Request { type = "SLFLOEM", id = "", data = "" }, response = "*H8_*", subunit = "" } },
                prerun = new List<IdentificationStep> { Nms("", "SET", "1.3086", "7", "") }, postrun = none,
                attachmentid = "fw1", version = "1", attachment = Firmware(), encryption = "0", expression = "version", selectors = "eu",
            };
            string pff = Path.Combine(_dir, "modem.pff");
            new PackageFile().WritePackage(pff, new NameValueCollection { { "selectorsavailable", "eu,us" } }, new List<ProductDescriptor> { product });
            return pff;
        }

        [Fact]
        public void DeviceReadsAndWritesOverTcp()
        {
            using StandIn modem = new StandIn(Values);
            Device device = new Device();
            device.ConnectMedia(modem.Connection);
            Assert.Equal("SPL0020", HexCodec.BytesToString(device.ReadDataByAddress("9.1223", false).ToArray()));
            // The backslash escapes give the raw bytes 5 and 6, which the read on the next line
            // returns.
            device.WriteDataByAddress("1.3086", "\\05\\06", false);
            Assert.Equal(new byte[] { 5, 6 }, device.ReadDataByAddress("1.3086", false));
            Dictionary<string, List<byte>> all = device.ReadNamedValues();
            // The named values come back in this order; 1.3091 is filtered out before comparing.
            Assert.Equal(new[] { "0.1", "9.1223", "0.3", "1.3086", "0.4095" }, all.Keys.Where(k => k != "1.3091"));
            Assert.Equal(new byte[] { 5, 6 }, all["1.3086"]);
            // an ERROR reply ends the transaction as failed, so Device reports no valid response
            TimeoutException unknown = Assert.Throws<TimeoutException>(() => device.ReadDataByAddress("5.5", false));
            Assert.Equal("No valid response from the modem!", unknown.Message);
            device.CloseConnection();
        }

        [Fact]
        public void IdentificationFollowsTheExpression()
        {
            using StandIn modem = new StandIn(Values);
            FirmwareFlasher flasher = new FirmwareFlasher(modem.Connection, false, "115200");
            List<IdentificationStep> steps = new List<IdentificationStep> { Nms("v", "GET", "9.1223", "", "SPL*"), Nms("a", "GET", "0.3", "", "2") };
            string error;
            // With one step true and one false, | succeeds and * fails, so | acts as or and * as
            // and.
            Assert.Equal(ExitCode.EC_OK, flasher.IdentifyDevices(steps, "v | a", out error));
            Assert.Equal(ExitCode.EC_COMPATIBILITY, flasher.IdentifyDevices(steps, "v * a", out error));
            Assert.Equal("Identification failed", error);
        }

        [Fact]
        public void PackageRunsUpToTheWithheldKey()
        {
            using StandIn modem = new StandIn(Values);
            string output;
            Assert.Equal(1014, Start.Run(out output, "--fwfile", Package("SPL0020"), "--connection", modem.Connection, "--selector", "eu", "---exit"));
            Assert.Contains("Index was outside the bounds of the array", output);
            Assert.Contains("<- SETVAL 1.3086 data 37", modem.Output);

            // An expected version of SPL9999 identifies no product, giving exit code 10.
            Assert.Equal(10, Start.Run(out output, "--fwfile", Package("SPL9999"), "--connection", modem.Connection, "---exit"));
            Assert.Contains("No product of the package was identified", output);
            // asia is not among the available selectors eu and us, giving exit code 8.
            Assert.Equal(8, Start.Run(out output, "--fwfile", Package("SPL0020"), "--connection", modem.Connection, "--selector", "asia", "---exit"));
            Assert.Contains("Unknown selector asia", output);
        }

        [Fact]
        public void NormalModeReadsTheVersionThenTheFile()
        {
            using StandIn modem = new StandIn(Values);
            string output;
            Assert.Equal(1014, Start.Run(out output, "--fwfile", Firmware(), "--connection", modem.Connection, "---exit"));
            Assert.Contains("<- GETVAL 9.1223", modem.Output);
            Assert.Contains("Failed to read file", output);
            // A missing firmware file gives exit code 1.
            Assert.Equal(1, Start.Run(out output, "--fwfile", Path.Combine(_dir, "none.bin"), "--connection", modem.Connection, "---exit"));
        }

        [Fact]
        public void RecoveryIsRefusedWhenTheModemAnswers()
        {
            using StandIn modem = new StandIn(Values);
            string output;
            Assert.Equal(13, Start.Run(out output, "--cmd", "recovery", "--fwfile", Firmware(), "--connection", modem.Connection, "---exit"));
            Assert.Contains("Your device is not in recovery mode", output);
        }

        [Fact]
        public void DeviceGivesUpOnASilentModem()
        {
            using StandIn modem = new StandIn("--recovery");
            Device device = new Device();
            string message, deviceId;
            int baudRate;
            Assert.False(device.TryReadRecoveryData(modem.Connection, out message, out deviceId, out baudRate));
            Assert.Equal("Can't connect to device", message);
            Assert.Contains("connection closed", modem.Output);

            device.NetConnection = new NetConnector(MediaFactory.CreateMedia(modem.Connection), ProtocolFactory.CreateProtocol(device.ProtocolString));
            device.NetConnection.Connect();
            Assert.Throws<TimeoutException>(() => device.ReadNamedValues());
            device.CloseConnection();
        }

        [Fact]
        public void ProgrammingModeTakesAPromptInPieces()
        {
            // Port 0 makes the listener pick a free loopback port, read back below from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using TcpClient client = listener.AcceptTcpClient();
                Thread.Sleep(300);
                // The prompt is split across two writes 300 ms apart, so TrySetProgrammingMode has
                // to join pieces before it can match.
                foreach (string piece in new[] { "Main menu\r\n", "Enter sel", "ection >" })
                {
                    client.GetStream().Write(Encoding.ASCII.GetBytes(piece));
                    Thread.Sleep(300);
                }
                // Keeps the connection open while the device is still reading.
                Thread.Sleep(3000);
            });
            MediaConnection media = MediaFactory.CreateMedia("sockettcp:ip=127.0.0.1,port=" + ((IPEndPoint)listener.LocalEndpoint).Port + ",baud=38400");
            Assert.True(new Device().TrySetProgrammingMode(media));
            media.CloseConnection();
            listener.Stop();
        }

        [Fact]
        public void EraseAndWriteReachTheModem()
        {
            string image = Path.Combine(_dir, "image.bin");
            using StandIn modem = new StandIn("--image", image);
            // 398 bytes, three blocks of 132 plus two more.
            byte[] payload = Enumerable.Range(0, 132 * 3 + 2).Select(i => (byte)(i * 31)).ToArray();
            FirmwareFlasher flasher = new FirmwareFlasher(modem.Connection, false, "115200");
            MediaConnection media = MediaFactory.CreateMedia(modem.Connection);
            media.OpenConnection();
            // Reflection fills the private _media and _dataStream fields so the erase and write
            // steps run without a full flashing run; renaming those fields breaks this test.
            typeof(FirmwareFlasher).GetField("_media", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(flasher, media);
            typeof(FirmwareFlasher).GetField("_dataStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(flasher, new MemoryStream(payload));
            // Sends the same SLFLOEM command the package's init step uses, then drains the reply
            // so it is not taken for a later answer.
            media.WriteData(HexCodec.GetUtf8Bytes("SLFLOEM"), 0, 7);
            Thread.Sleep(500);
            media.ReadBytes(new List<byte>());

            Assert.True(flasher.EraseFlashMemory());
            string error;
            Assert.Equal(ExitCode.EC_OK, flasher.WriteFirmwareBlocks(out error, "fw"));
            media.CloseConnection();
            Assert.Contains("image saved", modem.Output);
            // The saved image holds all but the last two payload bytes: 396 of the 398.
            Assert.Equal(payload[..^2], File.ReadAllBytes(image));
        }

        [Fact]
        public void LoopbackQueuesTheSliceWrittenAndCountsWithoutLosingData()
        {
            MediaConnection media = MediaFactory.CreateMedia("loopback:id=1");
            media.OpenConnection();
            // Offset 1 and count 2 write only the bytes 2 and 3.
            media.WriteData(new byte[] { 1, 2, 3, 4 }, 1, 2);
            media.ReadAvailable(new List<byte> { 9 });
            // Three bytes are pending here; the poll yields the written slice and one byte is
            // still left for ReadData.
            Assert.Equal(3, media.GetPendingCount());
            Assert.Equal(new byte[] { 2, 3 }, media.PollReceivedData());
            Assert.Equal(1, media.ReadData(new byte[4], 0, 4));
            media.CloseConnection();
        }

        [Fact]
        public void AClosedSerialPortHasNoInputPending()
        {
            // A port that does not exist and was never opened reports no pending input instead of
            // throwing.
            Assert.False(MediaFactory.CreateMedia("serial:port=/dev/ttyNONE,baud=38400").HasPendingInput());
        }
    }
}
