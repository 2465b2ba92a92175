using System;
using System.Collections.Generic;
using System.Threading;
using Calendar;

namespace Core
{
    /// <summary>
    /// Telegram Engine text trn item (internal transaction format)
    /// 
    /// represents a telegram trn (descriptor) item
    /// </summary>
    public class TextTransaction
    {
        public const string DataAtomKeyValueSeparator = "=";
        public const string DataAtomSeparator = ";";

        // events & delegates
        // ==================
        public delegate void CompletionHandler(object sender, TextTransaction resultFrom, object refobj);

        // event/delegate stuff
        protected CompletionHandler _completionHandler;

        // other useful house-keeping stuff
        // ================================
        protected int _iWorkQueueId;

        protected int _iNetworkConnectionWorkQueueId;

        // in case of a node having other nodes to ask things first, we keep count.
        public int SubTrnItemsOrigTotal;
        public int SubTrnItemsTotal;
        public int SubTrnItemsReceived;

        public bool Aborted;

        // Attributes and ints
        // ===================
        public delegate void DataSendHandler(System.Collections.Generic.List<byte> data);

        protected DataSendHandler _sendData;

        // tele trn type
        public enum TrnType : int
        {
            /* 0 */ NOT_SET = 0,
            /* 1 */ GET,
            /* 2 */ SET,
            /* 3 */ VALUE,
            /* 4 */ STATUS,
            /* 5 */ PING,
            /* 6 */ WINK,
            /* 7 */ RESTART,
            /* 8 */ IDENTITY,
            /* 9 */ SPONT,
            /*10 */ TEST,
            /*11 */ OPEN,
            /*12 */ CLOSE,
            /*13 */ TRANSP,
            /*14 */ INTERNAL,
            /*15 */ GETVLD,
            /*16 */ SETVLD,
            /*17 */ MEDIAEXCHANGE
        }

        protected TrnType _trnType;

        private Object refobject;		// reference to object used when calling completion handler
        private Object secondaryState;		// additional state object
        private Object tertiaryState;		// additional state object
        private Object _refTrnItem;

        private TextTransaction _upstreamResponse;
        private TextTransaction _ttiOrig;

        // Timing statistics
        // =================
        public DateTime dtExecutionStart = DateTime.Now;
        public DateTime dtExecutionEnd = DateTime.Now;

        // management stuff
        // ================
        protected ManualResetEvent _mrevIsReady = new ManualResetEvent(false);

        // Member variables
        // ================
        public MessageFrame Content = new MessageFrame();

		//compatible pre 2014-02
        public string transpframe = "";

		private bool _execSubJobsStarted;
		private bool _execSubJobsEnded;

        // ==============================================
        // check how many ongoing transactions we have
        // in the overall protocol engine, for each media
        private System.Collections.Generic.List<string> _ongoingTrns = new System.Collections.Generic.List<string>();
        private Object _ongoingTrnsLock = new Object();


        /// <summary>
        /// Integer job ids are stored as their decimal text, so AddOngoingJob(7) and
        /// AddOngoingJob("7") name the same job.
        /// </summary>
        public int AddOngoingJob(int jobId)
        {
            return this.AddOngoingJob( jobId.ToString() );
        }

        public int AddOngoingJob(string sJobid)
        {
            int retval = 0;
            lock (this._ongoingTrnsLock)
            {
                // The duplicate check compares whole strings, so "7" added twice is logged as an
                // error and still counts once; the return value is the count after the attempt
                // either way.
                if (this._ongoingTrns.Exists(delegate(string x) { return x == sJobid; } ) == false)
                {
                    this._ongoingTrns.Add(sJobid);
                    Log.Debug("TextTrn.OngTrnAdd ****** " + sJobid + " add success. New count=" + this._ongoingTrns.Count.ToString());
                }
                else
                {
                    Log.Error("TextTrn.OngTrnAdd ****** " + sJobid + " - jobid already exists. Count=" + this._ongoingTrns.Count.ToString());
                }
                retval = this._ongoingTrns.Count;
            }
            return retval;
        }


