/*
 * Hands out even request ids and holds the 8-byte routing header that carries them.
 * RequestIdGenerator steps a locked counter by 2 and wraps it below 65535. It can start from a
 * random even value, from a given value rounded down to even, or from 2. RoutingHeader keeps
 * flags, request id, destination, source and time-to-live, and parses and serializes them in that
 * same byte order. SetFlag changes single flag bits, which can be named by bit number or by alias.
 */
using Core;
using Calendar;
using Messages;
using Commands;

namespace Core
{
    public class RequestIdGenerator
    {

        /// <summary>
        /// Guards _reqId during increment and reset. RequestId() reads the field without this lock.
        /// </summary>
        private object _countProtectionLock = new object();
        private const int _step = 2;
        /// <summary>
        /// One Random is shared by every instance and seeded from the current millisecond (0 to
        /// 999). It is locked before use because System.Random is not thread-safe.
        /// </summary>
        private static System.Random _rand = new System.Random(System.DateTime.Now.Millisecond);
        /// <summary>
        /// Bounds both the random start value and the point at which the counter wraps.
        /// </summary>
        private const int _randomMax = 65533;
        /// <summary>
        /// Without a random start, the counter begins at 2, so the first NextRequestId returns 4.
        /// </summary>
        private ushort _reqId = _step;

        private ushort RandomEvenValue()
        {
            ushort val;
            lock (_rand)
                val = (ushort)(_rand.Next() % _randomMax);
            // Next() % 65533 gives 0 to 65532, and subtracting the odd bit makes it even: 65531
            // becomes 65530.
            return (ushort)(val - val % 2);
        }

        /// <summary>
        /// Static helper that adds 1 with no step and no lock. The ushort cast turns 65535 into 0.
        /// </summary>
        public static ushort IncrementValue(ushort lates)
        {
            return (ushort)(lates + 1);
        }

        private ushort IncrementRequestId()
        {
            ushort retNum = 0;
            lock (_countProtectionLock)
            {
                // Because values stay even, the sequence runs 65530, 65532, 65534 and then wraps
                // to 0 plus the step, which is 2. Increments never return 0 or an odd id.
                if (_reqId >= _randomMax)
                {
                    _reqId = 0;
                }
                _reqId += _step;
                retNum = _reqId;
            }
            return retNum;
        }

        /// <summary>
        /// Returns the last issued value without advancing the counter.
        /// </summary>
        public ushort RequestId()
        {
            return _reqId;
        }

        /// <summary>
        /// use true only if counter is not the base counter...
        /// </summary>
        public RequestIdGenerator(bool bUseRndDefault)
        {
            // With false, the counter keeps its default of 2 and no random draw happens.
            if (bUseRndDefault)
            {
                ResetRequestId(); // get the first item under protection
            }
        }

        public RequestIdGenerator(ushort startAt)
        {
            // An odd start is rounded down: 7 becomes 6, so the first NextRequestId returns 8.
            _reqId = (ushort)(startAt - startAt % 2);
        }

        /// <summary>
        /// Sets a random even base and then advances it once. A random draw of 100 returns 102.
        /// </summary>
        public ushort ResetRequestId()
        {
            lock (_countProtectionLock)
            {
                _reqId = RandomEvenValue();
            }
            return NextRequestId();
        }

        public ushort NextRequestId()
        {
            return IncrementRequestId();
        }
    }
    ///<summary>
    /// Contains the general routing information
    /// flags(1 byte) + sequence number(2 bytes) + destination address (2 bytes) + source address (2 bytes) + ttl (1 byte) = 8 bytes
    ///</summary>
    public class RoutingHeader
    {
        public enum RoutingFlags : int
        {
            /// <summary>
            /// These values are bits 0, 4 and 5, the same bits SetFlag reaches through the names
            /// "sm", "mc" and "nr".
            /// </summary>
            RF_WAIT = 0x01,
            RF_MULTICAST = 0x10,
            RF_REQRES = 0x20,
        }
        /// <summary>
        /// 1 flag byte + 2 request id + 2 destination + 2 source + 1 ttl = 8 bytes.
        /// </summary>
        public const int Lenght = 8;

        private byte _flags;
        private Address _daddr;
        private Address _saddr;
        private ushort _reqId;
        /// <summary>
        /// Headers built from addresses start with ttl 250. The copy and parsing constructors
        /// overwrite it.
        /// </summary>
        private byte _ttl = 250;

        public byte Flags()
        {
            return _flags;
        }
        public void Flags(byte value)
        {
            _flags = value;
        }

        public Address DestinationAddress()
        {
            return _daddr;
        }

        public Address SourceAddress()
        {
            return _saddr;
        }

        public ushort RequestId()
        {
            return _reqId;
        }

        public void RequestId(ushort value)
        {
            _reqId = value;
        }

        public byte Ttl()
        {
            return _ttl;
        }

        public void Ttl(byte value)
        {
            _ttl = value;
        }

        public void SetSourceAddress(Address source)
        {
            _saddr = source;
        }

        public void SetDestinationAddress(Address destination)
        {
            _daddr = destination;
        }

        public RoutingHeader(Address source, Address destination)
        {
            _daddr = destination;
            _saddr = source;
            // Without an explicit id, the request id is 2, which is the same as a fresh
            // generator's starting value.
            _reqId = 2;
        }

