// Stand-in for the radio modem, used to run the flasher without a device. It is written from what
// the flasher sends and expects, not from the device; it rebuilds nothing of the device.
//
//   dotnet run --project stubs/ModemStandIn -- --tcp 127.0.0.1:5555 --value 9.1223=SPL0020 --value 0.3=1
//       [--value 1.650=hex:0102AB] [--image out.bin] [--recovery]
//   dotnet run --project stubs/ModemStandIn -- --serial /dev/pts/N ...   (one end of a socat pty pair)
//
// --tcp IP:PORT listens and serves one connection after another (port 0 picks a free port; the
// "listening on" line shows it). --serial opens the path read/write as a byte stream and serves it
// until it ends. --value L.N=text stores the UTF-8 bytes of text under NMS id (L << 12) | N, and
// L.N=hex:0A0B stores raw bytes. --image writes the firmware blocks received in bootloader mode to
// a file. --recovery plays a modem at a wrong speed: NMS frames and "SL%P=1" get no answer.
// Every request and answer is printed to stdout, one line each.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ModemStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string tcp = null;
            string serial = null;
            ModemOptions options = new ModemOptions();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (arg == "--recovery")
                    {
                        options.Recovery = true;
                        continue;
                    }
                    if (i + 1 >= args.Length)
                        throw new ArgumentException("missing value after " + arg);
                    string value = args[++i];
                    switch (arg)
                    {
                        case "--tcp": tcp = value; break;
                        case "--serial": serial = value; break;
                        case "--image": options.ImagePath = value; break;
                        case "--value": AddValue(options.Values, value); break;
                        default: throw new ArgumentException("unknown option " + arg);
                    }
                }
                if ((tcp == null) == (serial == null))
                    throw new ArgumentException("give exactly one of --tcp IP:PORT or --serial PATH");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                Console.Error.WriteLine("ModemStandIn: " + ex.Message);
                return 2;
            }

            Modem modem = new Modem(options);
            if (serial != null)
                ServeSerial(modem, serial);
            else
                ServeTcp(modem, IPEndPoint.Parse(tcp));
            return 0;
        }

        /// <summary>
        /// Parses L.N=text or L.N=hex:0A0B and stores it; a later value for the same id replaces it.
        /// </summary>
        private static void AddValue(IDictionary<ushort, byte[]> values, string text)
        {
            int eq = text.IndexOf('=');
            int dot = text.IndexOf('.');
            if (eq < 0 || dot < 0 || dot > eq)
                throw new ArgumentException("--value wants L.N=text or L.N=hex:0A0B, got " + text);
            int level = int.Parse(text.Substring(0, dot));
            int number = int.Parse(text.Substring(dot + 1, eq - dot - 1));
            if (level < 0 || level > 15 || number < 0 || number > 4095)
                throw new ArgumentException("NMS id out of range in " + text);
            string data = text.Substring(eq + 1);
            byte[] bytes = data.StartsWith("hex:")
                ? Convert.FromHexString(data.Substring(4))
                : Encoding.UTF8.GetBytes(data);
            if (bytes.Length > 253)
                throw new ArgumentException("value longer than 253 bytes in " + text);
            values[(ushort)(level << 12 | number)] = bytes;
        }

        private static void ServeTcp(Modem modem, IPEndPoint endPoint)
        {
            TcpListener listener = new TcpListener(endPoint);
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            Console.Out.Flush();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("connection from " + client.Client.RemoteEndPoint);
                    NetworkStream stream = client.GetStream();
                    modem.Serve(new ByteFeed(stream), stream);
                    Console.WriteLine("connection closed");
                }
            }
        }

        private static void ServeSerial(Modem modem, string path)
        {
            // Separate unbuffered streams for reading and writing, so the reader thread and the
            // writes never share one FileStream.
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0))
            using (FileStream output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 0))
            {
                Console.WriteLine("listening on " + path);
                Console.Out.Flush();
                modem.Serve(new ByteFeed(input), output);
                Console.WriteLine("serial stream ended");
            }
        }
    }

    /// <summary>
    /// Reads a stream on a background thread so the modem can wait for bytes with a timeout.
    /// </summary>
    public sealed class ByteFeed
    {
        private readonly BlockingCollection<byte[]> _chunks = new BlockingCollection<byte[]>();

        public ByteFeed(Stream input)
        {
            Thread reader = new Thread(() => Pump(input));
            reader.IsBackground = true;
            reader.Start();
        }

        private void Pump(Stream input)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    _chunks.Add(buffer[..count]);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            _chunks.CompleteAdding();
        }

        /// <summary>
        /// Appends what arrives within timeoutMs. Returns the byte count, 0 on timeout, -1 once the
        /// stream has ended.
        /// </summary>
        public int Fill(List<byte> buffer, int timeoutMs)
        {
            if (!_chunks.TryTake(out byte[] chunk, timeoutMs))
                return _chunks.IsCompleted ? -1 : 0;
            int count = 0;
            do
            {
                buffer.AddRange(chunk);
                count += chunk.Length;
            }
            while (_chunks.TryTake(out chunk));
            return count;
        }
    }
}
