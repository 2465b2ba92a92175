/*
 * Carries the envelope of one message exchange: verb, protocol, network and device addressing, a
 * list of DataRecord entries, status text, and counters and limits for errors, retries and
 * timeouts. The setters for verb and protocol substitute defaults when the input is missing. The
 * first verb set through SetOperation is kept as the original verb. The copy constructor takes
 * over the envelope, the limits and most counters, but starts with an empty record list and a data
 * count of zero.
 */
using System;
using System.Collections.Generic;
using Calendar;

namespace Core
{
    public class MessageFrame
    {

        /// <summary>
        /// The default protocol name already ends in ':', the form SetProtocol gives every name it
        /// accepts.
        /// </summary>
        public const string cDefaultProtocol = "norvinia_nmsg1p2:";
        public const string cDefaultVerb = "GET";
        public string trnid = "";
        public string verbattr = "";
        /// <summary>
        /// The creation time. The copy constructor overwrites it with the source's value.
        /// </summary>
        public DateTime c_ts = System.DateTime.Now;
        public DateTime exec_start_ts = System.DateTime.MinValue;
        private string orig_verb;
        public int datacount;
        private string _appmsgtype = "";
        public string operation = "GET";
        public string protocol = "norvinia_nmsg1p2:";
        public string protopts = "";
        public string network = "";
        public string fromdevice = "";
        public string todevice = "";
        private string _addr = "";

        /// <summary>
        /// Starts at -1 in both constructors, and the copy constructor carries the source's value
        /// over.
        /// </summary>
        public int contmoms = -1;

        public List<DataRecord> Data = new List<DataRecord>();
        public string status = "ok";
        public string errorStatus = "";
        public string meta1 = System.String.Empty;
        public DataFormat Encoding;

        private int _errorbudget;
        public int maxreceive;
        public string opt1 = "";
        public int parallelism = 1;
        private int _errorsOccuredCount, _connectionErrorsOccuredCount;
        private int _retriesCount;
        public int retriesOccuredCount;

        public string ignoreerrors = "";
        public int retrybudget;
        public int bufreset = -1;
        private int _timeoutMs;
        private int _transpFrameEndTmoMs;
        private int _timing;
        public int TrnDurationMs, TrnCoreDurationMs;

        public string GetOperation() { return this.operation; }

        /// <summary>
        /// A null verb resets the operation to GET but leaves the original verb untouched. The
        /// first non-null verb becomes the original verb: SetOperation("SET") followed by
        /// SetOperation("GET") leaves the original verb as SET.
        /// </summary>
        public void SetOperation(string verb)
        {
            if (verb == null)
            {
                this.operation = cDefaultVerb;
                return;
            }
            this.operation = verb;
            if (this.orig_verb == null)
            {
                this.orig_verb = verb;
            }
        }

        public string GetOriginalVerb() { return this.orig_verb; }

        /// <summary>
        /// Null or empty input stores GET as the original verb.
        /// </summary>
        public void SetOriginalVerb(string verb)
        {
            if (System.String.IsNullOrEmpty(verb))
            {
                this.orig_verb = cDefaultVerb;
                return;
            }
            this.orig_verb = verb;
        }

        public string GetAppMessageType() { return this._appmsgtype; }

        public void SetAppMessageType(string messageType) { this._appmsgtype = messageType; }

        public string GetProtocol() { return this.protocol; }

        /// <summary>
        /// Null or empty input selects the default protocol. A name without ':' gets one appended,
        /// so "abc" becomes "abc:", while "abc:x" is kept as it is.
        /// </summary>
        public void SetProtocol(string protocolName)
        {
            if (System.String.IsNullOrEmpty(protocolName))
            {
                this.protocol = cDefaultProtocol;
                return;
            }
            this.protocol = protocolName;
            if (this.protocol.Length > 0 && this.protocol.IndexOf(":") < 0)
            {
                this.protocol += ":";
            }
        }

        public string GetNetwork() { return this.network; }

        public void SetNetwork(string networkName) { this.network = networkName; }

        public string GetFromDevice() { return this.fromdevice; }

        public void SetFromDevice(string device) { this.fromdevice = device; }

        public string GetToDevice() { return this.todevice; }

        public void SetToDevice(string device) { this.todevice = device; }

        public string GetAddress() { return this._addr; }

        public void SetAddress(string address) { this._addr = address; }

        public int GetRetriesCount() { return this._retriesCount; }

        public void SetRetriesCount(int count) { this._retriesCount = count; }

        /// <summary>
        /// GetErrorBudget/SetErrorBudget and the GetErrorBudgetValue/SetErrorBudgetValue pair read
        /// and write the same field.
        /// </summary>
        public int GetErrorBudget() { return this._errorbudget; }