        /// <summary>
        /// Removing an id that is not present only logs an error; the returned count is unchanged
        /// in that case.
        /// </summary>
        public int RemoveOngoingJob(string sJobid)
        {
            int retval = 0;
            lock (this._ongoingTrnsLock)
            {
                if (this._ongoingTrns.Exists(delegate(string x) { return x == sJobid; }) == true)
                {
                    this._ongoingTrns.Remove(sJobid);
                    Log.Debug("TextTrn.OngTrnRm  ****** " + sJobid + " remove success. New count=" + this._ongoingTrns.Count.ToString());
                }
                else
                {
                    Log.Error("TextTrn.OngTrnRm  ****** " + sJobid + " - jobid does not exist. Count=" + this._ongoingTrns.Count.ToString());
                }
                retval = this._ongoingTrns.Count;
            }
            return retval;
        }

        /// <summary>
        /// get the current count of ongoing trns
        /// </summary>
        /// <returns></returns>
        public int GetOngoingJobCount()
        {
            int retval = 0;
            lock (this._ongoingTrnsLock)
            {
                retval = this._ongoingTrns.Count;
            }

            return retval;
        }


        /// <summary>
        /// clear the current ongoing trn count
        /// </summary>
        public void ClearOngoingJobs()
        {
            lock (this._ongoingTrnsLock)
            {
                this._ongoingTrns.Clear();
            }
        }


        public int RemoveOngoingJob(int jobId)
        {
            return this.RemoveOngoingJob(jobId.ToString());
        }
        
		/// <summary>
		/// Has execute subjobs been called on this ?
		/// </summary>
		public bool ExecSubJobsStarted
		{
			set
			{ _execSubJobsStarted = value; }
			get
			{ return _execSubJobsStarted; }
		}


		/// <summary>
		/// Have all subjobs finished ?
		/// </summary>
		public bool ExecSubJobsEnded
		{
			set
			{ _execSubJobsEnded = value; }
			get
			{ return _execSubJobsEnded; }
		}


		/// <summary>
		/// public property member used to get/set the frame operation
		/// </summary>
		public string Operation
		{
			set
			{ Content.SetOperation(value); }
			get
			{ return Content.GetOperation(); }
		}


		/// <summary>
		/// public property member used to get/set the application message type
		/// </summary>
		public string AppMessageType
		{
			set
			{ Content.SetAppMessageType(value); }
			get
			{ return Content.GetAppMessageType(); }
		}


		/// <summary>
		/// public property member used to get/set the protocol
		/// </summary>
		public string Protocol
		{
			set
			{ Content.SetProtocol(value); }
			get
			{ return Content.GetProtocol(); }
		}


		/// <summary>
		/// public property member used to get/set public protocol 'network'
		/// </summary>
		public string NetworkName
		{
			set
			{ Content.network = value; }
			get
			{ return Content.network; }
		}


		/// <summary>
		/// public property member used to get/set public protocol 'fromdevice'
		/// </summary>
		public string FromDevice
		{
			set
			{ Content.fromdevice = value; }
			get
			{ return Content.fromdevice; }
		}


		/// <summary>
		/// public property member used to get/set public protocol 'todevice'
		/// </summary>
		public string ToDevice
		{
			set
			{ Content.todevice = value; }
			get
			{ return Content.todevice; }
		}


		/// <summary>
		/// public property member used to get/set the public protocol frame data (in its parsed form)
		/// </summary>
		public System.Collections.Generic.List<DataRecord> DataAtoms
		{
			set
			{ Content.Data = value; }
			get
			{ return Content.Data; }
		}


		/// <summary>
		/// public property member used to get/set the frame content length
		/// </summary>
		public int ContinuationCount
		{
			set
			{ Content.contmoms = value; }
			get
			{ return Content.contmoms; }
		}


