using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Calendar;

namespace Core
{
    public abstract class MediaConnection
    {
        // constant values for connection strings from outside configurations
        public const string cRVCID_NAME = "rvcid";
        public const string cCONNTMO_NAME = "conntmo";
        public const string cCONNPREFIX_NAME = "prefix";
        public const string cCONNPREFIXTYPE_NAME = "prefixtype";

        protected string _connectionString = string.Empty;

        public enum MediaEvent : int
        {
            CONNECTED = 0,
            RX_BYTES = 1,
            TX_BYTES = 2,
            DISCONNECTED = 3,
            EXCEPTION = 4,
            RX_EXCEPTION = 5,
            TX_EXCEPTION = 6,
            CONNECTION_LOST = 7,
            UPSTREAM_RVCID_RCVD = 8
        }

        /// <summary>
        /// Media event towards the upper layers
        /// </summary>
        public delegate void MediaEventHandler(Object Sender, MediaEvent mediaEvent);
        protected MediaEventHandler eventH;


        // management stuff here...
        protected Mutex _safeAddToSumMutex = new Mutex(false);

        public string UniqueMCI = "";

        public string RVCID = "";

        // prefix to transmit automatically 
        public string CONNPREFIX = "";
        public string CONNTYPE = "crlf";

        // counter of exceptions (used for big trouble recovery)
        protected int _exceptionCount = 0;

        public const string cCidMagicWordStart = "+CID.";
        public const string cCidMagicWordEnd = ".DIC+";


        public const int cCidBufferSize = 128;

        protected byte[] cidBuffer = new byte[cCidBufferSize];
        protected int cidBytesRead = 0;
        protected int cidStartIndex = -1;
        protected int cidEndIndex = -1;
        protected ByteSequenceMatcher cidWordMatchStart;
        protected ByteSequenceMatcher cidWordMatchEnd;
        protected bool cidStartReceived = false;
        protected bool cidEndReceived = false;
        // synchronisation objects
        // ========================
        private readonly Object _openCloseLock = new Object();
        private readonly Object _writeLock = new Object();

        protected long totalBytesRead = 0;		// total bytes read

        public bool ConnectionOutBound = true;

        public DateTime DtOpened = DateTime.MinValue;		// date-time of OPENED
        
        protected int _connectionTmoMs = 0; // connection timeout

        public abstract string GetMediaType();
        public abstract string GetMediaAddress();
        public abstract bool CanRead();
        public abstract bool HasPendingInput();
        public abstract bool IsOpen();
        protected abstract void OpenInternal();
        protected abstract void WriteInternal(byte[] pSendBuffer, int offset, int size);
        protected abstract int ReadInternal(byte[] rRecBuffer, int offset, int capacity);
        protected abstract void CloseInternal();
        protected abstract void ApplyConnectionTimeoutInternal(int iValue);
        protected abstract void ApplyWriteTimeoutInternal(int iValue);
        protected abstract void ApplyMediaSettings(string sMediaType, Dictionary<string, string> mapOfAttrs);

        // constructor
        protected MediaConnection()
        {
        }


        /// <summary>
        /// Get current RVCID of this connection
        /// </summary>
        /// <returns></returns>
        public string GetRvcidValue()
        {
            return RVCID;
        }


