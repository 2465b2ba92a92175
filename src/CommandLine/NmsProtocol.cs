/*
 * Runs the request/response side of the NMS link on top of ProtocolBase. Outgoing items go into a
 * shared queue that ExecuteTransaction drains in order: a request gets a new request id and a
 * TransactionContext in the registry, while a response is serialized and sent at once. Incoming
 * bytes are parsed into packets under _recvMutex and then handled one by one. A packet is either
 * pushed to the transaction waiting for it, or, for GETVAL, MULTI and SETVAL frames, treated as a
 * host request that is acknowledged and raised as an event. FinishInternalStep and
 * CompleteTransactionItems turn a finished step's reply packets into DataItems on the caller's
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Messages;
using Calendar;
using System.Threading;
using System.Diagnostics;

namespace CommandLine
{
    public class NmsProtocol : ProtocolBase
    {
        /// <summary>
        /// Canonical protocol name; ProtocolFactory maps the alternative name below onto this one
        /// before choosing the protocol.
        /// </summary>
        public const string NMSProtocolName = "norvinia_nmsg1p2";
        public const string NMSProtocolDeprName = "nmsg1p2";

        public const string csParameterErrMod = "errmode";          // -errmode=1 will immediately fail the operation when error appears (normal behaviour is to wait until the timeout)
        /// <summary>
        /// Settings key for the transaction timeout in milliseconds; the constructor falls back to
        /// cDefaultTransactionTimeoutMs when the key is absent.
        /// </summary>
        public const string csParameterTrnTimeout = "trntmo";
        /// <summary>
        /// Settings key for the buffer reset options; the value is only stored and handed out by
        /// GetBufResetOpts.
        /// </summary>
        public const string csParameterBufReset = "bufreset";

        /// <summary>
        /// Hides the base class event of the same name; only OnResponseReceived raises this one.
        /// </summary>
        public new event ResponseReceivedHandler ResponseReceived = null;

        private const int cDefaultTransactionTimeoutMs = 4000;
        private int _cfgTrnTimeoutMs = cDefaultTransactionTimeoutMs;
        private int _cfgErrorFrameHandleMode = 0;         // 0 = Wait until timeout, 1 = Fail operation immediately
        /// <summary>
        /// -1 is the value kept when the bufreset setting is absent.
        /// </summary>
        private int _cfgBufResetOpts = -1;

        /// <summary>
        /// Diagnostic counters; every read, increment and reset goes through _diagCountLock, so a
        /// returned value matches the change just made.
        /// </summary>
        private int _diagCountReq = 0;
        private int _diagCountValue = 0;
        private int _diagCountError = 0;
        private int _diagCountTimeout = 0;
        private object _diagCountLock = new object();
        /// <summary>
        /// Created on the first StartTransaction call and then shared by every later
        /// StartTransaction call on this instance.
        /// </summary>
        private JobMetadata _noJobMeta = null;

        // Transaction context per NMS Request ID so we can have several transactions "in the air" simultaneously
        private TransactionRegistry _trnContexts = new TransactionRegistry();

        // nmsReqId contains unique request ID for that instance. Same ID is not reused during the execution session
        private RequestIdGenerator _nmsReqId = new RequestIdGenerator( false );

        public override string GetProtocolName() { return NMSProtocolName; }


        /// <summary>
        /// Reads each setting through SettingsLoader with its default as fallback, so a missing key
        /// leaves the default value in place.
        /// </summary>
        public NmsProtocol(Dictionary<string, string> settings)
        {
            _cfgErrorFrameHandleMode = SettingsLoader.GetIntOrDefault(settings, NmsProtocol.csParameterErrMod, 0);              // This will revert to default 0 on parameter error 
            _cfgTrnTimeoutMs = SettingsLoader.GetIntOrDefault(settings, NmsProtocol.csParameterTrnTimeout, cDefaultTransactionTimeoutMs);
            _cfgBufResetOpts = SettingsLoader.GetIntOrDefault(settings, NmsProtocol.csParameterBufReset, -1);
            // cGetAll_id is static, so only the first instance built fills it and all instances
            // then share it; HandleGetAllValues compares incoming VALUE ids against it.
            if (NmsProtocol.cGetAll_id == null)
            {
                NmsProtocol.cGetAll_id = new NmsId(ProtocolHelper.GetScriptPart(ProtocolHelper.ScriptCommand.GETALL, ProtocolHelper.ScriptPart.DataId));
            }
        }

        public int GetTrnTimeoutMs() { return _cfgTrnTimeoutMs;  }
        /// <summary>
        /// Stores any value as given; there is no range check here.
        /// </summary>
        public void SetTrnTimeoutMs( int timeoutMs ) { _cfgTrnTimeoutMs = timeoutMs; }
        public int GetErrorFrameHandleMode() { return _cfgErrorFrameHandleMode; }
        public void SetErrorFrameHandleMode( int mode ) { _cfgErrorFrameHandleMode = mode; }

        public int GetBufResetOpts() { return _cfgBufResetOpts; }

        /// <summary>
        /// Exposes _recvMutex so outside code can hold off ProcessReceivedData and
        /// ProcessFrameLoop; a Mutex belongs to the thread that took it, so UnlockReceive must be
        /// called on that same thread.
        /// </summary>
        public void LockReceive() { _recvMutex.WaitOne(); }
        public void UnlockReceive() { _recvMutex.ReleaseMutex(); }
        /// <summary>
        /// Returns the same field as GetErrorFrameHandleMode.
        /// </summary>
        public int GetErrorFrameMode() { return _cfgErrorFrameHandleMode; }
        /// <summary>
        /// Returns the same field as GetTrnTimeoutMs.
        /// </summary>
        public int ReadTrnTimeoutMs() { return _cfgTrnTimeoutMs; }

        public override bool IsMultiFrameAllowed() { return true; }// nms_protocol has 1:N transaction model, never 1:1

        /// <summary>
        /// The count is read inside the lock, so the value returned is the one after this
        /// increment, for example 4 after three earlier calls.
        /// </summary>
        public int IncrementReqCount() { lock (_diagCountLock) { System.Threading.Interlocked.Increment(ref _diagCountReq); return _diagCountReq; } }
        public int GetValueCount() { lock (_diagCountLock) { return _diagCountValue; } }
        public int IncrementValueCount() { lock (_diagCountLock) { System.Threading.Interlocked.Increment(ref _diagCountValue); return _diagCountValue; } }
        public int GetErrorCount() { lock (_diagCountLock) { return _diagCountError; } }
        public int IncrementErrorCount() { lock (_diagCountLock) { System.Threading.Interlocked.Increment(ref _diagCountError); return _diagCountError; } }
        public int IncrementTimeoutCount() { lock (_diagCountLock) { System.Threading.Interlocked.Increment(ref _diagCountTimeout); return _diagCountTimeout; } }
        /// <summary>
        /// Sets all four counters back to zero in one locked step.
        /// </summary>
        public void ResetDiagCounters() { lock (_diagCountLock) { _diagCountReq = _diagCountValue = _diagCountError = _diagCountTimeout = 0; } }

        /// <summary>
        /// Guards taking items from _InternalTrnList in ExecuteTransaction and the pairing of a new
        /// request id with its registered context.
        /// </summary>
        private object _addNewTransactionLock = new object();
        /// <summary>
        /// Held by SendFrame for the whole serialize-and-send so that frames from different threads
        /// are not interleaved.
        /// </summary>
        protected Mutex _sendmutex = new Mutex();
        protected List<Packet> _receivedFrameBuffer = new List<Packet>();            // Received frames are held inside this buffer until previous frame is composed by successor frame(s)
        protected Mutex _UpstreamFrameProcessMutex = new Mutex();          // Mutex is needed to make sure only one thread is reading the up stream content
        /// <summary>
        /// Public so that reply handlers such as HandleArrayCountFirst can append follow-up
        /// requests, which the running ExecuteTransaction loop then sends.
        /// </summary>
        public List<TransactionItem> _InternalTrnList = new List<TransactionItem>();                // this list will maintain internal protocol operations


        /// <summary>
        /// Scratch list for HandleHostRequest, filled with one packet and cleared after each use.
        /// </summary>
        List<Packet> _upstreamContent = new List<Packet>();
        /// <summary>
        /// Parses whatever raw bytes are waiting into frames while holding _recvMutex, and then
        /// lets ProcessFrameLoop handle them.
        /// </summary>
        public override void ProcessReceivedData()
        {   // Read HOST excpeting NMS COMMUNICATION (REQ) traffic

            _recvMutex.WaitOne();
            // Check if some content need to be forwarded to upstream context listener and move such items to appropriate list(s)
            FrameUtil.ParseIncomingData(_receivedDataBuffer, _receivedFrameBuffer, this._traceName);

            // get sure mutex is not locked in upstream hanlder any more
            bool doProc = _receivedFrameBuffer.Count > 0;
            // Released before frame handling so that handlers run without holding the receive
            // mutex; ProcessFrameLoop takes it again itself.
            _recvMutex.ReleaseMutex();

            if (doProc)
            {
                this.ProcessFrameLoop();
            }
        }

        /// <summary>
        /// Frame bundling per received frame is used to transfer correctly composed frames to protocol processing loop.
        /// </summary>
        
        private void ProcessFrameLoop() // protocol processing loop for frame
        {
            // Takes the mutex again because more frames may have been parsed since
            // ProcessReceivedData released it.
            _recvMutex.WaitOne();
            if (!(_receivedFrameBuffer.Count > 0))
            {
                _recvMutex.ReleaseMutex();
                Thread.Sleep(1);        //  Be friend to CPU when no actural protocol job is going on
                return;
            }
            // Copies and clears the buffer under the mutex, so new data can be parsed while this
            // snapshot is handled outside the lock.
            List<Packet> list = new List<Packet>(_receivedFrameBuffer);
            _receivedFrameBuffer.Clear();
            _recvMutex.ReleaseMutex();
            
            foreach (Packet current in list)
            {
                this.HandleReceivedFrame(current);
            }
        }

        /// <summary>
        /// Raises ResponseReceived only when it has subscribers, and logs an error line each time
        /// it does.
        /// </summary>
        public void OnResponseReceived(TransactionContext step, Packet packet)
        {
            if (ResponseReceived != null)
            {
                Log.Error("ProtNms.evRespeRcvd() ...WARNING/ERROR: What app is using this?. Report to KTo");
                this.ResponseReceived(this, packet);
            }
        }


        /// <summary>
        /// Gives callers without job metadata a shared empty JobMetadata and then goes through
        /// ExecuteTransaction.
        /// </summary>
        public override TransactionItem StartTransaction(int jobNumber, TransactionItem item)
        {
            if (_noJobMeta == null)
            {
                _noJobMeta = new JobMetadata();
            }
            return this.ExecuteTransaction(jobNumber, item, _noJobMeta);
        }
        /// <summary>
        /// Adds the item to the shared queue and sends queued items first-in first-out until the
        /// queue is empty. Handlers may append items while this runs, so one call can send several
        /// requests; the value returned is the response of the last request sent in this call, or
        /// null if only responses were sent. Another thread running this method drains the same
        /// queue, so an item may be sent by either caller.
        /// </summary>
        public override TransactionItem ExecuteTransaction(int jobNumber, TransactionItem item, object jobMeta)
        {
            Commands.TransactionResponse response = null;
            TransactionItem trnItem;
            // jobMeta must be a JobMetadata or null; any other type makes this cast throw.
            JobMetadata meta = (JobMetadata)jobMeta;
            lock (_addNewTransactionLock)
            {
                _InternalTrnList.Add(item);
            }

            // This might not be a good way of doing things
            while (_InternalTrnList.Count > 0)
            {
                lock (_addNewTransactionLock)
                {
                    // Checked again under the lock because another thread may have emptied the
                    // list since the loop condition was read.
                    if (_InternalTrnList.Count > 0)
                    {
                        trnItem = _InternalTrnList[0];
                        _InternalTrnList.RemoveAt(0);
                    }
                    else
                    {
                        trnItem = null;
                    }
                }
                if (trnItem != null)
                {
                    if (trnItem.GetTrnType() == TransactionItem.TransactionKind.REQUEST)
                    {
                        TransactionContext step = null;
                        lock (_addNewTransactionLock)
                        {
                            ((Commands.TransactionItem)trnItem).SetRequestId(this._nmsReqId.NextRequestId());
                            ushort nmsReqId = ((Commands.TransactionItem)trnItem).GetRequestId(); // nmsReqId is GlobalHostElement request Id (See page 27 (nmsg1p2))

                            int _concur = 0;
                            step = this._trnContexts.CreateTransaction(this, (Commands.TransactionItem)trnItem, nmsReqId, out _concur);
                            Log.Debug("ProtNms.ETrI v " + base.GetInstanceId() + " sending DOWNSTRM REQ #" + jobNumber.ToString() + " reqId=" + nmsReqId.ToString() + " 0x" + nmsReqId.ToString("X4") + " parallel=" + _concur.ToString());

                        }
                        // Sent outside the lock, so other threads can queue and register
                        // transactions while this request is sent.
                        response = step.SendRequest(true, meta);
                    }
                    else
                    {
                        Log.Debug("ProtNms.ETrI v " + base.GetInstanceId() + " sending DOWNSTRM RES ****");
                        // A response is not tracked by a context: it is serialized and sent right
                        // away and no reply is awaited.
                        List<byte> list = new List<byte>();
                        Commands.TransactionResponse trnResponse = (Commands.TransactionResponse)trnItem;
                        // The request id is set to its current value plus one, for example 3
                        // gives 4. This must happen before Serialize so that the value is
                        // included in the bytes sent.
                        trnResponse.SetRequestId((ushort)((trnResponse.GetRequestId() + 1)));
                        trnResponse.GetFrame().Serialize(list);

                        trnResponse.SendData(this, list);
                        // Marked done once SendData returns.
                        trnItem.DoneOK = true;
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Only logs the current VALUE or ERROR count for the packet's frame type; it does not
        /// change any counter.
        /// </summary>
        public void LogDiagCounters(Packet packet)
        {
            // Stat update
            if (packet.Command.GetFrameType() == FrameInfo.FrameType.VALUE)
            {
                Log.Debug("============== V " + this.GetValueCount().ToString() + " =========================================================================");
            }
            else if (packet.Command.GetFrameType() == FrameInfo.FrameType.ERROR)
            {
                Log.Debug("============== E " + this.GetErrorCount().ToString() + " =========================================================================");
            }
        }

        /// <summary>
        /// OvrdFrom always becomes the packet's source address; OvrdTo is set to the packet's
        /// destination only when that differs from toText, otherwise it keeps its earlier value.
        /// </summary>
        protected void ApplyOverrideAddresses(Packet packet, ref string fromText, ref string toText, ref DataItem dataItem)
        {
            dataItem.OvrdFrom = packet.SourceAddress.ToDottedString();
            if (toText != packet.DestinationAddress.ToDottedString())
            {
                dataItem.OvrdTo = packet.DestinationAddress.ToDottedString();
            }
        }



        #region non-payload frame handling  DATA,VALUE,ERR
        /// <summary>
        /// Counts packets whose command has the given frame type; an empty list gives 0.
        /// </summary>
        protected int CountFramesOfType(List<Packet> packets, FrameInfo.FrameType frameType)
        {
            int result;
            if (packets.Count <= 0)
            {
                result = 0;
            }
            else
            {
                int count = 0;
                foreach (Packet current in packets)
                {
                    if (current.Command.GetFrameType() == frameType)
                    {
                        count++;
                    }
                }
                result = count;
            }
            return result;
        }
        /// <summary>
        /// Copies overrides in the reverse direction, since a reply travels back the way the
        /// request came. Example: source from A to B with no OvrdAddr gives target from B, to A and
        /// OvrdAddr B. A null source leaves the target unchanged.
        /// </summary>
        protected void CopyOverrideFields(ref DataItem source, ref DataItem target)
        {
            if (source != null)
            {
                target.OvrdFrom = source.OvrdTo;
                target.OvrdTo = source.OvrdFrom;
                target.OvrdAddr = source.OvrdAddr;
                if (string.IsNullOrEmpty(target.OvrdAddr))
                {
                    target.OvrdAddr = target.OvrdFrom;
                }
            }
        }

        /// <summary>
        /// Fills item's data content from reply packets, and does so only while the item has no
        /// data items yet. Addresses start from the item's own from and to strings and are replaced
        /// by the related text item's content devices when there is one. Host requests pass a null
        /// step and true for isHostRequest, which skips the placeholder branch.
        /// </summary>
        public void CompleteTransactionItems( TransactionContext step, bool success, List<Packet> packets, TransactionItem item, bool isHostRequest, string optErrorMsg )
        {
            List<byte> list = null;
            DataItem dataItem = null;

            int idx = -1;
            Address fromAddr = new Address(item.AddrFromAsString);
            Address toAddr = new Address(item.AddrToAsString);
            string fromText = fromAddr.ToDottedString();
            string toText = toAddr.ToDottedString();
            TextTransaction textTrn = item.GetRelatedTextItem();
            if (textTrn != null)
            {
                fromAddr = (Address)textTrn.Content.GetFromDevice();
                Address contentTo = (Address)textTrn.Content.GetToDevice();
                fromText = fromAddr.ToDottedString();
                toText = contentTo.ToDottedString();
            }
            int valueFrameCount = this.CountFramesOfType(packets, FrameInfo.FrameType.VALUE);
            // Failure with no VALUE frames and no data: one placeholder item is added so the
            // caller still gets an entry that carries optErrorMsg. Its id is the request's first
            // data item, or the request's value id if the request has none.
            if (!isHostRequest && valueFrameCount == 0 && item.GetDataContent().GetCount() == 0)
            {
                // Handle special case - no response in error mode (OK response expexted or not - this needs special handling)
                Log.Error(string.Concat(new string[]
                {
                    "ProtNms.CTTI ^ ",
                    base.GetInstanceId(),
                    " - special error case handling (no data/no response) optErrorMsg: ",
                    optErrorMsg
                }));
                list = new List<byte>();
                // The placeholder copies the request's first data item, so it keeps that item's id
                // and array index; without one it is built from the value id with empty data and
                // index -1.
                if (step._req.GetDataContent().GetCount() > 0)
                {
                    idx = step._req.GetDataContent().GetItem(0).GetArrayIndex();
                    dataItem = new DataItem(step._req.GetDataContent().GetItem(0));
                }
                else
                {
                    dataItem = new DataItem(step._req.GetValueId().FormatDotted(), list, null);
                }
                dataItem.OptErrorMsg = optErrorMsg;
                dataItem.SetArrayIndex(idx);
                // With a reference item the placeholder's addresses are the reference's, reversed;
                // otherwise they come from the item or text item addresses found above.
                if (step._req.refBda != null)
                {
                    this.CopyOverrideFields(ref step._req.refBda, ref dataItem);
                }
                else
                {
                    dataItem.OvrdFrom = fromText;
                    dataItem.OvrdTo = toText;
                    dataItem.OvrdAddr = dataItem.OvrdFrom;
                }
                item.GetDataContent().AddItem(dataItem);
            }
            else if (packets.Count > 0 && item.GetDataContent().GetCount() == 0)
            {
                // Each packet that yields an item adds one DataItem, so the count logged at the
                // end can be lower than the number of packets.
                int readIndex = -1;
                //  we have new values, add them to call back class
                foreach (Packet current in packets)
                {
                    readIndex = -1;
                    idx = current.ArrayIndex;
                    list = new List<byte>();
                    // A non-negative ArrayIndex means the frame is read as an array element. readIndex
                    // is the index read from the payload and is only logged against the expected
                    // index.
                    if (idx >= 0)
                    {
                        current.Command.AppendArrayPayload(list, out readIndex);
                        Log.Debug("ProtNms.CTTI ^ " + base.GetInstanceId() + " Read Array item  expectIdx=" + idx.ToString() + " rdIdx=" + readIndex.ToString() + " dLen=" + list.Count.ToString() + " @ " + this._traceName);
                    }
                    else
                    {
                        current.Command.AppendPayload(list);
                    }
                    string data = "";
                    string text = "";
                    bool addItem = true;
                    // An ERROR frame has no id of its own, so it is filed under the request's
                    // value id and carries the device's error code and text; ACK and any other
                    // type add no item.
                    switch (current.Command.GetFrameType())
                    {
                        case FrameInfo.FrameType.ERROR:
                            {
                                ErrorMessage errorMsg = (ErrorMessage)current.Command;
                                ushort errorCode = (ushort)errorMsg.ErrorCode;
                                data = step._req.GetValueId().FormatDotted();
                                text = "Device: " + errorCode.ToString() + " " + errorMsg.GetErrorCodeText();
                                break;
                            }
                        case FrameInfo.FrameType.SETVAL:
                            data = ((DataMessage)current.Command).Id.FormatDotted();
                            break;
                        case FrameInfo.FrameType.GETVAL:
                            data = ((GetCommand)current.Command).Id.FormatDotted();
                            break;
                        case FrameInfo.FrameType.VALUE:
                            data = ((ValueCommand)current.Command).Id.FormatDotted();
                            break;
                        case FrameInfo.FrameType.ACK:
                            addItem = false;
                            break;
                        default:
                            addItem = false;
                            break;
                    }
                    if (addItem)
                    {
                        dataItem = null;
                        // The request's first data item is used as a template; with no step, as
                        // for host requests, or when GetItem(0) gives null, the item is built from
                        // the packet's id and payload.
                        if (step != null && step._req != null)
                        {
                            dataItem = step._req.GetDataContent().GetItem(0);
                        }
                        if (dataItem == null)
                        {
                            dataItem = new DataItem(data, list, null);
                            if (step != null && step._req != null && step._req.refBda != null)
                            {
                                this.CopyOverrideFields(ref step._req.refBda, ref dataItem);
                            }
                        }
                        else
                        {
                            // A new DataItem is built from the request's item, so the id and data
                            // set below go onto that new object and not onto the request's item.
                            dataItem = new DataItem(dataItem);
                            // Override addresses from the reference item are filled in only when
                            // the template has no OvrdFrom yet.
                            if (step != null && step._req.refBda != null && string.IsNullOrEmpty(dataItem.OvrdFrom))
                            {
                                dataItem.OvrdFrom = step._req.refBda.OvrdTo;
                                dataItem.OvrdAddr = dataItem.OvrdFrom;
                                dataItem.OvrdTo = step._req.refBda.OvrdFrom;
                            }
                            dataItem.SetDataId(data);
                            dataItem.SetData(list);
                        }
                        // Runs last, so OvrdFrom ends as the packet's own source address whatever
                        // was set above.
                        this.ApplyOverrideAddresses(current, ref fromText, ref toText, ref dataItem);
                        if (!string.IsNullOrEmpty(text))
                        {
                            dataItem.OptErrorMsg = text;
                        }
                        // idx is the packet's ArrayIndex, which the reply handlers copy from the
                        // request's data item.
                        dataItem.SetArrayIndex(idx);
                        item.GetDataContent().AddItem(dataItem);
                    }
                }
                Log.Debug("ProtNms.CTTI ^ " + base.GetInstanceId() + " END  [NEW] avail " + packets.Count.ToString() + " -- added " + item.GetDataContent().GetCount().ToString() + " @ " + this._traceName);
            }
        }
#endregion

        #region frame transmit handling
        /// <summary>
        /// Serializes the frame and hands the bytes to sender, or to the default send function when
        /// sender is null; with both null the frame is not sent. The finally block releases
        /// _sendmutex even when serializing or sending throws.
        /// </summary>
        public void SendFrame(object context, TransactionItem.SendDataHandler sender, Frame frame)
        {
            this._sendmutex.WaitOne();
            try
            {
                List<byte> list = new List<byte>();
                frame.Serialize(list);
                if (sender != null)
                {
                    sender(context, list);
                }
                else if (this._defaultSendFunc != null)
                {
                    this._defaultSendFunc(context, list);
                }
            }
            finally
            {
                this._sendmutex.ReleaseMutex();
            }
        }
        #endregion

        /// <summary>
        /// Fix-4273 operation reverses the dest &lt;- source addresses of a received frame when the device firmware
        /// does not handle the addresses as it should
        /// </summary>
        #region Fix for packetAddress swap of a Host Tx / firmware SW version 4273  (byte-level transmit buffer handling problem)
        public void FixAddressMismatch( TransactionContext step, Packet incoming )
        {
            // Checks an incoming frame's addresses against the request it answers. An ACK should
            // carry the request's addresses unchanged; a VALUE or ERROR should carry them
            // mirrored, for example a request 1.1 > 2.2 expects a reply 2.2 > 1.1. A mismatch is
            // always logged, and the addresses are only rewritten when the related text item's
            // protopts contains "x4273".
            Packet request = step._req.GetPacket();
            TextTransaction textTrn = step._req.GetRelatedTextItem();
            bool fixAddresses = false;
            if (textTrn != null)
            {
                if (textTrn.Content.protopts.IndexOf("x4273") >= 0)
                {
                    fixAddresses = true;
                }
            }
            bool isValueOrError = incoming.Command.GetFrameType() == FrameInfo.FrameType.ERROR || incoming.Command.GetFrameType() == FrameInfo.FrameType.VALUE;
            bool isAck = incoming.Command.GetFrameType() == FrameInfo.FrameType.ACK;
            string addrInfo = "REQ " + request.SourceAddress.ToDottedString() + " > " + request.DestinationAddress.ToDottedString() + " INC " + incoming.SourceAddress.ToDottedString() + " > " + incoming.DestinationAddress.ToDottedString();
            string text = " (Not fixing)";
            if (fixAddresses)
            {
                text = " (Fixing)";
            }
            if (isAck)
            {
                StatusFrame status = (StatusFrame)incoming.Command;
                // For a broadcast request only an ACK_OK status is checked; other statuses to
                // broadcast addresses are left as they are.
                if (!ProtocolHelper.IsBroadcastAddress(request.DestinationAddress.ToDottedString()) || status.GetStatus() == FrameInfo.FrameStatus.ACK_OK)
                {
                    if (!incoming.DestinationAddress.IsSameAddress(request.DestinationAddress) || !incoming.SourceAddress.IsSameAddress(request.SourceAddress))
                    {
                        Log.Info("ProtNms.Fix4273 " + base.GetInstanceId() + " ACK: Addresses !same  " + text + "  " + addrInfo);
                        if (fixAddresses)
                        {
                            incoming.SourceAddress = request.SourceAddress;
                            incoming.DestinationAddress = request.DestinationAddress;
                        }
                    }
                }
            }
            if (isValueOrError)
            {
                // A broadcast request can be answered by several devices, so mirroring is only
                // enforced for unicast requests.
                if (!ProtocolHelper.IsBroadcastAddress(request.DestinationAddress.ToDottedString()))
                {
                    if (!incoming.DestinationAddress.IsSameAddress(request.SourceAddress) || !incoming.SourceAddress.IsSameAddress(request.DestinationAddress))
                    {
                        Log.Info("ProtNms.Fix4273 " + base.GetInstanceId() + " VALUE/ERR: Addresses !mirrored " + text + "  " + addrInfo + " in UNICAST");
                        if (fixAddresses)
                        {
                            incoming.SourceAddress = request.DestinationAddress;
                            incoming.DestinationAddress = request.SourceAddress;
                            return;
                        }
                    }
                }
                else if (!ProtocolHelper.IsLocalAddress(request.SourceAddress.ToDottedString()) && !request.SourceAddress.IsSameAddress(incoming.DestinationAddress))
                {
                    Log.Info("ProtNms.Fix4273 - NON-UNICAST with req.from " + request.SourceAddress.ToDottedString() + " does not match res.to " + incoming.DestinationAddress.ToDottedString());
                }
            }
        }
#endregion

        /// <summary>
        /// Transaction Stop & Close
        /// </summary>

        #region "Transaction-close"

        public void FinishInternalStep(TransactionContext step, bool success, string errorText)
        {
            // Logs at error level on failure and debug level on success, with the request's
            // timeout included.
            string text = "ProtNms.FinishIntStep: Success=" + success.ToString() + " ErrText=\"" + errorText + "\" " + this._traceName + " tmoMs=" + step._req.TimeoutMs.ToString();
            if (!success)
            {
                Log.Error(text);
            }
            else
            {
                Log.Debug(text);
            }
            // The replies are stored first so that GetResponse below returns the response built
            // from them and can receive the final flags.
            step._req.SetResponse(step.GetReplies());
            step._req.DoneOK = success;
            Response response = step._req.GetResponse();
            if (response != null)
            {
                response.DoneOK = success;
                response.OptErrorText = errorText;
                response.SetValid(success);
            }
            // Stops waiting and disables the timer, so no later timeout acts on this step, then
            // lowers the job count once.
            step._waitingResp = false;
            step._aTimer.SetEnabled(false);
            base.DecrementJobCount();
        }
        #endregion

        /// <summary>
        /// Frame handling
        /// </summary>
        /// 
        #region Frame handling and value handling (upstream & downstream)

        private bool IsUpstreamRequest(ref Packet packet)
        {
            // GETVAL, MULTI and SETVAL are requests started by the far side; every other frame
            // type is taken as a reply to one of our own transactions.
            FrameInfo.FrameType frameType = packet.Command.GetFrameType();
            switch (frameType)
            {
                case FrameInfo.FrameType.GETVAL:
                case FrameInfo.FrameType.MULTI:
                case FrameInfo.FrameType.SETVAL:
                    return true;
            }
            return false;
        }
        private void HandleReceivedFrame(Packet packet)
        {
            bool isUpstream = this.IsUpstreamRequest(ref packet);
            if (!isUpstream)
            {
                // A reply that PushResponse cannot match to any open transaction is logged as
                // unexpected and dropped.
                if (!this._trnContexts.PushResponse(packet))
                {
                    Log.Warning("ProtNms.HRF  ^ " + base.GetInstanceId() + " #---- " + FrameUtil.FormatPacket(packet) + " !UPSTREAM, !REQ-ID or !NMS ID match : unexpected message");
                }
            }
            else
            {
                Log.Debug("ProtNms.HRF  ^ " + base.GetInstanceId() + " #---- UPSTREAM msg (HOST REQ IN) in ");
                HandleHostRequest(packet);
            }
        }

        #endregion

        /// <summary>
        /// NMS Host is function that emulates to have an NMS Server setup as HOST element in HOST network.
        /// There is Request ID number that increments per outgoing req message and a SenderID that will be 
        /// a fixed number, requested from NMU server administrator
        /// </summary>
        #region NMS HOST functionality
        
        /// <summary>
        /// cEnd_id and cCount_id define the range of GET ALL operation for item IDs that are NOT returned from
        /// GET ALL item enumeration operation per Norvinia nms GetAll addressing/enumeration
        /// </summary>
        public static ushort cEnd_id = 0x0FFF;
        public static ushort cCount_id = 0x0001;   // 0 = COUNT is not included in the variable space, 0x0001 = COUNT is included in the variable space
        /// <summary>
        /// Built once by the first NmsProtocol constructor from the GETALL script part's data id.
        /// </summary>
        public static NmsId cGetAll_id = null;

        /// <summary>
        /// Answers a request that arrived from the far side. An ACK_OK status frame with the same
        /// frame type and swapped routing is sent first, for every such packet. A ValueCommand is
        /// wrapped as an orphan response, a DataMessage or GetCommand becomes a transaction item,
        /// and a command of any other class gets only the ACK. The item is filled from this single
        /// packet, raised as RECEIVE_TRN_ITEM and the job count is lowered.
        /// </summary>
        private void HandleHostRequest(Packet packet)
        {
            Log.Debug("ProtNms.HdleNMSHstFunc: ^ " + base.GetInstanceId() + " UPSTREAM REQ - 'NMS Host' functionality");

            TransactionItem item = null;
            if (packet.Command is ValueCommand)
            {
                Log.Debug("ProtNms.HdleNMSHstFunc: ^ " + base.GetInstanceId() + " orphan-handled VALUE-message");
                item = new Commands.TransactionResponse(new Commands.TransactionItem(), packet);
            }
            else if (packet.Command is DataMessage || packet.Command is GetCommand)
            {
                item = Commands.TransactionItem.CreateFromPacket(packet);
            }

            StatusFrame ackObj = new StatusFrame(packet.Command.GetFrameType(), FrameInfo.FrameStatus.ACK_OK);
            RoutingHeader routing = new RoutingHeader(packet.Routing());
            // Swapping source and destination sends the ACK back to the device that sent the
            // request.
            routing.SwapAddresses();
            Frame response = new Frame(new Packet(routing, ackObj));

            Log.Debug("ProtNms.HdleNMSHstFunc: ^ " + base.GetInstanceId() + " - sending autonomous ACK frame");
            // Passes a null sender, so the default send function is used, with the frame itself as
            // context.
            this.SendFrame(response, null, response);

            if (item == null)
            {
                return;
            }

            item.AddrFromAsString = packet.Routing().SourceAddress().ToString();
            item.AddrToAsString = packet.Routing().DestinationAddress().ToString();
            // The one packet is wrapped in the shared scratch list because
            // CompleteTransactionItems takes a list; the list is cleared again right after.
            _upstreamContent.Add(packet);
            this.CompleteTransactionItems(null, false, _upstreamContent, item, true, "");
            _upstreamContent.Clear();

            if (item != null)
            {
                base.RaiseEvent(TransactionEvent.RECEIVE_TRN_ITEM, item);
                base.DecrementJobCount();
            }
        }
        #endregion

        public delegate void ResponseReceivedHandler(object sender, Packet packet);
    }
}