        /// <summary>
        /// public property member used to retrieve list of things to ignore
        /// </summary>
        public string IgnoreErrorsFlag
        {
            get
            {
                return Content.ignoreerrors;
            }
        }


        /// <summary>
        /// When connection errors happen they are accounted for and also stored in the
        /// transaction itself
        /// </summary>
        /// <returns>The TOTAL count of connection errors</returns>
        public int IncrementConnErrorCount()
        {
            Log.Debug("TxtTrnItem:IncConnErrorsOccured( )/" + this.Content.GetOperation() + " #" + this._iWorkQueueId.ToString() );
            return Content.IncrementConnectionErrors(  );
        }


        public int GetConnErrorCount()
        {
            return Content.GetConnectionErrorsCount();
        }


        /// <summary>
        /// Convert string to enum
        /// </summary>
        /// <param name="stype"></param>
        /// <returns></returns>
        public TextTransaction.TrnType ParseTrnType(string stype)
        {
            // Matching ignores surrounding spaces and letter case; "IDENTIFY" and "TRANSPARENT"
            // are accepted as aliases, and any unknown text yields NOT_SET rather than an error.
            switch (stype.Trim().ToUpper())
            {
                case "NOT_SET":
                    return TrnType.NOT_SET;
                case "GET":
                    return TrnType.GET;
                case "SET":
                    return TrnType.SET;
                case "VALUE":
                    return TrnType.VALUE;
                case "STATUS":
                    return TrnType.STATUS;
                case "PING":
                    return TrnType.PING;
                case "WINK":
                    return TrnType.WINK;
                case "RESTART":
                    return TrnType.RESTART;
                case "IDENTIFY":
                    return TrnType.IDENTITY;
                case "IDENTITY":
                    return TrnType.IDENTITY;
                case "SPONT":
                    return TrnType.SPONT;
                case "TEST":
                    return TrnType.TEST;
                case "OPEN":
                    return TrnType.OPEN;
                case "CLOSE":
                    return TrnType.CLOSE;
                case "TRANSPARENT":
                case "TRANSP":
                    return TrnType.TRANSP;
                case "INTERNAL":
                    return TrnType.INTERNAL;
                case "GETVLD":
                    return TrnType.GETVLD;
                case "SETVLD":
                    return TrnType.SETVLD;
                case "MEDIAEXCHANGE":
                    return TrnType.MEDIAEXCHANGE;
            }
            return TrnType.NOT_SET;
        }


        /// <summary>
        /// get transaction type as string
        /// </summary>
        /// <returns>conv type to string</returns>
        public string TrnTypeName()
        {
            // Names come back in the canonical spelling, so an "IDENTIFY" or "TRANSPARENT" verb is
            // written out as "IDENTITY" or "TRANSP" after a parse and serialize round trip.
            switch (this._trnType)
            {
                case TrnType.NOT_SET:
                    return "NOT_SET";
                case TrnType.GET:
                    return "GET";
                case TrnType.SET:
                    return "SET";
                case TrnType.VALUE:
                    return "VALUE";
                case TrnType.STATUS:
                    return "STATUS";
                case TrnType.PING:
                    return "PING";
                case TrnType.WINK:
                    return "WINK";
                case TrnType.RESTART:
                    return "RESTART";
                case TrnType.IDENTITY:
                    return "IDENTITY";
                case TrnType.SPONT:
                    return "SPONT";
                case TrnType.TEST:
                    return "TEST";
                case TrnType.OPEN:
                    return "OPEN";
                case TrnType.CLOSE:
                    return "CLOSE";
                case TrnType.TRANSP:
                    return "TRANSP";
                case TrnType.INTERNAL:
                    return "INTERNAL";
                case TrnType.GETVLD:
                    return "GETVLD";
                case TrnType.SETVLD:
                    return "SETVLD";
                case TrnType.MEDIAEXCHANGE:
                    return "MEDIAEXCHANGE";

            }
            return "ERROR:UNKNOWN!";
        }


