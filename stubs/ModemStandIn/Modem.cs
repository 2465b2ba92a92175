// Stand-in for the radio modem, used to run the flasher without a device. This file answers the
// byte stream: the programming-mode text command, NMS frames (GETVAL, SETVAL, get-all) and, after
// "SLFLOEM", the bootloader commands that erase and write the firmware image.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ModemStandIn
{
    public sealed class ModemOptions
    {
        public OrderedDictionary<ushort, byte[]> Values = new OrderedDictionary<ushort, byte[]>();
        public string ImagePath;
        public bool Recovery;
    }

    public sealed class Modem
    {
        private const byte Stx = 0x02;
        private const byte Ack = 0x06;
        private const byte GetVal = 0x01, SetVal = 0x02, Value = 0x03, Error = 0x04, AckFrame = 0x05;
        private const ushort ErrorUnsupportedId = 0x0004;
        private const ushort GetAllId = 1 << 12 | 3091, CountId = 0 << 12 | 1, EndId = 0 << 12 | 4095;
        private const int HeaderLength = 8, MaxContentLength = 512, BlockLength = 134;
        private const int TickMs = 200, StaleTicks = 5;

        private static readonly byte[] MenuRequest = Encoding.ASCII.GetBytes("SL%P=1");
        private static readonly byte[] OemRequest = Encoding.ASCII.GetBytes("SLFLOEM");
        private static readonly byte[] EndCommand = { 0x50, 0x55, 0xAA, 0x55, 0xAA, 0xB2 };
        private static readonly byte[] MenuText = Encoding.ASCII.GetBytes(
            "\r\nProgramming menu\r\n1) Radio settings\r\n2) Exit programming mode\r\nEnter selection >");
        private static readonly byte[] OemText = Encoding.ASCII.GetBytes("*H8_OEM*");
        private static readonly string[] TypeNames = { "", "GETVAL", "SETVAL", "VALUE", "ERROR", "ACK" };

        private readonly ModemOptions _options;
        private readonly List<byte> _buffer = new List<byte>();
        private readonly List<byte> _image = new List<byte>();
        private Stream _output;
        private bool _bootloader;

        public Modem(ModemOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Serves one connection until its stream ends. Each connection starts in normal mode with
        /// an empty buffer; the stored values are kept.
        /// </summary>
        public void Serve(ByteFeed feed, Stream output)
        {
            _output = output;
            _buffer.Clear();
            _bootloader = false;
            int quietTicks = 0;
            try
            {
                while (true)
                {
                    while (_bootloader ? StepBootloader(quietTicks > 0) : StepNormal())
                    {
                    }
                    if (_buffer.Count > 0 && quietTicks >= StaleTicks)
                    {
                        // Nothing came for a while and the bytes still do not complete anything.
                        Drop(_bootloader ? _buffer.Count : NextStart(1), "stale");
                        continue;
                    }
                    int count = feed.Fill(_buffer, TickMs);
                    if (count < 0)
                        return;
                    quietTicks = count > 0 ? 0 : quietTicks + 1;
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine("write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the first thing in the buffer. Returns false when more bytes are needed.
        /// </summary>
        private bool StepNormal()
        {
            if (_buffer.Count == 0)
                return false;
            if (_buffer[0] == Stx)
                return TryFrame();
            if (StartsWith(MenuRequest))
            {
                Take(MenuRequest.Length);
                TakeCarriageReturn();
                Console.WriteLine("<- SL%P=1");
                if (_options.Recovery)
                    Console.WriteLine("   (recovery: no answer)");
                else
                    Send(MenuText, "menu text, " + MenuText.Length + " bytes");
                return true;
            }
            if (StartsWith(OemRequest))
            {
                Take(OemRequest.Length);
                TakeCarriageReturn();
                Console.WriteLine("<- SLFLOEM");
                Send(OemText, "\"" + Encoding.ASCII.GetString(OemText) + "\", bootloader mode");
                _bootloader = true;
                _image.Clear();
                return true;
            }
            if (_buffer[0] == '+')
            {
                Take(1);
                Console.WriteLine("<- + (no answer)");
                return true;
            }
            if (IsPrefixOf(MenuRequest) || IsPrefixOf(OemRequest))
                return false;
            Drop(NextStart(1), "garbage");
            return true;
        }

        private bool TryFrame()
        {
            if (_buffer.Count < 3)
                return false;
            int length = _buffer[1] << 8 | _buffer[2];
            if (length < HeaderLength + 1 || length > MaxContentLength)
            {
                Drop(NextStart(1), "not a frame (length " + length + ")");
                return true;
            }
            if (_buffer.Count < length + 5)
                return false;
            byte[] content = _buffer.GetRange(3, length).ToArray();
            ushort crc = (ushort)(_buffer[3 + length] << 8 | _buffer[4 + length]);
            if (Crc16(content) != crc)
            {
                Drop(NextStart(1), "frame with bad CRC");
                return true;
            }
            Take(length + 5);
            HandleRequest(content);
            return true;
        }

        private void HandleRequest(byte[] content)
        {
            ushort requestId = (ushort)(content[1] << 8 | content[2]);
            ushort destination = (ushort)(content[3] << 8 | content[4]);
            ushort source = (ushort)(content[5] << 8 | content[6]);
            byte ttl = content[7];
            byte[] command = content[HeaderLength..];
            byte type = command[0];
            ushort id = command.Length >= 4 ? (ushort)(command[2] << 8 | command[3]) : (ushort)0;
            byte[] data = type == SetVal && command.Length >= 4
                ? command[4..Math.Max(4, Math.Min(command.Length, 2 + command[1]))]
                : new byte[0];
            string request = "<- " + TypeName(type) + (command.Length >= 4 ? " " + Dotted(id) : "")
                + (type == SetVal ? " data " + Show(data) : "")
                + " req " + requestId + " from " + source + " to " + destination;
            if (type != GetVal && type != SetVal || command.Length < 4)
            {
                Console.WriteLine(request + " (not a request, no answer)");
                return;
            }
            Console.WriteLine(request);
            if (_options.Recovery)
            {
                Console.WriteLine("   (recovery: no answer)");
                return;
            }

            // Replies go back the way the request came, with flags 0 and the request's ttl.
            byte[] header = { 0, 0, 0, (byte)(source >> 8), (byte)source, (byte)(destination >> 8), (byte)destination, ttl };
            SendFrame(header, requestId, new byte[] { AckFrame, type, 0x00 }, "ACK " + TypeName(type));
            ushort replyId = (ushort)(requestId + 1);
            if (type == GetVal)
            {
                if (_options.Values.TryGetValue(id, out byte[] stored))
                    SendValue(header, replyId, id, stored);
                else
                    SendFrame(header, replyId, new byte[] { Error, GetVal, ErrorUnsupportedId >> 8, ErrorUnsupportedId & 0xFF },
                        "ERROR for GETVAL " + Dotted(id) + ", code " + ErrorUnsupportedId + " (unsupported id)");
            }
            else if (id == GetAllId && data.Length == 1 && data[0] == 0x01)
            {
                SendValue(header, replyId, id, data);
                int count = _options.Values.Count + 2;
                SendValue(header, replyId, CountId, new byte[] { (byte)(count >> 8), (byte)count });
                foreach (KeyValuePair<ushort, byte[]> pair in _options.Values)
                    SendValue(header, replyId, pair.Key, pair.Value);
                SendValue(header, replyId, EndId, new byte[0]);
            }
            else
            {
                _options.Values[id] = data;
                SendValue(header, replyId, id, data);
            }
        }

        private void SendValue(byte[] header, ushort requestId, ushort id, byte[] data)
        {
            byte[] command = new byte[4 + data.Length];
            command[0] = Value;
            command[1] = (byte)(2 + data.Length);
            command[2] = (byte)(id >> 8);
            command[3] = (byte)id;
            data.CopyTo(command, 4);
            SendFrame(header, requestId, command, "VALUE " + Dotted(id) + " data " + Show(data));
        }

        private void SendFrame(byte[] header, ushort requestId, byte[] command, string description)
        {
            List<byte> frame = new List<byte>();
            int length = header.Length + command.Length;
            frame.Add(Stx);
            frame.Add((byte)(length >> 8));
            frame.Add((byte)length);
            frame.AddRange(header);
            frame[4] = (byte)(requestId >> 8);
            frame[5] = (byte)requestId;
            frame.AddRange(command);
            ushort crc = Crc16(frame.GetRange(3, length).ToArray());
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            Send(frame.ToArray(), description + " req " + requestId);
        }

        /// <summary>
        /// Bootloader mode: single-byte commands, 4-byte erase commands, 134-byte data blocks and
        /// the 6-byte end command. quiet is true when nothing has arrived for one tick.
        /// </summary>
        private bool StepBootloader(bool quiet)
        {
            if (_buffer.Count == 0)
                return false;
            byte first = _buffer[0];
            if (first == 0x05 || first == 0x48 || first == 0x43)
            {
                Take(1);
                string name = first == 0x05 ? "check" : first == 0x48 ? "prepare erase" : "start write";
                Console.WriteLine("<- boot " + first.ToString("X2") + " (" + name + ")");
                SendAck("");
                return true;
            }
            if (first == 0x58)
            {
                if (_buffer.Count < 4)
                    return false;
                Console.WriteLine("<- boot erase " + Hex(_buffer.GetRange(0, 4)) + " (block " + _buffer[2] + ")");
                Take(4);
                SendAck("");
                return true;
            }
            if (first != 0x50)
            {
                Take(1);
                Console.WriteLine("<- boot byte " + first.ToString("X2") + " ignored");
                return true;
            }

            // A block is taken when 134 bytes with a right sum are there; the end command when its
            // 6 bytes are all there is and nothing more follows for a tick, or when a block fails.
            bool blockSumOk = _buffer.Count >= BlockLength && _buffer.Take(BlockLength).Sum(b => b) % 256 == 0;
            bool endCommand = _buffer.Count >= EndCommand.Length && StartsWith(EndCommand);
            if (blockSumOk)
            {
                _image.AddRange(_buffer.GetRange(1, BlockLength - 2));
                Take(BlockLength);
                Console.WriteLine("<- boot data block " + (_image.Count / (BlockLength - 2)) + ", image " + _image.Count + " bytes");
                SendAck("");
                return true;
            }
            if (endCommand && (_buffer.Count >= BlockLength || _buffer.Count == EndCommand.Length && quiet))
            {
                Take(EndCommand.Length);
                Console.WriteLine("<- boot end command");
                SendAck(", normal mode");
                _bootloader = false;
                SaveImage();
                return true;
            }
            if (_buffer.Count >= BlockLength)
            {
                Take(BlockLength);
                Console.WriteLine("<- boot data block with bad checksum, no ACK");
                return true;
            }
            return false;
        }

        private void SaveImage()
        {
            if (_options.ImagePath == null)
            {
                Console.WriteLine("image received: " + _image.Count + " bytes (not saved, no --image)");
                return;
            }
            File.WriteAllBytes(_options.ImagePath, _image.ToArray());
            Console.WriteLine("image saved: " + _image.Count + " bytes to " + _options.ImagePath);
        }

        /// <summary>
        /// CRC-16/MCRF4XX: initial value 0xFFFF, reflected polynomial 0x8408, no final XOR.
        /// </summary>
        public static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte value in data)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return crc;
        }

        private void Send(byte[] bytes, string description)
        {
            _output.Write(bytes, 0, bytes.Length);
            _output.Flush();
            Console.WriteLine("-> " + description);
        }

        private void SendAck(string note)
        {
            Send(new byte[] { Ack }, "ACK 06" + note);
        }

        private void Take(int count)
        {
            _buffer.RemoveRange(0, count);
        }

        private void TakeCarriageReturn()
        {
            if (_buffer.Count > 0 && _buffer[0] == '\r')
                Take(1);
        }

        private void Drop(int count, string reason)
        {
            Console.WriteLine("<- dropped " + count + " bytes (" + reason + "): " + Hex(_buffer.GetRange(0, count)));
            Take(count);
        }

        /// <summary>
        /// Index of the first byte from start on that could begin a frame or a text command.
        /// </summary>
        private int NextStart(int start)
        {
            for (int i = start; i < _buffer.Count; i++)
            {
                if (_buffer[i] == Stx || _buffer[i] == 'S' || _buffer[i] == '+')
                    return i;
            }
            return _buffer.Count;
        }

        private bool StartsWith(byte[] text)
        {
            return _buffer.Count >= text.Length && _buffer.Take(text.Length).SequenceEqual(text);
        }

        private bool IsPrefixOf(byte[] text)
        {
            return _buffer.Count < text.Length && _buffer.SequenceEqual(text.Take(_buffer.Count));
        }

        private static string TypeName(byte type)
        {
            return type >= GetVal && type <= AckFrame ? TypeNames[type] : "type " + type.ToString("X2");
        }

        private static string Dotted(ushort id)
        {
            return (id >> 12) + "." + (id & 0xFFF);
        }

        private static string Hex(IEnumerable<byte> bytes)
        {
            return Convert.ToHexString(bytes.ToArray());
        }

        /// <summary>
        /// Hex, plus the text when every byte is printable ASCII.
        /// </summary>
        private static string Show(byte[] data)
        {
            bool printable = data.Length > 0 && data.All(b => b >= 0x20 && b < 0x7F);
            return (data.Length == 0 ? "(empty)" : Hex(data)) + (printable ? " \"" + Encoding.ASCII.GetString(data) + "\"" : "");
        }
    }
}
