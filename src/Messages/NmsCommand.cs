/*
 * Models the NMS commands that follow a packet's routing header. Each command class can read
 * itself from received bytes and write itself back out. CommandParser looks at the first byte and
 * builds the matching class, and each type lays out its remaining bytes its own way. GETVAL is
 * type, length and id; ACK is type, acknowledged type and status; VALUE reuses the DataMessage
 * layout. Only five of the eight types are parsed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Calendar;

namespace Messages
{
    /// <summary>
    /// The NMS command types and ACK statuses. The byte value is the first byte of a command on the
    /// wire.
    /// </summary>
    public static class FrameInfo
    {
        public enum FrameType : byte
        {
            GETVAL = 0x01,
            SETVAL = 0x02,
            VALUE = 0x03,
            ERROR = 0x04,
            ACK = 0x05,
            MULTI = 0x06,
            GETVLD = 0x07,
            SETVLD = 0x08
        }

        public enum FrameStatus : byte
        {
            ACK_OK = 0x00
        }
    }

    /// <summary>
    /// Base of the NMS commands carried after the routing header of a packet.
    /// </summary>
    public abstract class NmsCommand
    {
        protected FrameInfo.FrameType _dType;

        protected NmsCommand(FrameInfo.FrameType type)
        {
            _dType = type;
        }

        public FrameInfo.FrameType GetFrameType()
        {
            return _dType;
        }

        public string CommandName()
        {
            return _dType.ToString();
        }

        public abstract void Serialize(List<byte> dataOut);
        public abstract List<byte> GetPayload();
        public abstract void AppendPayload(List<byte> dataOut);
        public abstract NmsId GetId();

        /// <summary>
        /// An array element's payload starts with its 2-byte index; the rest is the element.
        /// </summary>
        public void AppendArrayPayload(List<byte> data, out int index)
        {
            // A null payload counts as empty. With fewer than two bytes the index stays -1 and
            // nothing is appended.
            List<byte> payload = GetPayload() ?? new List<byte>();
            index = -1;
            if (payload.Count >= 2)
            {
                // The index is big-endian, so payload {0x00, 0x03, 0xAA} gives index 3 and appends
                // only 0xAA.
                index = ByteConverter.ToUInt16(payload.GetRange(0, 2).ToArray());
                data.AddRange(payload.GetRange(2, payload.Count - 2));
            }
        }
    }

    /// <summary>
    /// VALUE: a value sent by the device; laid out as a SETVAL.
    /// </summary>
    public class ValueCommand : DataMessage
    {
        public ValueCommand(NmsId id, byte[] data) : base(id, data)
        {
            // _dType is assigned after the DataMessage base constructor has run, so the command
            // reports VALUE while keeping the base class's byte layout.
            _dType = FrameInfo.FrameType.VALUE;
        }

        public ValueCommand(List<byte> contents) : base(contents)
        {
            _dType = FrameInfo.FrameType.VALUE;
        }

        public ReadOnlyCollection<byte> GetValue()
        {
            return Data;
        }

        public NmsId GetNmsId()
        {
            return Id;
        }
    }

    /// <summary>
    /// GETVAL: type, length 2, data id.
    /// </summary>
    public class GetCommand : NmsCommand
    {
        public NmsId Id { get; private set; }

        public GetCommand(NmsId id) : base(FrameInfo.FrameType.GETVAL)
        {
            Id = id;
        }

        public GetCommand(List<byte> contents) : base(FrameInfo.FrameType.GETVAL)
        {
            // The id sits in bytes 2 and 3, after the type and length bytes, so contents needs at
            // least four bytes.
            Id = (NmsId)ByteConverter.ToUInt16(contents.GetRange(2, 2).ToArray());
        }

        public override void Serialize(List<byte> dataOut)
        {
            dataOut.Add((byte)_dType);
            // The length byte is always 2, the size of the id that follows.
            dataOut.Add(2);
            dataOut.AddRange(ByteConverter.GetBytes((ushort)Id));
        }

        /// <summary>
        /// A GET carries no value, so its payload is empty and appending adds nothing.
        /// </summary>
        public override List<byte> GetPayload() { return new List<byte>(); }
        public override void AppendPayload(List<byte> dataOut) { }
        public override NmsId GetId() { return Id; }
        public override string ToString() { return CommandName() + " " + Id.FormatDotted(); }
    }

    /// <summary>
    /// ACK: type, acknowledged command type, status.
    /// </summary>
    public class StatusFrame : NmsCommand
    {
        private FrameInfo.FrameType _acknowledged;
        private FrameInfo.FrameStatus _status;

        public StatusFrame(FrameInfo.FrameType acknowledged, FrameInfo.FrameStatus status) : base(FrameInfo.FrameType.ACK)
        {
            _acknowledged = acknowledged;
            _status = status;
        }

        /// <summary>
        /// Byte 0 is the ACK type itself, byte 1 the acknowledged type and byte 2 the status, so
        /// contents needs three bytes. The casts accept any byte value.
        /// </summary>
        public StatusFrame(List<byte> contents)
            : this((FrameInfo.FrameType)contents[1], (FrameInfo.FrameStatus)contents[2])
        {
        }

        public FrameInfo.FrameStatus GetStatus() { return _status; }

        public override void Serialize(List<byte> dataOut)
        {
            dataOut.Add((byte)_dType);
            dataOut.Add((byte)_acknowledged);
            dataOut.Add((byte)_status);
        }

        public override List<byte> GetPayload() { return new List<byte>(); }
        public override void AppendPayload(List<byte> dataOut) { }
        /// <summary>
        /// An ACK refers to no value id, so this returns null.
        /// </summary>
        public override NmsId GetId() { return null; }
        public override string ToString() { return CommandName() + " " + _acknowledged + " " + _status; }
    }

    /// <summary>
    /// Builds the command object for the bytes that follow a routing header.
    /// </summary>
    public static class CommandParser
    {
        public static NmsCommand Parse(List<byte> contents)
        {
            // The first byte picks the class. GETVLD, SETVLD, MULTI and any byte outside the enum
            // fall through to the exception below.
            switch ((FrameInfo.FrameType)contents[0])
            {
                case FrameInfo.FrameType.GETVAL:
                    return new GetCommand(contents);
                case FrameInfo.FrameType.SETVAL:
                    return new DataMessage(contents);
                case FrameInfo.FrameType.VALUE:
                    return new ValueCommand(contents);
                case FrameInfo.FrameType.ERROR:
                    return new ErrorMessage(contents);
                case FrameInfo.FrameType.ACK:
                    return new StatusFrame(contents);
            }
            throw new System.ArgumentException("Unknown NMS command type " + contents[0]);
        }
    }

    public abstract class PacketBase
    {
    }
}