        public void SetErrorBudget(int budget) { this._errorbudget = budget; }

        public int GetErrorBudgetValue() { return this._errorbudget; }

        public void SetErrorBudgetValue(int budget) { this._errorbudget = budget; }

        public int GetErrorsOccurredCount() { return this._errorsOccuredCount; }

        public void SetErrorsOccurredCount(int count) { this._errorsOccuredCount = count; }

        public int GetConnectionErrorsCount() { return this._connectionErrorsOccuredCount; }

        public void SetConnectionErrorsCount(int count) { this._connectionErrorsOccuredCount = count; }


        /// <summary>
        /// Logs the old and the new count before incrementing, e.g. "Count 2 to 3", then returns
        /// the new count.
        /// </summary>
        public int IncrementErrorsOccurred()
        {
            Log.Debug("TxtFrmCont:IncErrorsOccured( )/" + this.operation + ". ERR count from " + this._addr + " Count " + this._errorsOccuredCount + " to " + (this._errorsOccuredCount + 1));
            this._errorsOccuredCount++;
            return this._errorsOccuredCount;
        }

        /// <summary>
        /// Increments without logging, unlike the error and retry counters.
        /// </summary>
        public int IncrementConnectionErrors()
        {
            this._connectionErrorsOccuredCount++;
            return this._connectionErrorsOccuredCount;
        }

        /// <summary>
        /// Works on the public retriesOccuredCount, not on _retriesCount, which GetRetriesCount
        /// returns.
        /// </summary>
        public int IncrementRetriesOccurred()
        {
            Log.Debug("TxtFrmCont:IncRetriesOccured( )/" + this.operation + ". RETRY count from " + this._addr + " Count " + retriesOccuredCount + " to " + (retriesOccuredCount + 1));
            retriesOccuredCount++;
            return retriesOccuredCount;
        }

        public int GetTimeoutMs() { return this._timeoutMs; }

        public void SetTimeoutMs(int timeoutMs) { this._timeoutMs = timeoutMs; }

        public int GetTiming() { return this._timing; }

        public void SetTiming(int timing) { this._timing = timing; }

        public int GetTransportFrameEndTimeoutMs() { return this._transpFrameEndTmoMs; }

        public void SetTransportFrameEndTimeoutMs(int timeoutMs) { this._transpFrameEndTmoMs = timeoutMs; }


        /// <summary>
        /// Most assignments repeat the field initializers; budgets, counters and timeouts start at
        /// 0.
        /// </summary>
        public MessageFrame()
        {
            this.datacount = 0;
            this.status = "ok";
            this.errorStatus = "";
            this._appmsgtype = "";
            this.SetErrorBudgetValue(0);
            this._errorsOccuredCount = 0;
            this.ignoreerrors = "";

            this._retriesCount = 0;
            this.retrybudget = 0;
            this._timeoutMs = 0;
            this._transpFrameEndTmoMs = 0;
            this._timing = 0;

            this.contmoms = -1;

        }

        /// <summary>
        /// status falls back to "ok" when the source's is null or empty, errorStatus is cleared and
        /// datacount restarts at 0. Data, Encoding, retriesOccuredCount, the connection error count
        /// and the duration fields are not copied.
        /// </summary>
        public MessageFrame(MessageFrame source)
        {

            this.trnid = source.trnid;
            this.verbattr = source.verbattr;
            this.c_ts = source.c_ts;
            this.exec_start_ts = source.exec_start_ts;
            this._appmsgtype = source._appmsgtype;
            this.orig_verb = source.orig_verb;
            this.operation = source.operation;
            this.protocol = source.protocol;
            this.protopts = source.protopts;
            this.network = source.network;
            this.contmoms = source.contmoms;
            this.fromdevice = source.fromdevice;
            this.todevice = source.todevice;
            this._addr = source._addr;

            this.datacount = 0;
            this.status = source.status;
            if (System.String.IsNullOrEmpty(this.status))
            {
                this.status = "ok";
            }
            this.errorStatus = "";
            this.opt1 = source.opt1;
            this.meta1 = source.meta1;
            this.parallelism = source.parallelism;

            this.bufreset = source.bufreset;

            this.SetErrorBudgetValue(source.GetErrorBudgetValue());
            this.maxreceive = source.maxreceive;
            this._errorsOccuredCount = source._errorsOccuredCount;
            this.ignoreerrors = source.ignoreerrors;

            this._retriesCount = source._retriesCount;
            this.retrybudget = source.retrybudget;
            this._timeoutMs = source._timeoutMs;
            this._transpFrameEndTmoMs = source._transpFrameEndTmoMs;
            this._timing = source._timing;
        }
    }
}
