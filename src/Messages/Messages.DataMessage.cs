/*
 * Carries a data id and its payload bytes. On the wire it is the base type byte, a length byte
 * equal to payload size plus 2, the two-byte id, and then the payload. The list constructor reads
 * that same layout, skipping the type byte at index 0. Every constructor passes SETVAL to the
 * base, whatever the source of the data.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Core;
using Calendar;
using Messages;
using Commands;

namespace Messages
{
    ///<summary>
    /// Universal format for values that are set or received.
    ///</summary>
    public class DataMessage : NmsCommand
    {
        private NmsId _id;
        private List<byte> _data = new List<byte>();

        public NmsId Id
        {
            get { return _id; }
        }

        public ReadOnlyCollection<byte> Data
        {
            // Each call wraps _data in a new read-only view, so callers cannot change the payload
            // through it.
            get { return new ReadOnlyCollection<byte>(_data); }
        }

        public DataMessage(NmsId id, byte[] data)
            : base(FrameInfo.FrameType.SETVAL)
        {
            _id = id;
            _data.AddRange(data);
        }

        public DataMessage(List<byte> contents)
            : base(FrameInfo.FrameType.SETVAL)
        {
            int len = contents[1]; // get content length
            _id = (NmsId)ByteConverter.ToUInt16(contents.GetRange(2, 2).ToArray()); // data id
            // The length byte counts the id plus the data. If it claims 10 but only 8 bytes
            // arrived, dataLen is min(8, 4) = 4. A length below 3 leaves the payload empty.
            int dataLen = System.Math.Min(len - 2, contents.Count - 4); // data length, limited to the received bytes
            if (dataLen > 0)
            {
                _data.AddRange(contents.GetRange(4, dataLen)); // data
            }
        }

        /// <summary>
        /// The array operation argument is not stored, so this builds the same message as the
        /// two-argument constructor.
        /// </summary>
        public DataMessage(NmsId id, ProtocolHelper.ArrayOperation subCmdType, byte[] data)
            : base(FrameInfo.FrameType.SETVAL)
        {
            _id = id;
            _data.AddRange(data);
        }

        public override string ToString()
        {
            return base.CommandName() + " " + _id.FormatDotted() + " data:" +
                " " + HexCodec.BytesToSlashHex(_data.ToArray());
        }
        public override void Serialize(List<byte> dataOut)
        {
            dataOut.Add((byte)_dType);
            // A 3-byte payload writes 5. The byte cast keeps only the low 8 bits of the count.
            dataOut.Add((byte)(_data.Count + 2)); // data id + data
            dataOut.AddRange(ByteConverter.GetBytes((ushort)_id)); // data id
            dataOut.AddRange(_data); // data
        }

        public override List<byte> GetPayload()
        {
            // Returns a separate list, so changes made by the caller do not reach the message.
            List<byte> copy = new List<byte>();
            foreach (byte value in _data)
            {
                copy.Add(value);
            }
            return copy;
        }

        public override void AppendPayload(List<byte> dataOut)
        {
            foreach (byte value in _data)
            {
                dataOut.Add(value);
            }
        }

        public override NmsId GetId()
        {
            return Id;
        }
    }
}
