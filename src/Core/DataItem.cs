/*
 * Holds one encoded payload as a byte list, together with its id, header, addressing overrides,
 * and timing and retry settings, and converts the bytes to and from text. Format renders the bytes
 * as slash-separated hex, ASCII or UTF-8 according to a DataFormat value. DataCodec.FromText
 * parses text back into bytes and treats every format other than Raw, TextASC and TextUTF8 as hex.
 * Every constructor runs Initialize first, so the header exists before SetDataId fills its
 * origin_id from the data id.
 */
using System;
using System.Collections.Generic;
using Calendar;

namespace Core
{
    /// <summary>
    /// DataItemList stores these as its entries, and DataRecord converts to and from them.
    /// </summary>
    public class DataItem  // low level message entity (encoded messages going in and out)
    {
        public TransactionHeader Header;

        public System.Collections.Generic.List<byte> Data;
        private object _refobject;
        private string _dataId;
        /// <summary>
        /// -1 after Initialize means no array index is set.
        /// </summary>
        private int _arrIdx;
        private string _itemOp;

        public string Opt1;
        public string OptErrorMsg;

        public string origfrom;   // original addressing fields
        public string origto;

        public string OvrdFrom;
        public string OvrdTo;
        public string OvrdAddr;

        public string CommonOp;
        public int OptDelayMs;
        public int Retries;
        public int Repeats;
        public int TrnDurationMs, AckDurationMs, TrnTimeoutMs, TranspFrameEndTmoMs;
        private TransactionItem.OperationType ProtoTrnType;
        public int ProtoOpt;
        public int ProtoOptPar;

        public DataFormat DataEncodingInfo;


        protected void Initialize()
        {
            this._arrIdx = -1;
            this.DataEncodingInfo = DataFormat.BinASCHEX;
            this.ProtoTrnType = TransactionItem.OperationType.NOT_SET;

            if (this.ProtoTrnType == TransactionItem.OperationType.NOT_SET)
            {
                this.ProtoTrnType = TransactionItem.OperationType.NOT_SET;

            }
            this.ProtoOpt = 0;
            this.ProtoOptPar = 0;

            this.TrnTimeoutMs = 0;
            this.TranspFrameEndTmoMs = 0;
            this.Retries = 0;
            this.Repeats = 0;

            // Header is created here before any SetDataId call, which reads Header.origin_id and
            // would fail on a null header.
            this.Header = new TransactionHeader();

        }

        public DataItem()
        {
            this.Initialize();

        }
        /// <summary>
        /// The copy constructor clones the header through TransactionHeader's copy constructor and
        /// copies the byte list element by element, so later edits to either item's bytes leave the
        /// other alone. The ref object is shared, not copied.
        /// </summary>
        public DataItem(DataItem source)
        {
            this.Initialize();
            this.Header = new TransactionHeader(source.Header);
            this.DataEncodingInfo = source.DataEncodingInfo;

            this._refobject = source._refobject;
            this._dataId = source._dataId;
            // When the source has no data id, the copied header's origin_id is used as the id.
            if (string.IsNullOrEmpty(this._dataId) && this.Header.origin_id.Length > 0)
                this._dataId = this.Header.origin_id;

            this.OptErrorMsg = source.OptErrorMsg;
            this.OvrdFrom = source.OvrdFrom;
            this.OvrdTo = source.OvrdTo;
            this.OvrdAddr = source.OvrdAddr;

            this._arrIdx = source._arrIdx;
            this._itemOp = source._itemOp;
            this.CommonOp = source.CommonOp;
            this.Opt1 = source.Opt1;
            this.OptDelayMs = source.OptDelayMs;
            this.TrnDurationMs = source.TrnDurationMs;
            this.AckDurationMs = source.AckDurationMs;
            this.ProtoTrnType = source.ProtoTrnType;

            // Data stays null when the source had none; otherwise the loop below builds a new
            // list.
            this.Data = null;

            this.ProtoOptPar = source.ProtoOptPar;
            this.ProtoOpt = source.ProtoOpt;
            this.origfrom = source.origfrom;
            this.origto = source.origto;

            this.TrnTimeoutMs = source.TrnTimeoutMs;
            this.TranspFrameEndTmoMs = source.TranspFrameEndTmoMs;

            this.Retries = source.Retries;
            this.Repeats = source.Repeats;

            if (source.Data != null)
            {
                this.Data = new List<byte>();

                foreach (byte dataByte in source.Data)
                {
                    this.Data.Add(dataByte);
                }
            }

        }
        /// <summary>
        /// dataId must not be null, because its Length is read. The byte list is stored as given,
        /// so the caller and this item share it.
        /// </summary>
        public DataItem(string dataId, List<byte> data)
        {
            this.Initialize();
            this.SetDataId(dataId);

            if (this.Header.origin_id.Length < 1 && dataId.Length > 0)
                this.Header.origin_id = dataId;

            this.Data = data;
            this._refobject = null;
        }
        public DataItem(string dataId, List<byte> data, object refObject)
        {
            this.Initialize();
            this.SetDataId(dataId);

            if (this.Header.origin_id.Length < 1 && dataId.Length > 0)
                this.Header.origin_id = dataId;

            this.Data = data;
            this._refobject = refObject;
        }
        /// <summary>
        /// Unlike the other constructors, this one always overwrites origin_id with dataId, and it
        /// starts with an empty byte list rather than a caller's list.
        /// </summary>
        public DataItem(string dataId)
        {
            this.Initialize();
            this.SetDataId(dataId);
            this.Header.origin_id = dataId;

            this.Data = new List<byte>();
            this._refobject = null;
        }

