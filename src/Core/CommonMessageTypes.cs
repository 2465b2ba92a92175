/*
 * Defines the payload list a transaction carries and the transaction unit itself. A
 * TransactionItem keeps its payload in a DataItemList and copies its settings to other items
 * through CopyFrom or CopyFields. It can link to a paired item and to a related TextTransaction,
 * and sends bytes through a delegate set by SetSendDelegate. One thread can block in WaitDone
 * until another calls Signal on the same item. Subclasses fix the transaction kind through the
 * protected SetTrnType, since there is no public setter for it.
 */
using System;
using System.Collections.Generic;
using Calendar;

namespace Core
{
    /// <summary>
    /// A thin wrapper over a List&lt;DataItem&gt;: items stay in insertion order, and the same item
    /// can be added more than once.
    /// </summary>
    public class DataItemList // low level list of message entities
    {
        private List<DataItem> _dataList = new List<DataItem>();

        public DataItemList()
        {
        }

        /// <summary>
        /// Returns the live inner list, not a copy. Adding or removing through it changes this
        /// list, and CopyFields and CopyDataItems iterate it this way.
        /// </summary>
        public List<DataItem> GetItems() { return this._dataList; }

        public int GetCount() { return this._dataList.Count; }

        /// <summary>
        /// Returns null rather than the element when index is at or past the count, e.g. index 3 on
        /// a 3-item list.
        /// </summary>
        public DataItem GetItem(int index)
        {
            if (index < this.GetCount())
            {
                return this.GetItems()[index];
            }
            return null;

        }

        public void Clear()
        {
            this._dataList.Clear();
        }
        /// <summary>
        /// The byte list is passed to the DataItem constructor as given, not copied, so the caller
        /// and the new item share it.
        /// </summary>
        public void AddData(string dataId, List<byte> data)
        {
            this._dataList.Add(new DataItem(dataId, data));

        }

        /// <summary>
        /// Same as AddData, but also stores refObject on the new item, where DataItem.GetRefObject
        /// returns it.
        /// </summary>
        public void AddDataWithRef(string dataId, List<byte> data, object refObject)
        {
            this._dataList.Add(new DataItem(dataId, data, refObject));

        }

        public void AddItem(DataItem item)
        {
            this._dataList.Add(item);
        }
    }

    /// <summary>
    /// The base for requests, responses and notifications. Each subclass constructor fixes the kind
    /// through SetTrnType.
    /// </summary>
    public class TransactionItem // transaction item, generic exchange unit with device or server or simulator
    {
        public delegate void SendDataHandler(object sender, List<byte> data);

        public enum TransactionKind { NOT_SET, REQUEST, RESPONSE, SPONTANEOUS, ERRORNOTIF };

        public enum OperationType { NOT_SET, GET, SET, VALUE, PING, STATUS, ERROR, DELAYONLY, GETALL, TRANSP, GETVLD, SETVLD, MEDIAEXCHANGE, VIRT_OPEN, VIRT_CLOSE, VIRT_TTI_JOB_START, VIRT_TTI_JOB_END };

        /// <summary>
        /// The pairing link. Response sets it on both itself and its request, so each side can
        /// reach the other.
        /// </summary>
        private TransactionItem _otherTrnItem;

        public TransactionItem GetOtherItem() { return this._otherTrnItem; }

        public void SetOtherItem(TransactionItem item) { this._otherTrnItem = item; }

        public DataItem refBda;
        public bool IsProtocolInternal = false;
        /// <summary>
        /// MinValue means no start time yet. CopyFields replaces any year-1 value with the current
        /// time.
        /// </summary>
        public System.DateTime dtTrnStart = DateTime.MinValue;
        public string OptErrorText = "";
        public int TextTrnItemsTotal;
        public int TextTrnItemsThis;
        public bool WentToExecByProtocol = false;

        public int OptDelayMs;

        public int TimeoutMs;
        public int TrnDurationMs;
        public int AckDurationMs;
        public int Retries;
        public int Repeats;
        public int TriesLeft;
        public bool DoneOK;
        public bool IsError;
        public bool NetwrkConnInternal;

        public bool is_executing = false;
        /// <summary>
        /// The queue id that CopyFrom and CopyFields carry over. It is 0 until SetWorkQueueId is
        /// called.
        /// </summary>
        protected int _iWorkQueueId = 0;

        /// <summary>
        /// Defaults to 1, and both CopyFrom and CopyFields copy it.
        /// </summary>
        public int parallelism = 1;

        /// <summary>
        /// Sets the manual-reset event that WaitDone waits on. Nothing here resets it, so once it
        /// is set, every later WaitDone returns at once.
        /// </summary>
        public void Signal(bool value) { this._mrevIsReady.Set(); }

        public DataItemList GetDataContent() { return this._dataContent; }

        /// <summary>
        /// Asks the related TextTransaction for its queue id and returns 0 when none is linked, the
        /// same value as an unset id.
        /// </summary>
        public int GetRelatedTextWorkQueueId()
        {
            if (this._iRelatedTextTransactionItem != null)
                return this._iRelatedTextTransactionItem.GetWorkQueueId(); else return 0;
        }

