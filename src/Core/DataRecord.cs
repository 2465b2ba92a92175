/*
 * Holds one data entry in text form: an id, a value string, naming and rule strings, an encoding,
 * addressing overrides, timing and retry settings, and a header. CopyFromDataItem fills a record
 * from a DataItem by rendering its bytes as text in the record's own Encoding. CopyToDataItem
 * writes the record's metadata back onto an existing DataItem. Every constructor runs Initialize
 * first, which gives a fresh header, empty strings, hex encoding, an array index of -1 and zeroed
 * counters.
 */
using System;
using Calendar;

namespace Core
{
    public class DataRecord
    {
        public TransactionHeader Header;

        public string ID;
        public string Value;
        public string Name;
        public string EType;
        public string EVldRule;
        public string ERule;
        public DataFormat Encoding;
        public string CommonOp;
        public string OvrdFrom;
        public string OvrdTo;
        public string OvrdAddr;
        public int ArrIdx;
        public string ItemOp;
        public string Opt1;
        public int OptDelayMs;
        public int TrnDurationMs, AckDurationMs, TrnTimeoutMs, TranspFrameEndTmoMs;
        /// <summary>
        /// Starts false in every constructor, and nothing in this class sets it.
        /// </summary>
        public bool Processed;
        public string OptErrorMsg;
        public int Retries;
        public int Repeats;

        public DateTime TrnStartDt;

        protected void Initialize()
        {
            this.Header = new TransactionHeader();

            this.ID = "";
            this.Encoding = DataFormat.BinASCHEX;
            this.Value = "";
            this.Name = "";
            this.EType = "";
            this.EVldRule = "";
            this.ERule = "";
            this.OptDelayMs = 0;
            this.TrnDurationMs = 0;
            this.AckDurationMs = 0;
            this.TrnTimeoutMs = 0;
            this.TranspFrameEndTmoMs = 0;
            this.ArrIdx = -1;
            this.Retries = 0;
            this.Repeats = 0;
            this.Processed = false;
        }

        public DataRecord()
        {
            this.Initialize();
        }

        /// <summary>
        /// Processed and TrnStartDt are not taken from the source, so Processed stays false from
        /// Initialize.
        /// </summary>
        public DataRecord(DataRecord source)
        {
            this.Initialize();
            this.Header = new TransactionHeader(source.Header);
            this.ID = source.ID;
            this.Value = source.Value;
            this.Name = source.Name;
            this.EType = source.EType;
            this.EVldRule = source.EVldRule;
            this.ERule = source.ERule;
            this.Encoding = source.Encoding;
            this.CommonOp = source.CommonOp;
            this.OvrdFrom = source.OvrdFrom;
            this.OvrdTo = source.OvrdTo;
            this.OvrdAddr = source.OvrdAddr;
            this.Opt1 = source.Opt1;
            this.OptDelayMs = source.OptDelayMs;
            this.TrnDurationMs = source.TrnDurationMs;
            this.AckDurationMs = source.AckDurationMs;
            this.TrnTimeoutMs = source.TrnTimeoutMs;
            this.TranspFrameEndTmoMs = source.TranspFrameEndTmoMs;
            this.OptErrorMsg = source.OptErrorMsg;
            this.ArrIdx = source.ArrIdx;
            this.ItemOp = source.ItemOp;
            this.Retries = source.Retries;
            this.Repeats = source.Repeats;
        }

        /// <summary>
        /// Sets both origin_id and refid of the new header to the id.
        /// </summary>
        public DataRecord(string id)
        {
            this.Initialize();
            this.ID = id;

            this.Header.origin_id = this.ID;
            this.Header.refid = this.ID;
        }

        public DataRecord(string id, string value)
        {
            this.Initialize();
            this.ID = id;
            this.Header.origin_id = this.ID;
            this.Header.refid = this.ID;
            this.Value = value;
        }

        /// <summary>
        /// Value is rendered in this record's current Encoding, not in the item's DataEncodingInfo;
        /// with the default BinASCHEX the bytes become slash-separated hex text. item.Data must not
        /// be null, because FormatData reads it.
        /// </summary>
        public void CopyFromDataItem(DataItem item)
        {
            this.Header = new TransactionHeader(item.Header);
            this.ID = item.GetDataId();
            this.Value = item.FormatData(this.Encoding);
            this.CommonOp = item.CommonOp;
            this.OvrdFrom = item.OvrdFrom;
            this.OvrdTo = item.OvrdTo;
            this.OvrdAddr = item.OvrdAddr;
            this.Opt1 = item.Opt1;
            this.OptDelayMs = item.OptDelayMs;
            this.TrnDurationMs = item.TrnDurationMs;
            this.AckDurationMs = item.AckDurationMs;
            this.TrnTimeoutMs = item.TrnTimeoutMs;
            this.TranspFrameEndTmoMs = item.TranspFrameEndTmoMs;
            this.OptErrorMsg = item.OptErrorMsg;
            this.ArrIdx = item.GetArrayIndex();
            this.ItemOp = item.GetItemOp();
            this.Retries = item.Retries;
            this.Repeats = item.Repeats;
        }

        /// <summary>
        /// Copies the metadata and Encoding into the item but leaves item.Data untouched, so Value
        /// is not turned back into bytes here. The header is replaced before SetDataId, so
        /// origin_id takes ID only when the copied header has none.
        /// </summary>
        public void CopyToDataItem(ref DataItem item)
        {
            item.Header = new TransactionHeader(this.Header);
            item.SetDataId(this.ID);
            item.DataEncodingInfo = this.Encoding;
            item.CommonOp = this.CommonOp;
            item.OvrdFrom = this.OvrdFrom;
            item.OvrdTo = this.OvrdTo;
            item.OvrdAddr = this.OvrdAddr;
            item.Opt1 = this.Opt1;
            item.OptDelayMs = this.OptDelayMs;
            item.TrnTimeoutMs = this.TrnTimeoutMs;
            item.TranspFrameEndTmoMs = this.TranspFrameEndTmoMs;
            item.TrnDurationMs = this.TrnDurationMs;
            item.AckDurationMs = this.AckDurationMs;
            item.TrnDurationMs = this.TrnDurationMs;
            item.OptErrorMsg = this.OptErrorMsg;
            item.SetArrayIndex(this.ArrIdx);
            item.SetItemOp(this.ItemOp);
            item.Retries = this.Retries;
            item.Repeats = this.Repeats;
        }
    }

}
