/*
 * Decodes and encodes the fixed layouts of array row data. Each DataItem subclass reads its fields
 * from a byte array starting at an offset, reports its encoded length through GetSize, rebuilds
 * the same layout with ToBytes and renders readable text with Describe. Multi-byte fields are read
 * through a BitConverter round trip that hands the stored bytes, in their stored order, to
 * ByteWriter, and ToBytes writes them back with ByteWriter.ToByteArray at the same offsets.
 * ByteItem and IpDeviceItem take everything from the offset to the end of the array, while the
 * other layouts have a fixed size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calendar;
using Messages;

namespace Calendar
{
	/// <summary>
    /// Base abstract class for the array row items
	/// </summary>
    public abstract class DataItem
    {
        /// <summary>
        /// GetSize must equal the length of the array ToBytes returns, since the fixed-size items
        /// allocate their output buffer from it.
        /// </summary>
        public abstract int GetSize();

        public abstract byte[] ToBytes();

        public abstract string Describe();

        protected DataItem()
        {
        }
    }
}

namespace Messages
{
    public class ByteItem : DataItem
    {
        protected List<byte> _byteList = new List<byte>();

        /// <summary>
        /// Copies every byte from index to the end of data, so an index equal to data.Length gives
        /// an empty item and a negative index throws.
        /// </summary>
        public ByteItem( byte[] data, int index)
        {
            for(int i = index; i < data.Length; ++i )
            {
                _byteList.Add(data[i]);
            }
        }

        public override int GetSize()
        {
            return _byteList.Count;
        }

        public override string Describe()
        {
            // BitConverter.ToString renders the bytes as dash-separated hex pairs, so {0x0A, 0xFF}
            // becomes "Bytes: 0A-FF".
            return "Bytes: " + BitConverter.ToString(_byteList.ToArray());
        }

        public override byte[] ToBytes()
        {
            return _byteList.ToArray();
        }
    }

    /// <summary>
    /// Three-byte layout: a 16-bit value at offsets 0-1 followed by a flag byte at offset 2.
    /// </summary>
    public class RouteMacItem : DataItem
    {
        private UInt16 _rmac;
        private Byte   _flag;

        public RouteMacItem( UInt16 rmac, Byte flag )
        {
            _rmac = rmac;
            _flag = flag;
        }

        public RouteMacItem( byte[] data, int index )
        {
            // The BitConverter read and the GetBytes write use the same machine byte order, so
            // bytes index and index+1 reach ByteWriter.ToUInt16 unchanged; data must hold at least
            // index+3 bytes.
            _rmac = ByteWriter.ToUInt16( BitConverter.GetBytes( BitConverter.ToUInt16( data, index ) ) );
            _flag = data[index + 2];
        }

        public override int GetSize()
        {
            return 3;
        }

        public override string Describe()
        {
            // Only a flag of exactly 1 prints ON; 0 and every other value print OFF.
            return "RMAC: " + _rmac.ToString() + " Flag: " + (_flag == 1 ? "ON" : "OFF");
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[GetSize()];
            ByteWriter.ToByteArray( _rmac ).CopyTo( data, 0 );
            data[2] = _flag;
            return data;
        }
    }

    /// <summary>
    /// Two-byte layout with the modulation at offset 0 and the channel width at offset 1.
    /// </summary>
    public class ModulationItem : DataItem
    {
        private Byte _modulation;
        private Byte _channelWidth;

        public ModulationItem( Byte modulation, Byte channelWidth )
        {
            _modulation = modulation;
            _channelWidth = channelWidth;
        }

        public ModulationItem( byte[] data, int index )
        {
            _modulation = data[index];
            _channelWidth = data[index + 1];
        }

        public override int GetSize()
        {
            return 2;
        }

        public override string Describe()
        {
            return "Modulation: " + _modulation.ToString() + " Channel Widht: " + _channelWidth.ToString();
        }

        public override byte[] ToBytes()
        {
            return new byte[] { _modulation, _channelWidth };
        }
    }
}

namespace Commands
{
    /// <summary>
    /// Uses the ByteItem layout, in which every byte up to the end of the row is one sub-unit
    /// number.
    /// </summary>
    public class SubUnitsItem : ByteItem
    {
        public SubUnitsItem(byte[] data, int index) : base(data, index)
        {
        }

        public override string Describe()
        {
            string text = "SubUnits";
            foreach (byte unit in _byteList)
            {
                // Each byte is appended in decimal after a space, so bytes {3, 12} give "SubUnits
                // 3 12".
                text = text + " " + unit.ToString();
            }
            return text;
        }
    }

    /// <summary>
    /// Fourteen-byte layout: IP address at 0-3, CIDR at 4, mode at 5, and an eight-byte tail at
    /// 6-13. The tail holds a gateway address when mode is 1 and device characters for any other
    /// mode.
    /// </summary>
    public class IpConfigItem : DataItem
    {
        private UInt32 _ipAddr;
        private Byte   _cidr;
        private Byte   _mode;
        private UInt32 _gateway;
        private char[] _dev = new char[8];

        public IpConfigItem( byte[] data, int index )
        {
            _ipAddr = ByteWriter.ToUInt32( BitConverter.GetBytes( BitConverter.ToUInt32( data, index ) ) );
            _cidr = data[index + 4];
            _mode = data[index + 5];
            // In gateway mode only bytes 6-9 are read, and _dev keeps its eight default '\0'
            // characters. Any other mode needs index+14 bytes in data.
            if (_mode == 1)
            {
                _gateway = ByteWriter.ToUInt32( BitConverter.GetBytes( BitConverter.ToUInt32( data, index + 6 ) ) );
                return;
            }
            Array.Copy( data, index + 6, _dev, 0, 8 );
        }

        public IpConfigItem( UInt32 ipAddr, Byte cidr, UInt32 gateway )
        {
            _ipAddr = ipAddr;
            _cidr = cidr;
            _gateway = gateway;
            // This constructor always selects gateway mode, so ToBytes writes the gateway into the
            // tail.
            _mode = 1;
        }

        private IpConfigItem( UInt32 ipAddr, Byte cidr, byte[] device )
        {
            _ipAddr = ipAddr;
            _cidr = cidr;
            Array.Copy( device, _dev, _dev.Length );
            _mode = 0;
        }

        public override int GetSize()
        {
            return 14;
        }

        public override string Describe()
        {
            string text = "IP Addr: " + _ipAddr.ToString() + ", CIDR: " + _cidr.ToString() + ", mode: " + _mode.ToString();
            // The device text is built from all eight characters, including any trailing '\0'
            // padding.
            string tail = _mode == 1 ? " gateway:" + _gateway.ToString() : " device:" + new string(_dev);
            return text + tail;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[GetSize()];
            ByteWriter.ToByteArray( _ipAddr ).CopyTo( data, 0 );
            data[4] = _cidr;
            data[5] = _mode;
            // In gateway mode, bytes 10-13 stay zero from the array allocation.
            if (_mode == 1)
            {
                ByteWriter.ToByteArray( _gateway ).CopyTo( data, 6 );
            }
            else
            {
                for (int i = 0; i < _dev.Length; i++)
                {
                    // The cast keeps only the low eight bits of each character.
                    data[6 + i] = (byte)_dev[i];
                }
            }
            return data;
        }
    }

    /// <summary>
    /// Variable-length layout: IP address at 0-3, CIDR at 4, and an ASCII device name filling the
    /// rest of the array.
    /// </summary>
    public class IpDeviceItem : DataItem
    {
        private UInt32 _ipAddr;
        private Byte   _cidr;
        private string _device;

        public IpDeviceItem( UInt32 ipAddr, Byte cidr, string device )
        {
            _ipAddr = ipAddr;
            _cidr = cidr;
            _device = device;
        }

        public IpDeviceItem( byte[] data, int index )
        {
            _ipAddr = ByteWriter.ToUInt32( BitConverter.GetBytes( BitConverter.ToUInt32( data, index ) ) );
            _cidr = data[index + 4];
            // The name takes every byte after offset index+5, so this field must end the data. A
            // 9-byte row read at index 0 yields a 4-character name.
            _device = Encoding.ASCII.GetString( data, index + 5, data.Length - index - 5 );
        }

        public override int GetSize()
        {
            // Counts one byte per character, which matches Encoding.ASCII in ToBytes, where
            // characters outside ASCII become '?'. A device of "eth0" gives a size of 9.
            return 5 + _device.Length;
        }

        public override string Describe()
        {
            return "IPAddr: " + _ipAddr.ToString() + ", CIDR: " + _cidr.ToString() + ", device: " + _device;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[GetSize()];
            ByteWriter.ToByteArray( _ipAddr ).CopyTo( data, 0 );
            data[4] = _cidr;
            Encoding.ASCII.GetBytes( _device ).CopyTo( data, 5 );
            return data;
        }
    }

    /// <summary>
    /// Five-byte layout with the neighbor at 0-1, the remote at 2-3 and the quality at 4; DataSize
    /// is that length.
    /// </summary>
    public class PrRouteItem : DataItem
    {
		public const int DataSize = 5;

		private UInt16 _neighbor;
		private UInt16 _remote;
		private Byte   _quality;

		public override int GetSize()
		{
			return DataSize;
		}

		public PrRouteItem( UInt16 neighbor, UInt16 remote, Byte quality ) 
		{
			_neighbor = neighbor;
			_remote = remote;
			_quality = quality;
		}

		public PrRouteItem( byte[] data, int index )
		{
			// Uses the same order-preserving 16-bit read as the other items; data needs at least
			// index+5 bytes.
			_neighbor = ByteWriter.ToUInt16( BitConverter.GetBytes( BitConverter.ToUInt16( data, index ) ) );
			_remote = ByteWriter.ToUInt16( BitConverter.GetBytes( BitConverter.ToUInt16( data, index + 2 ) ) );
			_quality = data[index + 4];
		}

        public override string Describe()
        {
			return "PRRoute - Neighbor:" + _neighbor.ToString() + ", Remote: " + _remote.ToString() + ", Quality:" + _quality.ToString();
        }

        public override byte[] ToBytes()
        {
			byte[] data = new byte[GetSize()];
			ByteWriter.ToByteArray( _neighbor ).CopyTo( data, 0 );
			ByteWriter.ToByteArray( _remote ).CopyTo( data, 2 );
			data[4] = _quality;
			return data;
        }
    }
}