		/// <summary>
		/// Initialise
		/// </summary>
		public TextTransaction()
		{
			Aborted = false;
		}


		/// <summary>
		/// Initialise by parsing a text telegram line
		/// </summary>
		/// <param name="rCommand"></param>
		public TextTransaction(string rCommand) 
			{
				ParseTrnLine(rCommand);
			}


		/// <summary>
		/// protected member to take info from another object of the same type
		/// </summary>
		/// <param name="rTrnItem"></param>
        protected void CopyFrom(TextTransaction rTrnItem, bool bCopyContent)
        {
            // Variables
            // =========
            SubTrnItemsTotal = 0;
            SubTrnItemsReceived = 0;
            Aborted = false;
            this._trnType = rTrnItem._trnType;
            this._iWorkQueueId = rTrnItem._iWorkQueueId;
            this.transpframe = rTrnItem.transpframe;

            this._sendData = rTrnItem._sendData;
            this._completionHandler = rTrnItem._completionHandler;

            this.refobject = rTrnItem.refobject;
            this.secondaryState = rTrnItem.secondaryState;
            this.tertiaryState = rTrnItem.tertiaryState;

            this._refTrnItem = rTrnItem._refTrnItem;

            // With bCopyContent the frame is duplicated and then the routing fields are taken over
            // by CopyContent, which swaps from and to device; without it the copy shares the very
            // same frame object as the source.
            if( bCopyContent == true )
            {
                this.Content = new MessageFrame(rTrnItem.Content);

                TextTransaction.CopyContent(rTrnItem, this);

                // status fields - after this has been called
                this.Content.status = rTrnItem.Content.status;
                this.Content.errorStatus = rTrnItem.Content.errorStatus;
            }
            else
            {
                this.ReplaceContent(rTrnItem.Content);
            }
        }


		/// <summary>
		/// COPY CONSTRUCTOR!
		/// </summary>
		/// <param name="rTrnItem"></param>
		public TextTransaction(TextTransaction rTrnItem)
		{
            // CopyFrom with false already replaces the content, so this second ReplaceContent call
            // sets the same shared frame again.
            this.CopyFrom(rTrnItem, false);
            this.ReplaceContent(rTrnItem.Content);
		}


		/// <summary>
		/// COPY CONSTRUCTOR! BUT one can choose SERVER REPSONSE LINKING (aka no copy & use the original content )
		/// </summary>
		/// <param name="rTrnItem"></param>
		public TextTransaction( TextTransaction rTrnItem, bool bCopyContent )
		{
            this.CopyFrom(rTrnItem, bCopyContent);
		}
		

        /// <summary>
        /// Fills the parent frame from the child for a reply: from and to device are swapped, and
        /// the verb taken is the child's original verb rather than its current operation.
        /// </summary>
        public static void CopyContent(TextTransaction rChild, TextTransaction rParent)
        {
            rParent.Content.trnid = rChild.Content.trnid;
            rParent.Content.SetOperation(rChild.Content.GetOriginalVerb());
            {
                // OPTIONAL verbattr
                rParent.Content.verbattr = rChild.Content.verbattr;
            }
            {
                rParent.Content.SetNetwork(rChild.Content.GetNetwork());
            }
            {
                rParent.Content.SetFromDevice(rChild.Content.GetToDevice());
            }
            {
                rParent.Content.SetToDevice(rChild.Content.GetFromDevice());
            }
            {
                rParent.Content.retrybudget = rChild.Content.retrybudget;
            }
            {
                rParent.Content.meta1 = rChild.Content.meta1;
            }
            {
                // parallelism indicator
                rParent.Content.parallelism = rChild.Content.parallelism;
            }
            {
                rParent.Content.ignoreerrors = rChild.Content.ignoreerrors;
            }
        }


