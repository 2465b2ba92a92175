using System.Collections.Generic;
using Core;
using Calendar;
using Messages;
using Commands;

namespace Messages
{
    /// <summary>
    /// NMSFrame description:
    ///
    /// StartText  - 1 byte
    /// Content length - 2 bytes
    ///
    /// Frame contents:
    ///     - Routing header - 8 bytes:
    ///         - flags - 1 byte
    ///         - Sequence number - 2 bytes random
    ///         - Destination address - 2 bytes; 12 bit node id and 4 bit subaddress
    ///         - Source address - 2 bytes; 12 bit node id and 4 bit subaddress
    ///         - Time to live - 1 byte
    ///     - Command
    ///
    /// End frame - 2 bytes CRC or other
    /// </summary>
    public class RawFrame : Frame
    {
        private List<byte> fullFrame = new List<byte>();
        private bool _valid = true;

        /// <summary>
        /// Reports whether parsing worked.
        /// </summary>
        public bool IsValid()
        {
            return _valid;
        }

        public RawFrame(byte[] inBytes)
            : base(null)
        {
            fullFrame.AddRange(inBytes);
            try
            {
                // Removes the STX, the length bytes and the 2 checksum bytes. Input that is too
                // short or fails to parse sets _valid to false and leaves _content null.
                _content = new Packet(fullFrame.GetRange(3, fullFrame.Count - 5));
            }
            catch (System.Exception)
            {
                _valid = false;
            }
        }

        public override void Serialize(List<byte> dataOut)
        {
            // Just content => Frame:
            dataOut.AddRange(fullFrame);
        }
    }
}
