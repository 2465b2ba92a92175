using System.Collections.Generic;
using System.Threading;

namespace Core
{
    /// <summary>
    /// Events a protocol raises toward its owner.
    /// </summary>
    public enum TransactionEvent
    {
        RECEIVE_TRN_ITEM
    }

    /// <summary>
    /// Data of the job a transaction runs for.
    /// </summary>
    public class JobMetadata
    {
        public int iJobId;

        public string FormatForLog(string separator)
        {
            return separator + "job=" + iJobId.ToString();
        }
    }

    /// <summary>
    /// Base of the protocols: holds the received bytes, the function that sends frames, the
    /// protocol settings, and raises transaction events.
    /// </summary>
    public abstract class ProtocolBase
    {
        public delegate void TransactionEventHandler(ProtocolBase sender, TransactionEvent ev, TransactionItem item);
        public event TransactionEventHandler TransactionEventRaised;

        private static int _instanceCount = 0;
        private string _instanceId;
        private int _jobCount = 0;
        protected string _traceName = "";
        protected List<byte> _receivedDataBuffer = new List<byte>();
        protected TransactionItem.SendDataHandler _defaultSendFunc;
        /// <summary>
        /// Guards _receivedDataBuffer; a thread may take it again while it holds it.
        /// </summary>
        protected Mutex _recvMutex = new Mutex();

        public Dictionary<string, string> ProtocolSettings { get; set; }

        protected ProtocolBase()
        {
            _instanceId = "P" + Interlocked.Increment(ref _instanceCount).ToString();
            _traceName = GetProtocolName() + "." + _instanceId;
        }

        public virtual string GetProtocolName() { return ""; }
        public virtual bool IsMultiFrameAllowed() { return false; }
        public virtual void ProcessReceivedData() { }
        public virtual TransactionItem StartTransaction(int jobNumber, TransactionItem item) { return ExecuteTransaction(jobNumber, item, null); }
        public virtual TransactionItem ExecuteTransaction(int jobNumber, TransactionItem item, object jobMeta) { return null; }

        public string GetInstanceId() { return _instanceId; }
        public string GetTraceName() { return _traceName; }

        public void SetDefaultSendFunc(TransactionItem.SendDataHandler sender)
        {
            _defaultSendFunc = sender;
        }

        /// <summary>
        /// Appends bytes received from the media and handles the frames they complete.
        /// </summary>
        public void ReceiveBytes(List<byte> data)
        {
            _recvMutex.WaitOne();
            _receivedDataBuffer.AddRange(data);
            _recvMutex.ReleaseMutex();
            ProcessReceivedData();
        }

        public void ClearReceivedData()
        {
            _recvMutex.WaitOne();
            _receivedDataBuffer.Clear();
            _recvMutex.ReleaseMutex();
        }

        public void DecrementJobCount()
        {
            if (_jobCount > 0)
                Interlocked.Decrement(ref _jobCount);
        }

        public void RaiseEvent(TransactionEvent ev, TransactionItem item)
        {
            if (TransactionEventRaised != null)
                TransactionEventRaised(this, ev, item);
        }
    }
}
