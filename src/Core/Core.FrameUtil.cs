using System.Collections.Generic;
using Core;
using Calendar;
using Messages;
using Commands;

namespace Core
{
    /// <summary>
    /// Splits a receive buffer into checksummed frames and formats packets for output.
    /// </summary>
    public static class FrameUtil
    {
        #region handling incmoing content
        /// <summary>
        /// Handle icoming data
        /// </summary>
        /// <param name="inData">modified!</param>
        /// <param name="inFrames">(not cleared, only appended)</param>
        /// <param name="where">(for logging)</param>
        public static void ParseIncomingData(List<byte> inData, List<Packet> inFrames, string where)
        {
            // Positions are taken once, before any frame is removed; after a successful parse the
            // buffer shifts, so the call restarts instead of going on with old positions.
            List<int> arrPotentialStarts = FindAllStxIndexes(inData);

            if (arrPotentialStarts.Count > 0)
            {
                Log.Debug("NmsFrameUtil.HandleIncomingData: " + where + " InData.Count: " + inData.Count + " bytes, found " + arrPotentialStarts.Count + " STX positions");

                // A start that fails (too few bytes yet, bad length or bad CRC) is skipped and the
                // next 0x02 is tried, since 0x02 can also appear inside content.
                foreach (int pos in arrPotentialStarts)
                {
                    if (TryParseFrame(pos, inData, inFrames, where))
                    {
                        // call ourself recursively because there may be other data
                        // left in the incoming data (e.g. in heavy traffic a second packet may already be there).
                        // NOTE: inData is being modified in TryParseFrame...
                        Log.Debug("NmsFrameUtil.HandleIncomingData: " + where + " calling itself recursively, inData.Count: " + inData.Count);
                        FrameUtil.ParseIncomingData(inData, inFrames, where);
                        // Stops here because the recursive call has already dealt with the rest of
                        // the buffer.
                        return;
                    }
                }
            }
            else // no "packet starts" at all (no 0x02 at beginning)
            {
                //NOTE! each time if all data is rejected, remove all from buffer anyway:
                Log.Debug("NmsFrameUtil.HandleIncomingData: " + where + ", inData.Count: " + inData.Count + ". Clearing all buffer. No STX positions found. InData.Count: " + inData.Count + " bytes");
                // Without any 0x02 no frame can ever begin in these bytes, so keeping them would
                // only make the buffer grow.
                inData.Clear();
            }
        }
        /// <summary>
        /// line shortener
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private static List<int> FindAllStxIndexes(List<byte> list)
        {
            bool found = false;
            int startIdx = 0;
            List<int> arr = new List<int>();

            do
            {
                int idx = list.FindIndex(startIdx, delegate (byte b) { return (b == Frame._stx); });
                found = (idx >= 0);
                if (found)
                {
                    arr.Add(idx);
                    // Searching on from the next byte finds every 0x02, not only the first one.
                    startIdx = idx + 1;
                }
            } while (found);
            return arr;
        }

        /// <summary>
        /// Trys to recoginze the frameType from incoming data
        /// </summary>
        /// <param name="index">index of STX</param>
        /// <param name="ioData"></param>
        /// <param name="inFrames"></param>
        /// <param name="debug">parameter for debug message to know where the actually calling of this is initiated</param>
        /// <returns></returns>
        public static bool TryParseFrame(int index, List<byte> ioData, List<Packet> inFrames, string debug)
        {
            bool isComplete = false;

            // STX + 2 bytes content length + content + 2 bytes CRC
            if (index + 5 < ioData.Count)
            {
                ushort contLength = ByteConverter.ToUInt16(ioData.GetRange(index + 1, 2).ToArray()); // get content length
                // Example: a content length of 20 gives 1 + 2 + 20 + 2 = 25 bytes for the whole
                // frame.
                int allLen = contLength + 5; // calculate predicted frame length
                // 4096 is the maximum allowed content size, and it must not be too small by itself
                // (some size is needed for the routing header and the command).
                if (contLength <= 4096 && contLength > 5 && index + allLen <= ioData.Count)
                {
                    // check CRC
                    ushort r_crc = ByteConverter.ToUInt16(ioData.GetRange(index + allLen - 2, 2).ToArray()); // read CRC
                    ushort c_crc = Checksum.Compute(ioData.GetRange(index + 3, contLength).ToArray()); // calculate CRC of cont
                    Log.Debug("NmsFrameUtil.CheckPacket: " + debug + " All frame pot. received,  "
                        + "contLength: " + contLength
                        + " index: " + index
                        + " allLen: " + allLen
                        + " data.Count: " + ioData.Count
                        + " r_crc: " + r_crc
                        + " c_crc: " + c_crc);
                    if (r_crc == c_crc) // check CRC of cont
                    {
                        // packet is OK, put it to the queue
                        // A command the parser doesn't know is dropped with its frame.
                        try
                        {
                            inFrames.Add(new Packet(ioData.GetRange(index + 3, contLength)));
                        }
                        catch (System.ArgumentException e)
                        {
                            Log.Error("NmsFrameUtil.CheckPacket: " + debug + " dropping frame: " + e.Message);
                        }

                        int endIdx = (index + allLen);
                        Log.Debug("NmsFrameUtil.CheckPacket: " + debug + " OK, putting to handling (handled 0..." + "endIdx: " + endIdx + ")");
                        // Removes everything from the start of the buffer to the end of this
                        // frame, so bytes before an STX further in are dropped along with the
                        // frame.
                        ioData.RemoveRange(0, endIdx);

                        isComplete = true;
                    }
                    else
                    {
                        // STX + 2bytes cont lenght looks OK, but CRC is wrong,
                        // so the packet is CORRUPTED
                        Log.Error("[ProtNms.]NmsFrameUtil.Chk CRC fail. NorviniaNMS prot failure or wrong protocol(?) at " + debug
                                    + " contLength: " + contLength
                                    + " index: " + index
                                    + " allLen: " + allLen
                                    + " data.Count: " + ioData.Count
                                    + " r_crc: " + r_crc
                                    + " c_crc: " + c_crc);
                    }
                }
                else
                {
                    Log.Debug("NmsFrameUtil.CheckPacket: " + debug + " not enough bytes 1 " + ioData.Count + " yet, "
                        + "index: " + index
                        + " data.Count: " + ioData.Count);
                }
            }
            else
            {
                Log.Debug("NmsFrameUtil.CheckPacket: " + debug + " not enough bytes 0 " + ioData.Count + " yet, "
                    + "index: " + index
                    + " data.Count: " + ioData.Count);
            }

            return isComplete;

        }
        #endregion
        #region handling outgoing content
        public static void PrintPacket(Packet lItem)
        {
            System.Console.WriteLine(FrameUtil.FormatPacket(lItem));
        }
        /// <summary>
        /// Output looks like "source &gt; destination # REQID", with the request id in 4 hex
        /// digits, followed by the command text.
        /// </summary>
        public static string FormatPacket(Packet lItem)
        {
            string str_routing = FormatRouting(lItem.Routing());
            string str_command = lItem.Command.ToString();
            return str_routing + " " + str_command;
        }
        public static void PrintCommand(NmsCommand command)
        {
            System.Console.Write(command.ToString());
        }
        public static void PrintRouting(RoutingHeader routing)
        {
            System.Console.Write(FormatRouting(routing));
        }
        public static string FormatRouting(RoutingHeader routing)
        {
            return routing.SourceAddress().ToDottedString()
                + " > " + routing.DestinationAddress().ToDottedString()
                + " # " + routing.RequestId().ToString("X4");
        }
        #endregion
    }
}
