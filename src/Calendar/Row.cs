/*
 * Holds one array row as a 16-bit index plus its data bytes, either split from raw response bytes
 * or built from both parts. ToByteArray returns only the data part, so encoding a row never
 * includes the index.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Calendar
{
	/// <summary>
    /// Implementation of an array row: index and row data
	/// </summary>
    public class Row
    {
        protected List<byte> _rowItems = new List<byte>();
        protected ushort _index;

        public byte[] ToByteArray()
        {
            return _rowItems.ToArray();
        }

        public ushort Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public int ItemCount
        {
            get { return _rowItems.Count; }
        }

        private void InitFromList(ReadOnlyCollection<byte> alist)
        {
            List<byte> blist = new List<byte>(alist);
            // The first two bytes hold the row index
            _index = ByteWriter.ToUInt16(blist.GetRange(0, 2).ToArray());
            // Needs at least two bytes or GetRange throws. Three input bytes give an index built
            // from the first two and one data byte.
            _rowItems = blist.GetRange(2, blist.Count - 2);
        }

        public Row(ReadOnlyCollection<byte> alist)
        {
            // Assign _rowItems and _index
            InitFromList(alist);
        }

        public Row(byte[] array)
        {
            ReadOnlyCollection<byte> alist =
                new ReadOnlyCollection<byte>(array);
            InitFromList(alist);
        }

        public Row(ushort index, byte[] data)
        {
            _index = index;
            _rowItems.AddRange(data);
        }

        /// <summary>
        /// Leaves the data empty, so ItemCount is 0 and ToByteArray returns an empty array.
        /// </summary>
        public Row(ushort index)
        {
            _index = index;
        }
    }

}