		/// <summary>
		/// constructor used to parse a text telegram and register a completion handler
		/// </summary>
		/// <param name="rRespondWith">the telegram as text</param>
		/// <param name="rResultHandler">the delegate where to call back for completion</param>
		public TextTransaction(string rRespondWith, CompletionHandler rResultHandler, object refobj)
		{
			ParseTrnLine(rRespondWith);
			SetCompletionHandler(rResultHandler, refobj);
		}


		/// <summary>
		/// when user wants to split the sub jobs (across threads ...) then mark these numbers
		/// up front!
		/// </summary>
		/// <param name="iSubTrnItemsTotal"></param>
		public void AddSubTrnItemsTotal(int iSubTrnItemsTotal)
		{
			// Adds to the running total instead of setting it, so calling it once per batch of
			// split sub jobs accumulates.
			SubTrnItemsTotal = SubTrnItemsTotal + iSubTrnItemsTotal;
		}


		/// <summary>
		/// Set completion handler for the delegate function
		/// </summary>
		/// <param name="rResultHandler">Delegate function</param>
		public void SetCompletionHandler(CompletionHandler rResultHandler)
		{
			_completionHandler = rResultHandler;
		}



		/// <summary>
		/// Get completion handler for the delegate function
		/// </summary>
		/// <returns>Delegate function</returns>
		public CompletionHandler GetCompletionHandler()
		{
			return _completionHandler;
		}

		
		/// <summary>
		/// Set handler for the delegate function with a associated reference object feature
		/// </summary>
		/// <param name="rResultHandler">Delegate function</param>
		public void SetCompletionHandler(CompletionHandler rResultHandler, Object refobj)
		{
			_completionHandler = rResultHandler;
			refobject = refobj;
		}

	
		/// <summary>
		/// Set the ref. object for the completion handler to use.
		/// </summary>
		/// <param name="refobj"></param>
		public void SetHandlerState(Object refobj)
		{
			refobject = refobj;
		}
		

		/// <summary>
		/// Get the ref. object for the completion handler to use.
		/// </summary>
		/// <returns>reference object as used...</returns>
		public Object GetHandlerState()
		{
			return refobject;
		}


		/// <summary>
		/// Set the ref. object #2.
		/// </summary>
		/// <param name="refobj"></param>
		public void SetSecondaryState(Object refobj)
		{
			secondaryState = refobj;
		}


		/// <summary>
		/// Get the ref. object #2.
		/// </summary>
		/// <returns>reference object as used...</returns>
		public Object GetSecondaryState()
		{
			return secondaryState;
		}


		/// <summary>
		/// Set the ref. object #3.
		/// </summary>
		/// <param name="refobj"></param>
		public void SetTertiaryState(Object refobj)
		{
			tertiaryState = refobj;
		}


		/// <summary>
		/// Get the ref. object #3.
		/// </summary>
		/// <returns>reference object as used...</returns>
		public Object GetTertiaryState()
		{
			return tertiaryState;
		}


		/// <summary>
		/// Set the ref. object for THE trnitem (reverse node handling!)
		/// </summary>
		/// <param name="refobj"></param>
		public void SetRefTrnItem( Object refobj )
		{
			_refTrnItem = refobj;
		}

		
		/// <summary>
		/// Get the ref. object for THE trnitem (reverse node handling!)
		/// </summary>
		public Object GetRefTrnItem()
		{
			return _refTrnItem;
		}


		/// <summary>
		/// Set associated work queue id
		/// </summary>
		/// <param name="iId">work queue id</param>
		public void SetWorkQueueId( int iId )
		{
			_iWorkQueueId = iId;
		}


		/// <summary>
		/// Get associated work queue id
		/// </summary>
		/// <returns>work queue id</returns>
		public int GetWorkQueueId()
		{
			return _iWorkQueueId;
		}


        public int GetNetworkWorkQueueId()
        {
            return this._iNetworkConnectionWorkQueueId;
        }


        public void SetNetworkWorkQueueId(int iId)
        {
            this._iNetworkConnectionWorkQueueId = iId;
        }


