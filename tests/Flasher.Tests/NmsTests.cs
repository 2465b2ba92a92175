/*
 * Tests the NMS wire format, the protocol's request handling and several small helpers. Frames are
 * built either by Serialize or by hand through Wrap, then fed back through
 * FrameUtil.ParseIncomingData. NmsProtocolTests runs a GET on a background task with a captured
 * send function, then feeds a reply keyed to the request id of the sent frame from the test
 * thread, timing how the request ends. The remaining classes check TCP address parsing,
 * byte-sequence matching, JSON token counting, and the interval timer that bounds a request's
 * wait.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Calendar;
using Core;
using Messages;
using Xunit;

namespace Flasher.Tests
{
    /// <summary>
    /// Frames of the NMS wire format: 0x02, u16 content length, content (8-byte routing header and
    /// the command), CRC-16/MCRF4XX of the content; all numbers big-endian.
    /// </summary>
    public class NmsFrameTests
    {
        internal static readonly NmsId Id = (NmsId)"9.1223"; // 0x94C7
        internal static readonly Address Host = new Address((ushort)0x001), Node = new Address((ushort)0x123);

        /// <summary>
        /// Serializes one frame into a new list, in the wire layout Wrap builds by hand.
        /// </summary>
        internal static List<byte> Bytes(Frame frame) { var bytes = new List<byte>(); frame.Serialize(bytes); return bytes; }

        internal static List<Packet> Parse(IEnumerable<byte> bytes)
        {
            var packets = new List<Packet>();
            // Parses a copy of the bytes; broken frames yield no packets instead of exceptions.
            FrameUtil.ParseIncomingData(new List<byte>(bytes), packets, "test");
            return packets;
        }

        /// <summary>A frame built by hand from content bytes, not through Serialize.</summary>
        internal static List<byte> Wrap(params byte[] content)
        {
            ushort crc = Checksum.Compute(content);
            // The length counts only the content, e.g. 12 content bytes give 0x00 0x0C, and the
            // frame is 17 bytes with start byte and CRC.
            var frame = new List<byte> { 0x02, (byte)(content.Length >> 8), (byte)content.Length };
            frame.AddRange(content);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            return frame;
        }

        [Fact]
        public void GetGoesOutInWireOrderAndParsesBack()
        {
            var get = new Commands.GetRequest(Host, Node, Id);
            get.SetRequestId(0x1234);
            List<byte> bytes = Bytes(get.GetFrame());

            // flags, request id, destination, source, ttl 250, then GETVAL 2 id
            Assert.Equal(Wrap(0x00, 0x12, 0x34, 0x01, 0x23, 0x00, 0x01, 0xFA, 0x01, 0x02, 0x94, 0xC7), bytes);
            Packet packet = Assert.Single(Parse(bytes));
            Assert.Equal(FrameInfo.FrameType.GETVAL, packet.Command.GetFrameType());
            Assert.Equal(Id, packet.Command.GetId());
            Assert.Equal(0x1234, packet.Routing().RequestId());
            Assert.True(packet.DestinationAddress.IsSameAddress(Node) && packet.SourceAddress.IsSameAddress(Host));
        }

        [Fact]
        public void SetKeepsItsDataThroughTheWire()
        {
            var set = new Commands.SetRequest(Host, Node, Id, new byte[] { 0xAA, 0x02, 0x00 });
            set.SetRequestId(0x0BEE);
            Packet packet = Assert.Single(Parse(Bytes(set.GetFrame())));
            var command = Assert.IsType<DataMessage>(packet.Command);
            Assert.Equal(FrameInfo.FrameType.SETVAL, command.GetFrameType());
            Assert.Equal(Id, command.Id);
            Assert.Equal(new byte[] { 0xAA, 0x02, 0x00 }, command.Data);
            Assert.Equal(0x0BEE, packet.Routing().RequestId());
        }

        [Fact]
        public void ValueKeepsItsDataThroughTheWire()
        {
            var value = new Packet(new RoutingHeader(Node, Host, 0x0005), new ValueCommand(Id, new byte[] { 0x12, 0x34, 0x56, 0x78 }));
            Packet packet = Assert.Single(Parse(Bytes(new Frame(value))));
            var command = Assert.IsType<ValueCommand>(packet.Command);
            Assert.Equal(FrameInfo.FrameType.VALUE, command.GetFrameType());
            Assert.Equal(Id, command.GetNmsId());
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, command.GetValue());
            Assert.Equal(0x0005, packet.Routing().RequestId());
        }

        [Theory]
        [InlineData("crc")]
        [InlineData("length longer")]
        [InlineData("length shorter")]
        public void ABrokenFrameIsDroppedAndTheNextGoodOneTaken(string broken)
        {
            // Two frames that differ in request id, so the test can tell which one was parsed.
            var first = new Packet(new RoutingHeader(Node, Host, 0x0011), new ValueCommand(Id, new byte[] { 1, 2, 3 }));
            var second = new Packet(new RoutingHeader(Node, Host, 0x0013), new ValueCommand(Id, new byte[] { 4 }));
            List<byte> bad = Bytes(new Frame(first));
            // Either the CRC's low byte changes, or the length field's low byte at index 2 is
            // moved one up or down.
            if (broken == "crc") bad[^1] ^= 0x01;
            else bad[2] = (byte)(bad[2] + (broken == "length longer" ? 1 : -1));

            // The broken frame alone yields nothing.
            Assert.Empty(Parse(bad));
            // Followed by a good frame, parsing skips the broken one and returns only the second,
            // identified by request id 0x0013.
            Packet taken = Assert.Single(Parse(bad.Concat(Bytes(new Frame(second)))));
            Assert.Equal(0x0013, taken.Routing().RequestId());
        }

        [Fact]
        public void AnAddNewItemSetWithoutIndexKeepsItsArrayOperation()
        {
            var items = new DataItemList();
            // With no item index given, the data still leads with the operation byte ahead of the
            // value 0xAA.
            var set = new Commands.SetRequest(ref items, Host, Node, Id, ProtocolHelper.ArrayOperation.AddNewItem, new byte[] { 0xAA });
            var command = Assert.IsType<DataMessage>(Assert.Single(Parse(Bytes(set.GetFrame()))).Command);
            Assert.Equal(new byte[] { 0x02, 0xAA }, command.Data);
        }

        [Fact]
        public void CopiesKeepEverySetting()
        {
            var item = new DataItem("9.1223", new List<byte> { 1 }) { CommonOp = "op", Opt1 = "o", OptDelayMs = 5, TrnDurationMs = 6, AckDurationMs = 7 };
            item.SetItemOp("nrok");
            // The copy constructor must carry the item op as well as every timing and option
            // field.
            var copy = new DataItem(item);
            Assert.Equal(("nrok", "op", "o", 5, 6, 7), (copy.GetItemOp(), copy.CommonOp, copy.Opt1, copy.OptDelayMs, copy.TrnDurationMs, copy.AckDurationMs));

            var frame = new MessageFrame();
            frame.SetAddress("291");
            var text = new TextTransaction();
            // The transaction's content must keep the address set on the frame.
            text.SetContent(frame);
            Assert.Equal("291", text.Content.GetAddress());
        }

        [Fact]
        public void AnErrorFrameGivesItsCode()
        {
            // header with request id 0x0007, then ERROR, failed GETVAL, code 0x0004
            Packet packet = Assert.Single(Parse(Wrap(0x00, 0x00, 0x07, 0x00, 0x01, 0x01, 0x23, 0xFA, 0x04, 0x01, 0x00, 0x04)));
            var error = Assert.IsType<ErrorMessage>(packet.Command);
            Assert.Equal(ProtocolHelper.ErrorCode.ERROR_UNSUPPORTED_ID, error.ErrorCode);
            Assert.Equal(FrameInfo.FrameType.GETVAL, error.ErrorCommand());
        }
    }

    /// <summary>
    /// A GET through NmsProtocol: the device's ACK carries the request id R, its VALUE or ERROR R + 1.
    /// </summary>
    public class NmsProtocolTests
    {
        private static readonly NmsId Id = NmsFrameTests.Id;

        /// <summary>
        /// Runs a GET; reply builds the device's answer from the request id R of the sent frame,
        /// which is fed from this thread once the frame is seen (null: no answer).
        /// </summary>
        private static (Commands.TransactionResponse response, long ms) Get(int trntmo, Func<ushort, IEnumerable<byte>> reply)
        {
            // The trntmo option sets the request timeout in milliseconds; the tests compare
            // elapsed time against it.
            var protocol = (CommandLine.NmsProtocol)ProtocolFactory.CreateProtocol("norvinia_nmsg1p2:bufreset=1,trntmo=" + trntmo);
            var sent = new BlockingCollection<List<byte>>();
            // Sending only records the frame, so no media is involved and the reply is fed by
            // hand.
            protocol.SetDefaultSendFunc((sender, data) => sent.Add(new List<byte>(data)));
            var request = new Commands.GetRequest(NmsFrameTests.Host, NmsFrameTests.Node, Id);

            var clock = Stopwatch.StartNew();
            // StartTransaction blocks until the request ends, so it runs on another task while
            // this thread plays the device.
            Task run = Task.Run(() => protocol.StartTransaction(1, request));
            Assert.True(sent.TryTake(out List<byte> frame, 2000), "no frame sent");
            Packet get = Assert.Single(NmsFrameTests.Parse(frame));
            Assert.Equal(FrameInfo.FrameType.GETVAL, get.Command.GetFrameType());
            if (reply != null)
            {
                // The reply is built from the request id actually sent, so the offsets R and R + 1
                // are exact.
                protocol.ReceiveBytes(reply(get.Routing().RequestId()).ToList());
            }
            // Allows the full timeout plus margin; a request that never completes fails here
            // instead of hanging.
            Assert.True(run.Wait(trntmo + 3000), "request never ended");
            return ((Commands.TransactionResponse)request.GetResponse(), clock.ElapsedMilliseconds);
        }

        private static List<byte> Reply(ushort requestId, NmsCommand command)
        {
            return NmsFrameTests.Bytes(new Frame(new Packet(new RoutingHeader(NmsFrameTests.Node, NmsFrameTests.Host, requestId), command)));
        }

        [Fact]
        public void GetEndsWithTheValueOfTheNextRequestId()
        {
            // ACK and VALUE arrive in one buffer; ending well before the 2000 ms timeout shows the
            // VALUE completed the request.
            var (response, ms) = Get(2000, r => Reply(r, new StatusFrame(FrameInfo.FrameType.GETVAL, FrameInfo.FrameStatus.ACK_OK))
                .Concat(Reply((ushort)(r + 1), new ValueCommand(Id, new byte[] { 0x0A, 0x0B }))));

            Assert.True(response.IsValid(), response.OptErrorText);
            Assert.True(ms < 1500, "ended by the timeout, not by the VALUE: " + ms + " ms");
            var value = Assert.IsType<ValueCommand>(Assert.Single(response.GetResponses(), p => p.Command is ValueCommand).Command);
            Assert.Equal(Id, value.Id);
            Assert.Equal(new byte[] { 0x0A, 0x0B }, value.Data);
        }

        [Theory]
        [InlineData("no reply")]
        [InlineData("other request id")]
        [InlineData("other nms id")]
        public void WithoutItsOwnReplyAGetFailsAtTheTimeout(string reply)
        {
            // A VALUE with request id R + 3, or for NMS id 9.1224, is not this GET's reply, so
            // like silence it must end in the 300 ms timeout.
            Func<ushort, IEnumerable<byte>> device = reply switch
            {
                "other request id" => r => Reply((ushort)(r + 3), new ValueCommand(Id, new byte[] { 1 })),
                "other nms id" => r => Reply((ushort)(r + 1), new ValueCommand((NmsId)"9.1224", new byte[] { 1 })),
                _ => null,
            };
            var (response, ms) = Get(300, device);

            Assert.False(response.IsValid());
            Assert.Equal("timeout", response.OptErrorText);
            Assert.DoesNotContain(response.GetResponses(), p => p.Command is ValueCommand);
            // The lower bound of 280 ms shows the request waited out the timeout.
            Assert.InRange(ms, 280, 2000);
        }

        [Fact]
        public void ATimeoutAfterTheReplyLeavesTheGetDone()
        {
            var protocol = (CommandLine.NmsProtocol)ProtocolFactory.CreateProtocol("norvinia_nmsg1p2:trntmo=300");
            var request = new Commands.GetRequest(NmsFrameTests.Host, NmsFrameTests.Node, Id);
            // Completes the context directly, without sending anything or starting a timer.
            var step = new TransactionContext(null, protocol, request, 2);
            step.CompleteRequest(true, "");
            // The first completion wins; the later timeout must not overwrite the valid result or
            // its empty error text.
            step.CompleteRequest(false, "timeout"); // the timer firing as the VALUE ends the request

            var response = (Commands.TransactionResponse)request.GetResponse();
            Assert.True(response.IsValid(), response.OptErrorText);
            Assert.Equal("", response.OptErrorText);
        }

        [Fact]
        public void AnErrorReplyFailsTheGetAtOnce()
        {
            // An ERROR with request id R + 1 fails the GET at once and names the error code in the
            // text.
            var (response, ms) = Get(2000, r => Reply((ushort)(r + 1), new ErrorMessage(FrameInfo.FrameType.GETVAL, ProtocolHelper.ErrorCode.ERROR_NO_ACCESS)));

            Assert.False(response.IsValid());
            Assert.Contains("ERROR_NO_ACCESS", response.OptErrorText);
            Assert.True(ms < 1500, "ended by the timeout, not by the ERROR: " + ms + " ms");
        }

        [Fact]
        public void ASendThatFailsLeavesTheLineFreeForTheNext()
        {
            var protocol = (CommandLine.NmsProtocol)ProtocolFactory.CreateProtocol("norvinia_nmsg1p2:trntmo=1000");
            Frame frame = new Commands.GetRequest(NmsFrameTests.Host, NmsFrameTests.Node, Id).GetFrame();
            // The failing send throws out of SendFrame; the next send must still go through within
            // 2 s, so the line is released on failure.
            Assert.Throws<IOException>(() => protocol.SendFrame(null, (sender, data) => throw new IOException("line lost"), frame));
            var sent = new List<List<byte>>();
            Assert.True(Task.Run(() => protocol.SendFrame(null, (sender, data) => sent.Add(data), frame)).Wait(2000), "the next send is blocked");
            Assert.Single(sent);
        }
    }

    public class MediaTests
    {
        [Fact]
        public void AShortIpAndPortGoToTcp()
        {
            // An address without a media prefix is taken as TCP and reported back unchanged.
            Assert.Equal("10.0.0.1:5555", MediaFactory.CreateMedia("10.0.0.1:5555").GetMediaAddress());
        }

        [Fact]
        public void AWordIsFoundAfterARepeatedFirstByte()
        {
            var matcher = new ByteSequenceMatcher("*H8_*");
            // The first asterisk starts a match that the second one breaks; that second asterisk
            // must start a new match, which completes once.
            foreach (byte b in HexCodec.GetUtf8Bytes("x**H8_*y"))
                matcher.MatchNextByte(b);
            Assert.Equal(1, matcher.GetTotalMatchCount());
        }

        [Fact]
        public void ScanningAfterAParseCountsTheNewText()
        {
            var parser = new JsmnParser();
            parser.Parse("{\"a\":[1,2]}");
            // The scan counts only the new text: object, key and value give 3 tokens.
            Assert.Equal(JsmnParser.ParseStatus.JSMN_SUCCESS, parser.ScanTokens("{\"b\":2}", out int count));
            Assert.Equal(3, count);
        }
    }

    /// <summary>
    /// The timer that bounds a request's wait (TransactionContext arms and disarms it per request).
    /// </summary>
    public class IntervalTimerTests
    {
        [Fact]
        public void TimerThreadsEndWhenReEnabledAtOnceOrDisposed()
        {
            // 50 ms interval; the handler records which thread each elapse runs on.
            var timer = new IntervalTimer(50);
            var threads = new BlockingCollection<Thread>();
            timer.AddElapsedHandler((sender, args) => threads.Add(Thread.CurrentThread));
            timer.SetEnabled(true);
            Assert.True(threads.TryTake(out Thread first, 2000), "never elapsed");
            timer.SetEnabled(false);
            // Disabling and enabling at once must leave only the new timer thread elapsing.
            timer.SetEnabled(true);
            Thread.Sleep(300);
            timer.Dispose();
            Thread.Sleep(100);
            Assert.NotEmpty(threads);
            // first was taken out, so every thread left came after the re-enable and none may be
            // the first thread.
            Assert.DoesNotContain(first, threads);
            int count = threads.Count;
            Thread.Sleep(200);
            // After Dispose no further elapses may arrive, so the count stays the same.
            Assert.Equal(count, threads.Count);
        }
    }
}
