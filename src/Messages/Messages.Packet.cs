/*
 * Pairs a routing header with one command. When parsing content bytes, the first 8 bytes become
 * the header and the rest go to CommandParser. Serialize appends the header and then the command,
 * which is the same order. The address properties read from and write to the header, and the array
 * index is set to -1 by both constructors.
 */
using System.Collections.Generic;
using Core;
using Calendar;
using Messages;
using Commands;

namespace Messages
{
    ///<summary>
    /// Combines the routing header and command structures
    ///</summary>
    public class Packet : PacketBase
    {
        private int _arrIdx = -1;

        private RoutingHeader _routing;
        private NmsCommand _command;

        private int _protoOpt = 0;
        private int _protoOptPar = 0;

        public int ArrayIndex
        {
            get { return _arrIdx; }
            set { _arrIdx = value; }
        }

        public int ProtocolOption
        {
            get { return _protoOpt; }
            set { _protoOpt = value; }
        }

        public int ProtocolOptionParam
        {
            get { return _protoOptPar; }
            set { _protoOptPar = value; }
        }

        protected void ResetArrayIndex()
        {
            _arrIdx = -1;
        }

        public RoutingHeader Routing()
        {
            return _routing;
        }

        public NmsCommand Command
        {
            get { return _command; }
        }

        public Address SourceAddress
        {
            get { return _routing.SourceAddress(); }
            // Writes into the header object itself, so any other holder of the same RoutingHeader
            // sees the change.
            set { _routing.SetSourceAddress(value); }
        }

        public Address DestinationAddress
        {
            get { return _routing.DestinationAddress(); }
            set { _routing.SetDestinationAddress(value); }
        }

        public Packet(RoutingHeader routing, NmsCommand command)
        {
            ResetArrayIndex();
            _routing = routing;
            _command = command;
        }

        public Packet(List<byte> inData)
        {
            ResetArrayIndex();
            _routing = new RoutingHeader(inData.GetRange(0, RoutingHeader.Lenght));
            // Content shorter than 8 bytes makes GetRange throw an ArgumentException-derived
            // exception, and FrameUtil.TryParseFrame catches that and drops the frame.
            _command = CommandParser.Parse(inData.GetRange(RoutingHeader.Lenght, inData.Count - RoutingHeader.Lenght));
        }

        public void Serialize(List<byte> dataOut)
        {
            _routing.Serialize(dataOut);
            // Header first, then command: this matches the split done by the parsing constructor.
            _command.Serialize(dataOut);
        }
    }
}