		/// <summary>
		/// set the trnitem uplink to the ORIGINAL object (needed for the repeater node)
		/// </summary>
		public void SetTtiOrig( TextTransaction rTTI )
		{
			_ttiOrig = rTTI;
		}


		/// <summary>
		/// get the object which is the orig. ttiobj
		/// </summary>
		/// <returns></returns>
		public TextTransaction GetTtiOrig()
		{
			return _ttiOrig;
		}


		/// <summary>
		/// set the trnitem response from upstream server...
		/// </summary>
		public void SetUpstreamResponse( TextTransaction rTTI )
		{
			_upstreamResponse = rTTI;
		}


		/// <summary>
		/// get the the upstream response ttiobj
		/// </summary>
		/// <returns></returns>
		public TextTransaction GetUpstreamResponse()
		{
			return _upstreamResponse;
		}

        
        /// <summary>
        /// member function used to set transaction type for packet
        /// </summary>
        /// <param name="nType"></param>
        public void SetTrnType(TextTransaction.TrnType nType)
        {
            // The frame operation is rewritten with the canonical type name, so an unknown verb
            // becomes "NOT_SET" in the frame.
            this._trnType = nType;
            this.Content.SetOperation(this.TrnTypeName());
        }
		

        public TrnType GetTrnType()
        {
            return this._trnType;
        }


		/// <summary>
		/// member function to set Transaction Contents value (copy).
		/// </summary>
		/// <param name="rMessage">Contents containing values to be used in transaction</param>
		public void SetContent(MessageFrame rMessage)
		{
			Content = new MessageFrame(rMessage);
			// SetTrnType rewrites the operation with the canonical name, and the next line puts
			// the caller's verb back, so the frame keeps the original spelling while _trnType
			// holds the parsed type.
			SetTrnType(ParseTrnType(Content.GetOperation()));
			Operation = rMessage.GetOperation();
		}


		/// <summary>
		/// member function to set Transaction Contents value (no copy).
		/// </summary>
		/// <param name="rMessage"></param>
        public void ReplaceContent(MessageFrame rMessage)
		{
			// Unlike SetContent the frame is shared, so later changes here are seen by every
			// holder of rMessage.
			Content = rMessage;
			SetTrnType(ParseTrnType(Content.GetOperation()));
			Operation = rMessage.GetOperation();
		}


