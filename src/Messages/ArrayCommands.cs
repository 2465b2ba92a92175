/*
 * Encodes array commands as ParameterValue payloads that start with the command byte and add the
 * fields each kind needs. IndexedRowCommand adds a 16-bit index and the row data, SimpleCommand
 * adds nothing, IndexedCommand adds only the index, and IdRowCommand adds the row data without an
 * index. The payloads are only encoded, and none of these types supports SetFromText.
 */
using System;
using Calendar;
using Messages;

namespace Messages
{
    /// <summary>
    /// Array command with an id, a row index and the row data
    /// </summary>
    public class IndexedRowCommand : ParameterValue
    {
        private byte _id;
        protected Row _row;
        private ushort _index;

        public byte CommandId
        {
            get { return _id; }
        }

        /// <summary>
        /// Write-only counterpart of CommandId; both use _id.
        /// </summary>
        public byte Id
        {
            set { _id = value; }
        }

        public ushort RowIndex
        {
            get { return _index; }
        }

        public ushort Index
        {
            set { _index = value; }
        }

        public IndexedRowCommand(byte id, Row row) : base(ParameterValue.DataKind.NONE, null, "")
        {
            _id = id;
            // The index is copied from the row at construction, so setting Index later changes the
            // encoded index without touching the row.
            _index = row.Index;
            _row = row;
        }

        public override string ToDisplayString()
        {
            return "ACMD id: " + _id.ToString() + ", index: " + _index.ToString();
        }

        public override void SetFromText(string text)
        {
            throw new NotSupportedException();
        }

        public override byte[] ToBytes()
        {
            byte[] rowData = _row.ToByteArray();
            // The layout is the id at 0, the index at 1-2 and the row data from 3 on, so a row
            // with 4 data bytes gives 7 bytes.
            byte[] data = new byte[3 + rowData.Length];
            data[0] = _id;
            ByteWriter.ToByteArray(_index).CopyTo(data, 1);
            rowData.CopyTo(data, 3);
            return data;
        }
    }

    /// <summary>
    /// Array command with an id only
    /// </summary>
    public class SimpleCommand : ParameterValue
    {
        private byte _id;

        public SimpleCommand(byte id) : base(ParameterValue.DataKind.NONE, null, "")
        {
            _id = id;
        }

        public override string ToDisplayString()
        {
            return "ACMD: " + _id.ToString();
        }

        public override void SetFromText(string text)
        {
            throw new NotSupportedException();
        }

        public override byte[] ToBytes()
        {
            // The payload is the single command byte.
            return new byte[] { _id };
        }
    }

    /// <summary>
    /// Array command with an id and a row index
    /// </summary>
    public class IndexedCommand : ParameterValue
    {
        private byte _id;
        private ushort _index;

        public byte CommandId
        {
            get { return _id; }
        }

        public byte Id
        {
            set { _id = value; }
        }

        public ushort RowIndex
        {
            get { return _index; }
        }

        public ushort Index
        {
            set { _index = value; }
        }

        public IndexedCommand(byte id, ushort index) : base(ParameterValue.DataKind.NONE, null, "")
        {
            _id = id;
            _index = index;
        }

        public override void SetFromText(string text)
        {
            throw new NotSupportedException();
        }

        public IndexedCommand(byte[] data) : base(ParameterValue.DataKind.NONE, null, "")
        {
            _id = data[0];
            // Reads the layout ToBytes writes: the command byte at 0, and bytes 1-2 passed in
            // stored order to ByteWriter.ToUInt16. Data needs at least 3 bytes.
            _index = ByteWriter.ToUInt16(BitConverter.GetBytes(BitConverter.ToUInt16(data, 1)));
        }

        public override string ToDisplayString()
        {
            return "ACMD id: " + _id.ToString() + ", index: " + _index.ToString();
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[3];
            data[0] = _id;
            ByteWriter.ToByteArray(_index).CopyTo(data, 1);
            return data;
        }
    }
}

namespace Commands
{
    /// <summary>
    /// Array command with an id and the row data
    /// </summary>
    public class IdRowCommand : IndexedRowCommand
    {
        public IdRowCommand(byte id, Row row) : base(id, row)
        {
        }

        /// <summary>
        /// Leaves out the index that the base class encodes, so 4 data bytes give a 5-byte payload.
        /// </summary>
        public override byte[] ToBytes()
        {
            byte[] rowData = _row.ToByteArray();
            byte[] data = new byte[1 + rowData.Length];
            data[0] = this.CommandId;
            rowData.CopyTo(data, 1);
            return data;
        }
    }
}