        /// <summary>
        /// Check the receive buffer for the +CID.xyz.DIC+ magic
        /// word...
        /// </summary>
        /// <param name="rBuf"></param>
        protected void ScanForCid(byte[] rBuf)
        {
            bool matched = false;
            // The id is only looked for on inbound connections and only within the first 128
            // received bytes across all calls.
            if( ConnectionOutBound == false )
            {
                if( cidBytesRead < (cCidBufferSize-1) )
                {
                    for( int i=0; i<rBuf.Length; ++i )
                    {
                        if( cidBytesRead < cCidBufferSize )
                        {
                            cidBuffer[cidBytesRead++] = rBuf[i];
                            if( !cidStartReceived )
                            {
                                matched = cidWordMatchStart.MatchNextByte(rBuf[i]);
                                if( !cidStartReceived )
                                {
                                    if( matched == true )
                                    {
                                        Log.Info( "MediaSockTcpCli.ChkCidBRcv: " + GetMediaAddress() + " RVCID start received" );
                                        cidStartReceived = true;
                                        // The start index is the position just after the start
                                        // word, so the id begins there.
                                        cidStartIndex = cidBytesRead;
                                    }
                                }
                            }
                            else
                            {
                                matched = cidWordMatchEnd.MatchNextByte(rBuf[i]);
                                if( !cidEndReceived )
                                {
                                    if( matched == true )
                                    {
                                        Log.Info( "MediaSockTcpCli.ChkCidBRcv: " + GetMediaAddress() + " RVCID end received" );
                                        // calculate RVCID string
                                        string cidText = Encoding.UTF8.GetString(cidBuffer, cidStartIndex, cidBytesRead-(cidStartIndex)-cidWordMatchEnd.GetPatternLength());
                                        RVCID = cidText;
                                        // last item...
                                        cidEndReceived = true;
                                        cidEndIndex = i;
                                        Log.Info( "MediaSockTcpCli.ChkCidBRcv: " + GetMediaAddress() + " CID='" + cidText + "'" );
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }


        /// <summary>
        /// Get the connection identification string
        /// </summary>
        public string GetUniqueId()
        {
            // The id is built once and cached; a media type or address that changes later is not
            // reflected. Spaces become underscores, e.g. "Tcp Client" at "host 1" gives
            // "tcp_client:host_1".
            if (String.IsNullOrEmpty(UniqueMCI) == true)
            {
                UniqueMCI = "";
                if (GetMediaType() != null)
                {
                    UniqueMCI = UniqueMCI + GetMediaType().ToLower().Replace(" ", "_");
                }
                if (GetMediaAddress() != null)
                {
                    if (String.IsNullOrEmpty(UniqueMCI) == false)
                    {
                        UniqueMCI = UniqueMCI + ":";
                    }
                    UniqueMCI = UniqueMCI + GetMediaAddress().Replace(" ", "_");
                }
            }
            return UniqueMCI;
        }


        /// <summary>
        /// Returns target divided by max, not the sum; with addin 0 and max over 99000 the target
        /// is reset to zero instead. If the mutex is not obtained within 10 seconds, target is left
        /// untouched and 0 is returned.
        /// </summary>
        public int SafeAddToSum(ref int target, int addin, int max)
        {
            Boolean wasTheResultValid = _safeAddToSumMutex.WaitOne(10000,false); // 10 S timeout

            int intAvvrageValue = 0;

            if (wasTheResultValid == true)
            {
                target = target + addin;

                if (addin == 0 && max > 99000)
                {
                    target = 0;
                }
                else
                {
                    // snapshot of the avvrage value as well 
                    // (if the application needs it..)
                    if (max > 0)
                    {
                        intAvvrageValue = target / max;
                    }
                }
                _safeAddToSumMutex.ReleaseMutex();
            }
            else
            {
                Log.Fatal( "IMedia.SafeAddToSum *** FATAL ERROR: Mutex wait failed ***" );
            }

            return intAvvrageValue;
        }

        /// <summary>
        /// Report a generic exception
        /// </summary>
        public void RaiseGenericException()
        {
            this.ReportException(MediaEvent.EXCEPTION, "");
        }


        /// <summary>
        /// Bump the exception counter; “pMethod” gives
        /// info about the exception to make debugging easier.
        /// </summary>
        public void ReportException(MediaEvent ecode, string pMethod)
        {
            // Adding 0 with max 1 reads the current count; the real increment follows after the
            // log line.
            Int32 previousCount = SafeAddToSum(ref this._exceptionCount, 0, 1);
            Log.Error("IMedia.RepExC * " + this.GetUniqueId() + " PrevCnt: " + previousCount.ToString() + " "  + ((int)ecode).ToString() + " " + pMethod );

            // update exception counter now
            SafeAddToSum(ref this._exceptionCount, 1, 0);

            // fire exception event which bubbles upwards
            RaiseEvent(ecode);
        }


        /// <summary>
        ///  Get current exception level
        /// </summary>
        /// <returns>Exception count</returns>
        public int GetExceptionCount()
        {
            return SafeAddToSum(ref this._exceptionCount, 0, 1);
        }


        /// <summary>
        /// Reset the existing exception counter
        /// </summary>
        public void ResetExceptionCount()
        {
            Log.Debug("IMedia.RstExC * " + this.GetUniqueId() + " reset exc cnt" );
            // Adding 0 with a max above 99000 is the reset path in SafeAddToSum.
            SafeAddToSum(ref this._exceptionCount, 0, 999999);
        }


        /// <summary>
        /// Make a delegate call toward upper layers of the protocol stack...
        /// </summary>
        /// <param name="mediaEvent"></param>
        public void RaiseEvent(MediaEvent mediaEvent)
        {
            if (eventH != null)
            {
                this.eventH(this, mediaEvent);
            }
            else
            {
                Log.Warning("IMedia.MakeDelegateCall: WARNING no handler. Evcode = " + mediaEvent.ToString() + " @ " + this.GetMediaType() + " " + this.GetMediaAddress());
            }
        }


        /// <summary>
        /// Install a delegate object
        /// </summary>
        /// <param name="handler"></param>
        public void SetEventHandler(MediaEventHandler handler)
        {
            eventH = handler;
        }


        public bool HasEventHandler
        {
            get
            {
                return eventH != null;
            }
        }


        /// <summary>
        /// Set Media Connection String
        /// </summary>
        /// <param name="rConnectionString"></param>
        public void SetConnectionString(string rConnectionString)
        {
            this._connectionString = rConnectionString;
        }


        /// <summary>
        /// Get Media Connection String
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString()
        {
            return this._connectionString;
        }


        /// <summary>
        /// Open connection
        /// </summary>
        public void OpenConnection()
        {
            // ensure that only one thread at a time is in here - this is important
            // as we share the same media object from multiple threads...
            lock (_openCloseLock)
            {
                Log.Debug("IMedia.Open " + GetMediaType() + ":" + GetMediaAddress());
                // The exception counter is cleared on every open attempt, even when the link is
                // already open.
                this._exceptionCount = 0;
                if (IsOpen() == false)
                {
                    OpenInternal();
                    if (IsOpen() == true)
                    {
                        this.DtOpened = DateTime.Now;
                        if (CONNPREFIX.Length > 0)
                        {
                            // Configuration text can spell line endings as an escaped "\r\n" or as
                            // 0x0D0A, 0x0D, 0x0A; these are turned into real control characters
                            // before sending.
                            string sPrefix = CONNPREFIX.Replace("\\r\\n", "\r\n").Replace("0x0D0A", "\r\n").Replace("0x0D", "\r").Replace("0x0A", "\n");

                            // if the "prefix" is supplied then the "connection" is to send this one immediately upon opening!
                            // the "prefixtype" can then be either "crlf" (to amend output) or nothing...
                            WriteBytes(new List<byte>(Encoding.UTF8.GetBytes(sPrefix)));
                            // Only the exact value "crlf" appends a line ending after the prefix.
                            if (CONNTYPE == "crlf")
                            {
                                WriteBytes(new List<byte>(Encoding.UTF8.GetBytes("\r\n")));
                            }
                        }
                    }
                    else
                    {
                        this.DtOpened = DateTime.MinValue;
                    }
                }
                else
                {
                    Log.Debug("IMedia.Open " + GetMediaType() + ":" + GetMediaAddress() + " (!)Already Open");
                }
            }
        }


        /// <summary>
        /// Write raw data to the media (list based)
        /// </summary>
        public void WriteBytes(List<byte> rData)
        {
            if (IsOpen() == true)
            {
                this.WriteData(rData.ToArray(), 0, rData.Count);
            }
        }


        /// <summary>
        /// Read raw data from the media (list based)
        /// </summary>
        public void ReadBytes(List<byte> rData)
        {
            if (IsOpen() == true)
            {
                try
                {
                    // At most 255 bytes per call; a read timeout is logged and leaves rData
                    // unchanged.
                    byte[] rbuff = new byte[255];
                    int irecvbytes = this.ReadData(rbuff, 0, rbuff.Length);
                    byte[] ntargetarray = new byte[irecvbytes];
                    Array.Copy(rbuff, ntargetarray, irecvbytes);
                    {
                        rData.AddRange(ntargetarray);
                    }
                }
                catch (TimeoutException)
                {
                    Log.Warning("IMedia.ReadList timeout @ " + GetMediaAddress());
                }
            }
        }


        /// <summary>
        /// Check media contents length
        /// </summary>
        /// <param name="rData"></param>
        public virtual int ReadAvailable(List<byte> rData)
        {
            return 0;
        }


        /// <summary>
        ///  Get copy of the received data from media (virtual method)
        /// </summary>
        public virtual List<byte> PollReceivedData()
        {
            return new List<byte>();
        }


        /// <summary>
        /// Check if we expect to get client connections...
        /// </summary>
        /// <returns></returns>
        public virtual int GetPendingCount()
        {
            return 0;
        }

        /// <summary>
        /// WRITE
        /// </summary>
        public void WriteData(byte[] pSendBuffer, int offset, int size)
        {
            lock (_writeLock)
            {
                // The trace shows at most the first 1000 bytes counting from the buffer start, not
                // from the offset.
                Log.Trace("Media.Wr     v " + this.GetUniqueId() + ".TX len=" + size.ToString("D3") + " Data= " + HexCodec.BytesToHexWithSeparator(pSendBuffer, Math.Min(1000, size) /*min clause display only*/, " "));
                this.WriteInternal(pSendBuffer, offset, size);
            }
        }

        /// <summary>
        /// READ
        /// </summary>
        public int ReadData(byte[] rRecBuffer, int offset, int capacity)
        {
            int nReadBytes = this.ReadInternal(rRecBuffer, offset, capacity);
            if (nReadBytes > 0)
            {
                Log.Trace("Media.Rd     ^ " + this.GetUniqueId() + ".RX len=" + nReadBytes.ToString("D3") + " Data= " + HexCodec.BytesToHexWithSeparator(rRecBuffer, nReadBytes, " "));
            }
            return nReadBytes;
        }

        /// <summary>
        /// Close connection
        /// </summary>
        public void CloseConnection()
        {
            // ensure that only one thread at a time is in here - this is important
            // as we share the same media object from multiple threads...
            lock (_openCloseLock)
            {
                if (IsOpen() == true)
                {
                    Log.Debug("IMedia.Close " + GetMediaType() + ":" + GetMediaAddress());
                    this.CloseInternal();
                    this.DtOpened = DateTime.MinValue;
                }
                else
                {
                    Log.Debug("IMedia.Close " + GetMediaType() + ":" + GetMediaAddress() + " (!)Already closed");
                }
            }
        }

        public void SetConnectionTimeout(int iMs)
        {
            this._connectionTmoMs = iMs;
        }


        public int GetConnectionTimeout()
        {
            return this._connectionTmoMs;
        }


        public void ApplyConnectionTimeout(int iValue)
        {
            this.ApplyConnectionTimeoutInternal(iValue);
        }


        public void ApplyWriteTimeout(int iValue)
        {
            this.ApplyWriteTimeoutInternal(iValue);
        }


        /// <summary>
        /// Media Application interface - start using a media object with a certain
        /// connection configuration 
        /// </summary>
        /// <param name="connectionString"></param>
        public void ApplyMediaConnectionString(string connectionString)
        {
            string sCnctName, sCnctAttrs;
            Dictionary<string, string> mapOfAttrs;

            this._connectionString = connectionString;
            sCnctName = MediaFactory.GetMediaType(connectionString);
            sCnctAttrs = MediaFactory.GetMediaParams(connectionString);
            // Both the media type and its parameters must be present, otherwise this logs and
            // throws after the connection string has already been stored.
            if (!String.IsNullOrEmpty(sCnctName) && !String.IsNullOrEmpty(sCnctAttrs))
            {
                mapOfAttrs = MediaFactory.ParseParameters(sCnctAttrs);
                this.ApplyMediaSettings(sCnctName, mapOfAttrs);
            }
            else
            {
                Log.Error("IMedia.ApplyMedia Invalid media connection string: '" + connectionString + "'");
                throw new Exception("Invalid media connection string: '" + connectionString + "'");
            }
        }
    }
}
