// Stand-in for the radio modem, used to run the flasher without a device; written from what the
// flasher sends and expects. It prints every request and answer, one line each.
//   dotnet run --project stubs/ModemStandIn -- --tcp 127.0.0.1:5555 --value 9.1223=SPL0020
//       --value 0.3=1 [--value 1.650=hex:0102AB] [--image out.bin] [--recovery]
//   --serial /dev/pts/N instead of --tcp: one end of a socat pty pair, served until it ends.
// --tcp serves one connection after another; with port 0 the "listening on" line shows the port.
// --value L.N=text stores the UTF-8 bytes of text under NMS id (L << 12) | N; L.N=hex:0A0B stores
// raw bytes. --image saves the firmware blocks written in bootloader mode. --recovery plays a modem
// at a wrong speed: NMS frames and "SL%P=1" get no answer.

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
            string tcp = null, serial = null;
            Modem modem = new Modem();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--recovery")
                        modem.Recovery = true;
                    else if (i + 1 >= args.Length)
                        throw new ArgumentException("missing value after " + args[i]);
                    else if (args[i] == "--tcp")
                        tcp = args[++i];
                    else if (args[i] == "--serial")
                        serial = args[++i];
                    else if (args[i] == "--image")
                        modem.ImagePath = args[++i];
                    else if (args[i] == "--value")
                        AddValue(modem.Values, args[++i]);
                    else
                        throw new ArgumentException("unknown option " + args[i]);
                }
                if ((tcp == null) == (serial == null))
                    throw new ArgumentException("give one of --tcp IP:PORT or --serial PATH");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                Console.Error.WriteLine("ModemStandIn: " + ex.Message);
                return 2;
            }

            if (serial != null)
            {
                // Unbuffered, and one stream each way, so the reader thread shares nothing.
                using FileStream input = new FileStream(serial, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0);
                using FileStream output = new FileStream(serial, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 0);
                Console.WriteLine("listening on " + serial);
                Console.Out.Flush();
                modem.Serve(new ByteFeed(input), output);
                Console.WriteLine("serial stream ended");
                return 0;
            }
            TcpListener listener = new TcpListener(IPEndPoint.Parse(tcp));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            Console.Out.Flush();
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                Console.WriteLine("connection from " + client.Client.RemoteEndPoint);
                modem.Serve(new ByteFeed(client.GetStream()), client.GetStream());
                Console.WriteLine("connection closed");
            }
        }

        private static void AddValue(IDictionary<ushort, byte[]> values, string text)
        {
            int dot = text.IndexOf('.'), eq = text.IndexOf('=');
            if (dot < 0 || eq < dot)
                throw new ArgumentException("--value wants L.N=text or L.N=hex:0A0B, not " + text);
            int level = int.Parse(text[..dot]), number = int.Parse(text[(dot + 1)..eq]);
            if (level < 0 || level > 15 || number < 0 || number > 4095)
                throw new ArgumentException("NMS id out of range in " + text);
            string data = text[(eq + 1)..];
            byte[] bytes = data.StartsWith("hex:") ? Convert.FromHexString(data[4..]) : Encoding.UTF8.GetBytes(data);
            if (bytes.Length > 253)
                throw new ArgumentException("more than 253 bytes in " + text);
            values[(ushort)(level << 12 | number)] = bytes;
        }
    }

    /// <summary>
    /// Reads a stream on a background thread, so the modem can wait for bytes with a timeout.
    /// </summary>
    public sealed class ByteFeed
    {
        private readonly BlockingCollection<byte[]> _chunks = new BlockingCollection<byte[]>();

        public ByteFeed(Stream input)
        {
            new Thread(() => Pump(input)) { IsBackground = true }.Start();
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
        /// Appends what arrives within timeoutMs: returns the byte count, 0 on a timeout, -1 once
        /// the stream has ended.
        /// </summary>
        public int Fill(List<byte> buffer, int timeoutMs)
        {
            if (!_chunks.TryTake(out byte[] chunk, timeoutMs))
                return _chunks.IsCompleted ? -1 : 0;
            buffer.AddRange(chunk);
            return chunk.Length;
        }
    }
}