        /// <summary>
        /// Check if a packet type is a status or internal packet
        /// </summary>
        /// <returns>TRUE: if the packet is STATUS or INTERNAL</returns>
        public bool IsStatusOrInternal()
        {
            if (this._trnType == TrnType.STATUS || this._trnType == TrnType.INTERNAL)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Check if we can callback now upwards...
        /// </summary>
        /// <param name="rFrom"></param>
        public bool InvokeCompletion(TextTransaction rFrom)
        {
            // Returns false when no handler is set so the caller can tell that nobody was
            // notified.
            if (this._completionHandler != null)
            {
                this._completionHandler(this, rFrom, this.refobject);
                return true;
            }

            // indicating that we didn't reach the handler...
            return false;
        }


        /// <summary>
        /// return a string representation of the object/item itself
        /// </summary>
        /// <returns>a string representing the object</returns>
        public override string ToString()
        {
            return this.Serialize();
        }


        /// <summary>
        /// return a string representation of the object/item itself
        /// </summary>
        /// <returns>a string representing the object</returns>
        public string Serialize()
        {
            return this.SerializeFields(false);
        }


        /// <summary>
        /// return a string representation of the object/item itself
        /// </summary>
        /// <returns>a string representing the object, optionally without the leading frame components</returns>
        public string SerializeFields(bool bStripAwayFirstFrameComponents)
        {
            string sPkt = "";
            
            if (bStripAwayFirstFrameComponents == false)
            {
				// Header layout is operation/protocol/network/from/to/ followed by the data part, the
				// same order ParseTrnLine reads.
				sPkt = sPkt + this.Operation + "/" + this.Protocol + "/" + this.NetworkName + "/" + this.FromDevice + "/" + this.ToDevice + "/";
			}

            bool bSemicolonNeeded = false;
            if (this.DataAtoms.Count > 0)
            {
                string sThisItemIdx = "";
                foreach (DataRecord datum in this.DataAtoms)
                {
                    sThisItemIdx = "";
                    if (bSemicolonNeeded == true)
                    {
						sPkt = sPkt + ";";
                    }
                    // check if we are dealing with array method -> ITEM[arridx]=val
                    if (datum.ArrIdx >= 0)
                    {
                        sThisItemIdx = "[" + datum.ArrIdx.ToString() + "]";
                    }
                    // end of array check!
                    if (String.IsNullOrEmpty(datum.ID))	// this might be a non key/value pair item?!
                    {
						sPkt = sPkt + datum.Value;
                    }
                    else
                    {
						sPkt = sPkt + datum.ID + sThisItemIdx + "=" + datum.Value;
                    }
                    bSemicolonNeeded = true;
                }
            }

            // Slashes in the transparent frame become dashes so the frame cannot add fields to the
            // slash-separated telegram.
            if (this._trnType == TrnType.TRANSP)
            {
                // append the transparent frame as well!
                sPkt = sPkt + this.transpframe.Replace("/", "-");
            }

            return sPkt;
        }


        /// <summary>
        /// write a string representation of the object/item to the console
        /// </summary>
        public void PrintToConsole()
        {
            Console.WriteLine(this.ToString());
        }


        /// <summary>
        /// Parse a text telegram line
        /// </summary>
        /// <param name="rCommand">Telegram line to parse</param>
        public void ParseTrnLine(string rCommand)
        {
            int icounter = 0;
            // The split drops nothing, so empty fields between slashes keep their positions, e.g.
            // "GET//net//dev/x=1" still puts "dev" in the to-device field.
            string[] sParts = rCommand.Trim().Split("/".ToCharArray());
            string sKVData = "";

            this.FromDevice = "";
            this.ToDevice = "";

            Aborted = false;

            if (this.Content == null)
            {
                this.Content = new MessageFrame();
            }
            DataAtoms.Clear();

            // if we have MORE than 5 pkt frame items, then the LAST part 
            // will be taken well as a whole - needed for LONG DATA structures
            if (sParts.Length > 5)
            {
                // <sender_pkt_part>slash<receiver_pkt_part>slash<network_pkt_part>slash<from_dev_pkt_part>slash<to_dev_pkt_part>slash<kvframe_pkt_part>
                int islash_index = rCommand.IndexOf('/');
                int islashc = 1;
                while (islashc < 5)
                {
                    islash_index++;
                    islash_index = rCommand.IndexOf('/', islash_index);
                    if (islash_index > 0)
                    {
                        islashc++;
                    }
                }
                sKVData = rCommand.Substring(islash_index + 1);
            }
            this.transpframe = "";
            // Go trough parts
            foreach (string sPart in sParts)
            {
                switch (icounter)
                {
                    // Pkt type
                    case 0:
                        // The type is stored directly rather than through SetTrnType, so the frame
                        // operation keeps the text as received.
                        _trnType = ParseTrnType(sPart);
                        Operation = sPart;
                        break;

                    // Protocol
                    case 1:
                        this.Protocol = sPart;
                        break;

                    // Network
                    case 2:
                        this.NetworkName = sPart;
                        break;

                    // From Device
                    case 3:
                        this.FromDevice = sPart;
                        break;

                    // To Device
                    case 4:
                        this.ToDevice = sPart;
                        break;

                    // KV Data
                    case 5:
                        int iarrayindex = -1;
                        if (!String.IsNullOrEmpty(sKVData) && sKVData.Trim().Length > 0)
                        {
                            string[] sKVParts = sKVData.Split(new string[] { DataAtomSeparator }, StringSplitOptions.None );
                            DataAtoms.Clear();
                            string sKVParts_i = "";
                            int islashstart = -1, islashend = -1;
                            foreach (string sKVPart in sKVParts)
                            {
                                DataRecord TempElement = new DataRecord();

                                // support for array way of appending packet data
                                // -----------------------------------------------
                                iarrayindex = -1;
                                sKVParts_i = sKVPart;
                                islashstart = sKVParts_i.IndexOf('[');
                                // islashend is the length between the brackets, so "A[3]" gives
                                // start 1 and length 1; a bracket in the first position or an
                                // empty pair is not treated as an index.
                                islashend = sKVParts_i.IndexOf(']') - islashstart - 1;

                                if (islashstart > 0 && islashend > 0)
                                {
                                    // check for array part first?
                                    if (HexCodec.TryParseInt(sKVParts_i.Substring(islashstart + 1, islashend).Trim(), out iarrayindex) == false)
                                    {
                                        iarrayindex = -1;
                                    }
                                    if (iarrayindex >= 0)
                                    {
                                        // The bracket is removed only when its decimal rendering
                                        // matches the text, so "A[03]" keeps its brackets while
                                        // the index still becomes 3.
                                        sKVParts_i = sKVParts_i.Replace("[" + iarrayindex.ToString() + "]", "");
                                    }
                                }


                                // A leading "=" (position 0) is not taken as a key separator.
                                // Split on "=" keeps only the second piece, so in "k=a=b" the
                                // value is just "a".
                                if (sKVPart.IndexOf(DataAtomKeyValueSeparator) > 0)
                                {
                                    string[] sKV = sKVPart.Split(DataAtomKeyValueSeparator.ToCharArray());
                                    // key id
                                    sKVParts_i = sKV[0];
                                    islashstart = sKVParts_i.IndexOf('[');
                                    islashend = sKVParts_i.IndexOf(']') - islashstart - 1;

                                    if (islashstart > 0 && islashend > 0)
                                    {
                                        // check for array part first?
                                        if (HexCodec.TryParseInt(sKVParts_i.Substring(islashstart + 1, islashend).Trim(), out iarrayindex) == false)
                                        {
                                            iarrayindex = -1;
                                        }
                                        if (iarrayindex >= 0)
                                        {
                                            sKVParts_i = sKVParts_i.Replace("[" + iarrayindex.ToString() + "]", "");
                                        }
                                    }
                                    TempElement.ID = sKVParts_i;
                                    TempElement.ArrIdx = iarrayindex;
                                    // Store value
                                    TempElement.Value = sKV[1];
                                }
                                else
                                {
                                    // no key... as way of feeding in a raw data string/block into the 
                                    // protocol engine
                                    TempElement.ID = sKVParts_i;
                                    TempElement.Value = "";
                                    TempElement.ArrIdx = iarrayindex;
                                }
                                DataAtoms.Add(TempElement);
                            }
                        }
                        break;

                    default:
                        break;
                }
                icounter++;
            }
        }


        /// <summary>
        /// Signal an event - thread will be invoked with "run-free"
        /// or a result set if so desired
        /// </summary>
        public void SignalReady()
        {
            this._mrevIsReady.Set();
        }


        /// <summary>
        /// Wait for the execution to be done and results are ready
        /// </summary>
        public void WaitUntilReady()
        {
            // Waits at most 60 seconds; on timeout it only logs a warning and returns as if ready,
            // so callers cannot tell the two outcomes apart.
            if (this._mrevIsReady.WaitOne(60000, false) == false)
            {
                Log.Warning("TextTrnItem.WaitDone: !!!!!!!!!!!!! No signal received for #" + this.GetWorkQueueId().ToString());
            }
            else
            {
                Log.Debug("TextTrnItem.WaitDone: Signal received for #" + this.GetWorkQueueId().ToString());
            }
        }


        /// <summary>
        /// Extra information supplied by derived classes
        /// </summary>
        /// <returns></returns>
        public virtual string GetExtraInfo()
        {
            return string.Empty;
        }
    }
}