        public string GetDataId() { return this._dataId; }

        /// <summary>
        /// Fills origin_id only when it is empty, so an id already on the header wins over a later
        /// data id.
        /// </summary>
        public void SetDataId(string dataId) { this._dataId = dataId; if (this.Header.origin_id.Length < 1) this.Header.origin_id = this._dataId; }

        /// <summary>
        /// GetDataCount, ToByteArray, GetSlashHex and Format all read Data directly, so Data must
        /// not be null when they are called.
        /// </summary>
        public int GetDataCount() { return this.Data.Count; }

        public int GetArrayIndex() { return this._arrIdx; }

        public void SetArrayIndex(int index) { this._arrIdx = index; }

        public string GetItemOp() { return this._itemOp; }

        public void SetItemOp(string itemOp) { this._itemOp = itemOp; }

        public byte[] ToByteArray() { return this.Data.ToArray(); }

        public void SetData(List<byte> data) { this.Data = data; }

        public string GetDefaultText()
        {
            return this.FormatData(DataFormat.BinASCHEX);
        }

        public string FormatData(DataFormat format)
        {
            return this.Format(format);
        }

        public void SetDataFromText(DataFormat format, string text)
        {
            this.Data = DataCodec.FromText(format, text);
        }

        /// <summary>
        /// Gives the same text as Format(DataFormat.BinASCHEX).
        /// </summary>
        public string GetSlashHex()
        {
            return HexCodec.ListToHexWithSeparatorMode(this.Data, this.Data.Count, "/", true);
        }
        /// <summary>
        /// Picks the conversion from format: BinASCHEX gives slash-separated hex, Raw and TextASC
        /// give ASCII, and TextUTF8 goes through HexCodec.Utf8StringUntilNull. Any other format
        /// returns an empty string.
        /// </summary>
        public string Format(DataFormat format)
        {
            string text = "";
            if (format == DataFormat.BinASCHEX)
            {
                text = HexCodec.ListToHexWithSeparatorMode(this.Data, this.Data.Count, "/", true);
            }
            else if (format == DataFormat.Raw || format == DataFormat.TextASC)
            {
                text = HexCodec.AsciiString(this.Data.ToArray());
            }
            else if (format == DataFormat.TextUTF8)
            {
                text = HexCodec.Utf8StringUntilNull(this.Data.ToArray());
            }
            return text;
        }

        public override string ToString()
        {
            return this.GetDefaultText();
        }

        public object GetRefObject() { return this._refobject; }

        public void SetRefObject(object refObject) { this._refobject = refObject; }
    }

    /// <summary>
    /// Turns value text in the given format into bytes; the reverse of DataItem.Format.
    /// </summary>
    public static class DataCodec
    {
        /// <summary>
        /// Raw and TextASC both encode as ASCII, so the encoder replaces characters outside ASCII.
        /// Every other format falls through to hex parsing.
        /// </summary>
        public static List<byte> FromText(DataFormat format, string text)
        {
            if (format == DataFormat.Raw || format == DataFormat.TextASC)
                return new List<byte>(System.Text.Encoding.ASCII.GetBytes(text));
            if (format == DataFormat.TextUTF8)
                return new List<byte>(HexCodec.GetUtf8Bytes(text));
            return HexCodec.HexToByteList(text);
        }
    }
}