        public string AddrFromAsString = "";
        public string AddrToAsString = "";

        private object refobject;

        /// <summary>
        /// Starts unsignalled, and only Signal sets it.
        /// </summary>
        protected System.Threading.ManualResetEvent _mrevIsReady = new System.Threading.ManualResetEvent(false);
        protected SendDataHandler _sendData;

        protected List<byte> _inDataListBuffer;
        protected TransactionKind _trnType;

        protected DataItemList _dataContent = new DataItemList(); // list

        public OperationType OperType;

        private TextTransaction _iRelatedTextTransactionItem = null;

        /// <summary>
        /// Does nothing when no TextTransaction is linked; otherwise it raises that item's total by
        /// count.
        /// </summary>
        public void AddRelatedTextSubItems(int count)
        {
            TextTransaction textItem = this.GetRelatedTextItem();
            if (textItem != null)
                textItem.AddSubTrnItemsTotal(count);
        }

        /// <summary>
        /// True only for the four VIRT_ operation types. Every other value, including NOT_SET,
        /// gives false.
        /// </summary>
        public bool IsVirtualOperation()
        {
            switch (this.OperType)
            {
            case TransactionItem.OperationType.VIRT_OPEN:
            case TransactionItem.OperationType.VIRT_CLOSE:
            case TransactionItem.OperationType.VIRT_TTI_JOB_START:
            case TransactionItem.OperationType.VIRT_TTI_JOB_END:
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// Spells out each OperationType name. A value outside the enum, such as a cast integer,
        /// yields "UNKNOWN".
        /// </summary>
        public string GetOperTypeName()
        {
            switch (this.OperType)
            {
            case TransactionItem.OperationType.NOT_SET:
                return "NOT_SET";
            case TransactionItem.OperationType.GET:
                return "GET";
            case TransactionItem.OperationType.SET:
                return "SET";
            case TransactionItem.OperationType.VALUE:
                return "VALUE";
            case TransactionItem.OperationType.PING:
                return "PING";
            case TransactionItem.OperationType.STATUS:
                return "STATUS";
            case TransactionItem.OperationType.ERROR:
                return "ERROR";
            case TransactionItem.OperationType.DELAYONLY:
                return "DELAYONLY";
            case TransactionItem.OperationType.GETALL:
                return "GETALL";
            case TransactionItem.OperationType.TRANSP:
                return "TRANSP";
            case TransactionItem.OperationType.GETVLD:
                return "GETVLD";
            case TransactionItem.OperationType.SETVLD:
                return "SETVLD";
            case TransactionItem.OperationType.MEDIAEXCHANGE:
                return "MEDIAEXCHANGE";
            case TransactionItem.OperationType.VIRT_OPEN:
                return "VIRT_OPEN";
            case TransactionItem.OperationType.VIRT_CLOSE:
                return "VIRT_CLOSE";
            case TransactionItem.OperationType.VIRT_TTI_JOB_START:
                return "VIRT_TTI_JOB_START";
            case TransactionItem.OperationType.VIRT_TTI_JOB_END:
                return "VIRT_TTI_JOB_END";
            default:
                return "UNKNOWN";
            }
        }


        /// <summary>
        /// Copies only refBda, the related text item, the queue id, the ref object, the timeout and
        /// parallelism. The start time is set to now instead of copied, and data items, the send
        /// delegate and the counters are left as they are.
        /// </summary>
        public void CopyFrom(TransactionItem source)
        {
            this.refBda = source.refBda;
            this.dtTrnStart = System.DateTime.Now;
            this.SetRelatedTextItem(source.GetRelatedTextItem());
            this.SetWorkQueueId(source.GetWorkQueueId());
            this.SetRefObject(source.GetRefObject());
            this.TimeoutMs = source.TimeoutMs;
            this.parallelism = source.parallelism;

        }


        public void CopyFromWithChildren(ref TransactionItem source)
        {
            this.CopyFields(ref source, true);

        }

        public void CopyFromWithoutChildren(ref TransactionItem source)
        {
            this.CopyFields(ref source, false);
        }

        /// <summary>
        /// Copies timing, retry, address, queue, text-link and send-delegate fields, but not
        /// OperType, Repeats, IsError, the ref object, the kind or the pair link. With withChildren
        /// true, the source's DataItem instances themselves are appended: both items then share
        /// them, and this item keeps any items it already had.
        /// </summary>
        public void CopyFields(ref TransactionItem source, bool withChildren)
        {
            this.refBda = source.refBda;
            this.dtTrnStart = source.dtTrnStart;
            this.TextTrnItemsTotal = source.TextTrnItemsTotal;
            this.TextTrnItemsThis = source.TextTrnItemsThis;
            this.WentToExecByProtocol = source.WentToExecByProtocol;
            this.OptDelayMs = source.OptDelayMs;
            this.TimeoutMs = source.TimeoutMs;
            this.TrnDurationMs = source.TrnDurationMs;
            this.AckDurationMs = source.AckDurationMs;
            this.Retries = source.Retries;
            this.TriesLeft = source.TriesLeft;
            this.DoneOK = source.DoneOK;

            this.OptErrorText = source.OptErrorText;
            this.NetwrkConnInternal = source.NetwrkConnInternal;

            this.AddrFromAsString = source.AddrFromAsString;
            this.AddrToAsString = source.AddrToAsString;
            this._iWorkQueueId = source._iWorkQueueId;

            this._iRelatedTextTransactionItem = source._iRelatedTextTransactionItem;

            this._sendData = source._sendData;
            this.parallelism = source.parallelism;

            // DateTime.MinValue has year 1, so a start time that was never set becomes the current
            // time here.
            if (dtTrnStart.Year < 2)
                dtTrnStart = DateTime.Now;

            if (withChildren == true)
            {
                foreach (DataItem bdi in source.GetDataContent().GetItems())
                {
                    this.GetDataContent().AddItem(bdi);
                }
            }

        }
        /// <summary>
        /// Appends the same DataItem instances from source to this item's content. Nothing is
        /// cloned and existing items stay.
        /// </summary>
        public void CopyDataItems(ref DataItemList source)
        {

            foreach (DataItem bdi in source.GetItems())
            {
                this.GetDataContent().AddItem(bdi);
            }
        }

        public int GetDataItemCount() { if (this.GetDataContent() == null) return 0; return this.GetDataContent().GetCount(); }

        /// <summary>
        /// Returns the item only when the content holds exactly one; zero or several items give
        /// null.
        /// </summary>
        public DataItem GetSingleDataItem()
        {
            DataItem item = null;
            if (this.GetDataContent() != null && this.GetDataContent().GetCount() == 1)
            {
                item = this.GetDataContent().GetItem(0);
            }
            return item;
        }

        /// <summary>
        /// Returns -1 when there is not exactly one item. Otherwise it returns that item's own
        /// index, which is also -1 unless SetArrayIndex was called on it.
        /// </summary>
        public int GetSingleItemArrayIndex()
        {
            int index = -1;
            DataItem item = null;
            item = this.GetSingleDataItem();
            if (item != null)
            {
                index = item.GetArrayIndex();
            }

            return index;
        }
        public void SetRelatedTextItem(TextTransaction textItem)
        {
            this._iRelatedTextTransactionItem = textItem;
        }


        public TextTransaction GetRelatedTextItem() { return this._iRelatedTextTransactionItem; }

        public void SetInDataBuffer(List<byte> buffer)
        {
            this._inDataListBuffer = buffer;
        }

        public List<byte> GetInDataBuffer()
        {
            return this._inDataListBuffer;
        }

        public void SetRefObject(object refObject)
        {
            this.refobject = refObject;
        }

        public object GetRefObject()
        {
            return this.refobject;
        }


        protected void SetTrnType(TransactionKind kind)
        {
            this._trnType = kind;
        }

        protected void SetKind(TransactionItem.TransactionKind kind)
        {
            this.SetTrnType(kind);
        }

        public TransactionKind GetTrnType() { return this._trnType; }
        public TransactionKind GetKind() { return this.GetTrnType(); }
        /// <summary>
        /// ToString("g") gives the enum member name, e.g. "REQUEST".
        /// </summary>
        public string GetTrnTypeName() { return this._trnType.ToString("g"); }



        public void SetWorkQueueId(int workQueueId)
        {
            this._iWorkQueueId = workQueueId;
        }

        public int GetWorkQueueId()
        {
            return this._iWorkQueueId;
        }
        /// <summary>
        /// Does nothing when no handler was set through SetSendDelegate or copied by CopyFields.
        /// </summary>
        public void SendData(object sender, List<byte> data)
        {
            if (this._sendData != null)
                this._sendData(sender, data);
        }
        public void SetSendDelegate(SendDataHandler handler)
        {
            this._sendData = handler;
        }
        public SendDataHandler GetSendDelegate()
        {
            return this._sendData;
        }

        /// <summary>
        /// Blocks for up to 60000 ms waiting for Signal. On timeout it logs a warning and returns,
        /// and since the method returns nothing, callers see the same outcome as when the signal
        /// arrives.
        /// </summary>
        public void WaitDone()
        {
            if (!this._mrevIsReady.WaitOne(60000, false))
            { Log.Warning("ITrnItems.WaitDone: WARNING !!!!!! No signal received"); return; }
            Log.Debug("ITrnItems.WaitDone: Signal received");
        }


        /// <summary>
        /// Example: queue id 5, a GET to "dev1", 2 data items and no error text give "[TrnItem
        /// QId:5 Type:GET To:dev1 BDACount:2 OptError:]".
        /// </summary>
        public virtual string Describe() { return "[TrnItem QId:" + this.GetWorkQueueId().ToString() + " Type:" + this.GetOperTypeName() + " To:" + this.AddrToAsString + " BDACount:" + this.GetDataItemCount() + " OptError:" + this.OptErrorText + "]"; }
        public virtual string GetDescription() { return string.Empty; }

    }

}
