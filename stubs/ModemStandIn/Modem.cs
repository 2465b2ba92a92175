// Stand-in for the radio modem, used to run the flasher without a device. Answers "SL%P=1", NMS
// frames (GETVAL, SETVAL, get-all) and, after "SLFLOEM", the bootloader's erase and write commands.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ModemStandIn
{
    public sealed class Modem
    {
        private const byte Stx = 0x02, Ack = 0x06;
        private const byte GetVal = 0x01, SetVal = 0x02, Value = 0x03, Error = 0x04, AckFrame = 0x05;
        private const byte ErrorUnsupportedId = 0x04; // error code 0x0004, sent as a u16
        private const ushort GetAllId = 1 << 12 | 3091, CountId = 0 << 12 | 1, EndId = 0 << 12 | 4095;
        private const int HeaderLength = 8, MaxContentLength = 512, BlockLength = 134;
        private const int TickMs = 200, StaleTicks = 5;

        private static readonly byte[] MenuRequest = Encoding.ASCII.GetBytes("SL%P=1");
        private static readonly byte[] OemRequest = Encoding.ASCII.GetBytes("SLFLOEM");
        private static readonly byte[] EndCommand = { 0x50, 0x55, 0xAA, 0x55, 0xAA, 0xB2 };
        private static readonly byte[] MenuText = Encoding.ASCII.GetBytes(
            "\r\nProgramming menu\r\n1) Radio settings\r\n2) Exit programming mode\r\nEnter selection >");
        private static readonly byte[] OemText = Encoding.ASCII.GetBytes("*H8_OEM*");
        private static readonly string[] TypeNames = { "type 00", "GETVAL", "SETVAL", "VALUE", "ERROR", "ACK" };

        public readonly OrderedDictionary<ushort, byte[]> Values = new OrderedDictionary<ushort, byte[]>();
        public string ImagePath;
        public bool Recovery;
        private readonly List<byte> _buffer = new List<byte>();
        private readonly List<byte> _image = new List<byte>();
        private Stream _output;
        private bool _bootloader;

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
                        // Nothing came for a second and the bytes still complete nothing.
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
                Take(MenuRequest.Length + CarriageReturnAt(MenuRequest.Length), "SL%P=1");
                if (Recovery)
                    Console.WriteLine("   (recovery: no answer)");
                else
                    Send(MenuText, "menu text, " + MenuText.Length + " bytes");
            }
            else if (StartsWith(OemRequest))
            {
                Take(OemRequest.Length + CarriageReturnAt(OemRequest.Length), "SLFLOEM");
                Send(OemText, Encoding.ASCII.GetString(OemText) + ", bootloader mode");
                _bootloader = true;
                _image.Clear();
            }
            else if (_buffer[0] == '+')
                Take(1, "+ (no answer)");
            else if (IsPrefixOf(MenuRequest) || IsPrefixOf(OemRequest))
                return false;
            else
                Drop(NextStart(1), "garbage");
            return true;
        }

        /// <summary>
        /// STX, content length (u16 BE), content, CRC-16 of the content (u16 BE). On a bad length
        /// or CRC only the STX is dropped, so a real frame behind it is still found.
        /// </summary>
        private bool TryFrame()
        {
            if (_buffer.Count < 3)
                return false;
            int length = _buffer[1] << 8 | _buffer[2];
            if (length <= HeaderLength || length > MaxContentLength)
            {
                Drop(NextStart(1), "not a frame, length " + length);
                return true;
            }
            if (_buffer.Count < length + 5)
                return false;
            byte[] content = _buffer.GetRange(3, length).ToArray();
            if (Crc16(content) != (_buffer[3 + length] << 8 | _buffer[4 + length]))
            {
                Drop(NextStart(1), "frame with bad CRC");
                return true;
            }
            _buffer.RemoveRange(0, length + 5);
            HandleRequest(content);
            return true;
        }

        /// <summary>
        /// Content: routing header (flags, request id, destination, source, ttl) and a command.
        /// A request with id R gets an ACK with R, then VALUE or ERROR frames with R + 1.
        /// </summary>
        private void HandleRequest(byte[] content)
        {
            ushort requestId = (ushort)(content[1] << 8 | content[2]);
            int destination = content[3] << 8 | content[4], source = content[5] << 8 | content[6];
            byte[] command = content[HeaderLength..];
            byte type = command[0];
            bool hasId = command.Length >= 4;
            ushort id = hasId ? (ushort)(command[2] << 8 | command[3]) : (ushort)0;
            // SETVAL: type, length (2 + data length), id, data.
            byte[] data = type == SetVal && hasId ? command[4..Math.Clamp(2 + command[1], 4, command.Length)] : new byte[0];
            Console.WriteLine("<- " + TypeName(type) + (hasId ? " " + Dotted(id) : "")
                + (type == SetVal ? " data " + Show(data) : "") + " req " + requestId + " from " + source + " to " + destination);
            if (type != GetVal && type != SetVal || !hasId || Recovery)
            {
                Console.WriteLine(Recovery ? "   (recovery: no answer)" : "   (not a request, no answer)");
                return;
            }

            // Replies go back the way the request came, with flags 0 and the request's ttl.
            byte[] header = { 0, 0, 0, content[5], content[6], content[3], content[4], content[7] };
            SendFrame(header, requestId, new byte[] { AckFrame, type, 0x00 }, "ACK " + TypeName(type));
            ushort replyId = (ushort)(requestId + 1);
            if (type == GetVal && Values.TryGetValue(id, out byte[] stored))
                SendValue(header, replyId, id, stored);
            else if (type == GetVal)
                SendFrame(header, replyId, new byte[] { Error, GetVal, 0, ErrorUnsupportedId },
                    "ERROR for GETVAL " + Dotted(id) + ", code " + ErrorUnsupportedId + " (unsupported id)");
            else if (id == GetAllId && data.Length == 1 && data[0] == 0x01)
            {
                // The echo, the count (of the frames after the echo), every value, the end marker.
                SendValue(header, replyId, id, data);
                int count = Values.Count + 2;
                SendValue(header, replyId, CountId, new byte[] { (byte)(count >> 8), (byte)count });
                foreach (KeyValuePair<ushort, byte[]> pair in Values)
                    SendValue(header, replyId, pair.Key, pair.Value);
                SendValue(header, replyId, EndId, new byte[0]);
            }
            else
            {
                Values[id] = data;
                SendValue(header, replyId, id, data);
            }
        }

        private void SendValue(byte[] header, ushort requestId, ushort id, byte[] data)
        {
            byte[] command = { Value, (byte)(2 + data.Length), (byte)(id >> 8), (byte)id };
            SendFrame(header, requestId, command.Concat(data).ToArray(), "VALUE " + Dotted(id) + " data " + Show(data));
        }

        private void SendFrame(byte[] header, ushort requestId, byte[] command, string description)
        {
            byte[] content = header.Concat(command).ToArray();
            content[1] = (byte)(requestId >> 8);
            content[2] = (byte)requestId;
            ushort crc = Crc16(content);
            byte[] frame = new byte[] { Stx, (byte)(content.Length >> 8), (byte)content.Length }
                .Concat(content).Concat(new byte[] { (byte)(crc >> 8), (byte)crc }).ToArray();
            Send(frame, description + " req " + requestId);
        }

        /// <summary>
        /// Bootloader mode: 05, 48 and 43 ('C'), erase commands 58 01 block sum, 134-byte data
        /// blocks (50, 132 payload bytes, a byte that makes the sum 0 mod 256) and the end command
        /// 50 55 AA 55 AA B2. quiet is true when nothing has arrived for a tick.
        /// </summary>
        private bool StepBootloader(bool quiet)
        {
            if (_buffer.Count == 0)
                return false;
            byte first = _buffer[0];
            if (first == 0x50)
                return TryBlockOrEnd(quiet);
            if (first == 0x58 && _buffer.Count < 4)
                return false;
            if (first == 0x05 || first == 0x48 || first == 0x43)
                Take(1, "boot " + first.ToString("X2") + (first == 0x05 ? " (check)"
                    : first == 0x48 ? " (prepare erase)" : " (start write)"));
            else if (first == 0x58)
                Take(4, "boot erase " + Hex(_buffer.GetRange(0, 4)) + " (block " + _buffer[2] + ")");
            else
            {
                Take(1, "boot byte " + first.ToString("X2") + " ignored");
                return true;
            }
            SendAck("");
            return true;
        }

        /// <summary>
        /// A block is taken when 134 bytes with a right sum are there; the end command when its 6
        /// bytes are all there is and nothing follows for a tick, or when 134 bytes make no block.
        /// </summary>
        private bool TryBlockOrEnd(bool quiet)
        {
            bool full = _buffer.Count >= BlockLength;
            bool endCommand = StartsWith(EndCommand);
            if (full && _buffer.Take(BlockLength).Sum(b => b) % 256 == 0)
            {
                _image.AddRange(_buffer.GetRange(1, BlockLength - 2));
                Take(BlockLength, "boot data block, image now " + _image.Count + " bytes");
                SendAck("");
            }
            else if (endCommand && (full || _buffer.Count == EndCommand.Length && quiet))
            {
                Take(EndCommand.Length, "boot end command");
                SendAck(", normal mode");
                _bootloader = false;
                if (ImagePath == null)
                    Console.WriteLine("image received: " + _image.Count + " bytes (not saved, no --image)");
                else
                {
                    File.WriteAllBytes(ImagePath, _image.ToArray());
                    Console.WriteLine("image saved: " + _image.Count + " bytes to " + ImagePath);
                }
            }
            else if (full)
                Take(BlockLength, "boot data block with bad checksum, no ACK");
            else
                return false;
            return true;
        }

        /// <summary>
        /// CRC-16/MCRF4XX: initial value 0xFFFF, reflected polynomial 0x8408, no final XOR.
        /// </summary>
        private static ushort Crc16(byte[] data)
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

        private void SendAck(string note) => Send(new byte[] { Ack }, "ACK 06" + note);

        private void Take(int count, string description)
        {
            _buffer.RemoveRange(0, count);
            Console.WriteLine("<- " + description);
        }

        private void Drop(int count, string reason)
            => Take(count, "dropped " + count + " bytes (" + reason + "): " + Hex(_buffer.GetRange(0, count)));

        private int CarriageReturnAt(int index) => _buffer.Count > index && _buffer[index] == '\r' ? 1 : 0;

        /// <summary>
        /// Index of the first byte from start on that could begin a frame or a text command.
        /// </summary>
        private int NextStart(int start)
        {
            int index = _buffer.FindIndex(start, b => b == Stx || b == 'S' || b == '+');
            return index < 0 ? _buffer.Count : index;
        }

        private bool StartsWith(byte[] text)
            => _buffer.Count >= text.Length && _buffer.Take(text.Length).SequenceEqual(text);

        private bool IsPrefixOf(byte[] text)
            => _buffer.Count < text.Length && _buffer.SequenceEqual(text.Take(_buffer.Count));

        private static string TypeName(byte type)
            => type < TypeNames.Length ? TypeNames[type] : "type " + type.ToString("X2");

        private static string Dotted(ushort id) => (id >> 12) + "." + (id & 0xFFF);

        private static string Hex(IEnumerable<byte> bytes) => Convert.ToHexString(bytes.ToArray());

        /// <summary>
        /// Hex, and the text as well when every byte is printable ASCII.
        /// </summary>
        private static string Show(byte[] data)
        {
            if (data.Length == 0)
                return "(empty)";
            bool printable = data.All(b => b >= 0x20 && b < 0x7F);
            return Hex(data) + (printable ? " \"" + Encoding.ASCII.GetString(data) + "\"" : "");
        }
    }
}