        /// <summary>
        /// Copy contructor.
        /// </summary>
        public RoutingHeader(RoutingHeader obj)
        {
            _flags = obj._flags;
            _reqId = obj._reqId;
            // The Address objects are shared, not duplicated. This is harmless because an Address
            // only changes its value inside its constructors.
            _daddr = obj._daddr;
            _saddr = obj._saddr;
            _ttl = obj._ttl;
        }

        /// <summary>
        /// swap des. with src (needed for bridging)
        /// NOTE: this swap will be unwanted (corrupt data) in the first time of
        /// the request creating, because when we call the constructor above:
        /// (Address source, Address destination), we should call it as ( newSrc, newDest ) EXPLICITLY!
        /// </summary>
        public void SwapAddresses()
        {
            Address temp = _daddr;
            _daddr = _saddr;
            _saddr = temp;
        }

        /// <summary>
        /// Explicit req id for responses...
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="reqId"></param>
        public RoutingHeader(Address source, Address destination, ushort reqId)
        {
            _daddr = destination;
            _saddr = source;
            _reqId = reqId;
        }

        public RoutingHeader(System.Collections.Generic.List<byte> inBuff)
        {
            // Reads the same order that Serialize writes and needs at least 8 bytes in inBuff.
            _flags = inBuff[0];
            _reqId = ByteConverter.ToUInt16(inBuff.GetRange(1, 2).ToArray());
            // The ushort-to-Address conversion keeps all 16 bits, so the subunit comes from the
            // high nibble.
            _daddr = (Address)ByteConverter.ToUInt16(inBuff.GetRange(3, 2).ToArray());
            _saddr = (Address)ByteConverter.ToUInt16(inBuff.GetRange(5, 2).ToArray());
            _ttl = inBuff[7];
        }

        public void Serialize(System.Collections.Generic.List<byte> dataOut)
        {
            // Appends to dataOut without clearing it. Packet.Serialize relies on this so it can
            // add the command after the header.
            dataOut.Add(_flags);
            dataOut.AddRange(ByteConverter.GetBytes(_reqId));
            dataOut.AddRange(ByteConverter.GetBytes((ushort)_daddr));
            dataOut.AddRange(ByteConverter.GetBytes((ushort)_saddr));
            dataOut.Add(_ttl);
        }


        public byte GetFlags()
        {
            return _flags;
        }

        public void SetFlags(byte flags)
        {
            _flags = flags;
        }

        private int GetFlagBit(string flagOrHex)
        {
            int flagAsInteger = -1;

            // The input is trimmed and lowercased, so " MC " maps to bit 4. Unknown text gives -1.
            switch (flagOrHex.Trim().ToLower())
            {
                case "0":
                    flagAsInteger = 0;
                    break;
                case "1":
                    flagAsInteger = 1;
                    break;
                case "2":
                    flagAsInteger = 2;
                    break;
                case "3":
                    flagAsInteger = 3;
                    break;
                case "4":
                    flagAsInteger = 4;
                    break;
                case "5":
                    flagAsInteger = 5;
                    break;
                case "6":
                    flagAsInteger = 6;
                    break;
                case "7":
                    flagAsInteger = 7;
                    break;

                case "no response":
                    flagAsInteger = 5;
                    break;
                case "noresponse":
                    flagAsInteger = 5;
                    break;
                case "flags:nr":
                    flagAsInteger = 5;
                    break;
                case "nr":
                    flagAsInteger = 5;
                    break;

                case "multicast":
                    flagAsInteger = 4;
                    break;
                case "flags:mc":
                    flagAsInteger = 4;
                    break;
                case "mc":
                    flagAsInteger = 4;
                    break;

                case "sendmode":
                    flagAsInteger = 0;
                    break;
                case "send mode":
                    flagAsInteger = 0;
                    break;
                case "flags:sm":
                    flagAsInteger = 0;
                    break;
                case "sm":
                    flagAsInteger = 0;
                    break;
            }

            return flagAsInteger;
        }

        /// <summary>
        /// Set or unset flags of the routing header, using printable/voicable name, or
        /// its bit number:
        /// "0".."7": the bit number
        /// "sendmode", "send mode", "sm", "flags:sm": bit 0
        /// "multicast", "mc", "flags:mc": bit 4
        /// "no response", "noresponse", "nr", "flags:nr": bit 5
        /// </summary>
        /// <param name="flagOrName"></param>
        /// <param name="bValue"></param>
        /// <returns></returns>
        public byte SetFlag(string flagOrName, bool bValue)
        {
            // A null or empty name leaves the flags unchanged and returns them.
            if (string.IsNullOrEmpty(flagOrName))
            {
                return _flags;
            }

            int flagAsInteger = GetFlagBit(flagOrName);
            // An unrecognised name is ignored, and the current flags are returned.
            if (flagAsInteger < 0)
            {
                return _flags;
            }

            if (bValue)
            {
                // Example: flags 0x01 with SetFlag("nr", true) become 0x21. A later SetFlag("sm",
                // false) gives 0x20.
                _flags |= (byte)(1 << flagAsInteger);
            }
            else
            {
                _flags &= (byte)~(1 << flagAsInteger);
            }
            return _flags;
        }
    }
}
