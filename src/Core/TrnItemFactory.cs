using System;
using System.Collections.Generic;
using System.Text;
using Calendar;
using CommandLine;
using Commands;

namespace Core
{
    /// <summary>
    /// TrnItemFactory will create TransactionItem derived objects upon request
    /// </summary>
    public class TrnItemFactory
    {
        /// <summary>
        /// DEPRECATED FUNCTION!!!!
        /// </summary>
        /// <param name="sHandlerName"></param>
        /// <param name="rTrn"></param>
        /// <returns></returns>
        public static TransactionItem CreateTrnItem(string sHandlerName, TextTransaction rTrn)
        {
            Log.Warning( "TrnItemFactory.CreateTrnItem:: Function is DEPRECATED 2014-09. Use CreateMultipleTrnItems" );
            // Only the first item, the job-start marker, is returned, and no generic tags are
            // handed to the protocol handler.
            System.Collections.Generic.List<TransactionItem> mylist = CreateMultipleTrnItems(sHandlerName, null, rTrn);
            // single item request, give only first item
            if (mylist.Count > 0)
            {
                return mylist[0];
            }
            return null;
        }


        public static TransactionItem CreateTrnItem(TextTransaction rTrn, TransactionItem.OperationType otype, bool bNetwrkConnInternal)
        {
            TransactionItem item = new Request();
            item.OperType = otype;
            item.SetRelatedTextItem(rTrn);
            item.NetwrkConnInternal = bNetwrkConnInternal;
            item.SetWorkQueueId(rTrn.GetWorkQueueId());
            // a new object must also be fed the parallelism information
            if (rTrn.Content != null)
            {
                item.parallelism = rTrn.Content.parallelism;
            }

            return item;
        }


        public static TransactionItem CreateTrnItem(TextTransaction rTrn, TransactionItem.OperationType otype, bool bNetwrkConnInternal, int iParallelism )
        {
            Request item = new Request() { OperType = otype };
            item.SetRelatedTextItem(rTrn);
            item.NetwrkConnInternal = bNetwrkConnInternal;
            item.SetWorkQueueId(rTrn.GetWorkQueueId());
            item.parallelism = iParallelism;

            return item;
        }


        /// <summary>
        /// CreateMultipleTrnItems will take the protocol handler name and the INCOMING
        /// transaction and map it to a list of downstream items
        /// </summary>
        /// <param name="sHandlerName">protocol handler name</param>
        /// <param name="gTagsIn">generic tags handed to the protocol handler</param>
        /// <param name="rTrn">telegram object (text based)</param>
        /// <returns>mapped list of downstream items</returns>
        public static List<TransactionItem> CreateMultipleTrnItems(string sHandlerName, GenericTags gTagsIn, TextTransaction rTrn)
        {
            List<TransactionItem> mylist = new List<TransactionItem>();

            DataItemList jobdatapost = new DataItemList();

            // Each data atom is encoded from its UTF-8 text into its own encoding; an empty or
            // null value becomes an empty byte list rather than being skipped.
            foreach (DataRecord kv in rTrn.DataAtoms)
            {
                List<byte> bIn;
                if (String.IsNullOrEmpty(kv.Value) == false)
                {
                    bIn = EncodingConverter.ConvFromUTF8StrToEncoding(kv.Encoding, kv.Value);
                }
                else
                {
                    bIn = new List<byte>();
                }
                DataItem tIn = new DataItem(kv.ID, bIn);
                {
                    kv.CopyToDataItem(ref tIn);
                }
                jobdatapost.AddItem(tIn);
            }

            // The list is always framed as job start, optional open or close, handler items, then
            // job end, even when the handler name is unknown.
            mylist.Add(CreateTrnItem(rTrn, TransactionItem.OperationType.VIRT_TTI_JOB_START, true, 1));

            // add start job for the individual telegram response
            switch (rTrn.GetTrnType())
            {
                case TextTransaction.TrnType.OPEN:
                    mylist.Add(CreateTrnItem(rTrn, TransactionItem.OperationType.VIRT_OPEN, true, 1));
                    break;
                case TextTransaction.TrnType.CLOSE:
                    mylist.Add(CreateTrnItem(rTrn, TransactionItem.OperationType.VIRT_CLOSE, true, 1));
                    break;
            }

            // check if we have actually one or more things to do...
            switch (sHandlerName)
            {
                case "norvinia_nmsg1p2":       // norvinia messaging

                    TrnItemConverter.CreateMultipleItems(gTagsIn, rTrn, ref jobdatapost, ref mylist);
                    break;
                case "transp":       // transparent

                    TransparentTrnBuilder.ImportProtocPlugInModule(gTagsIn, rTrn, ref jobdatapost, ref mylist);
                    break;
            }

            // and the end-job for the individual telegram response
            mylist.Add(CreateTrnItem(rTrn, TransactionItem.OperationType.VIRT_TTI_JOB_END, true));

            #region timing priorities by rules ..

            // OPEN/CLOSE can't parallelise - a connection cant be closed
            // more than once - the other items use the parallelism of the request

            if (rTrn != null && rTrn.Content != null)
            {
                // This overrides the parallelism given when each item was created, including the 1
                // passed for the start marker; only OPEN and CLOSE are forced to 1.
                foreach (TransactionItem jobitem in mylist)
                {
                    if (jobitem.OperType == TransactionItem.OperationType.VIRT_CLOSE || jobitem.OperType == TransactionItem.OperationType.VIRT_OPEN)
                    {
                        jobitem.parallelism = 1;
                    }
                    else
                    {
                        jobitem.parallelism = rTrn.Content.parallelism;
                    }
                }
            }
            #endregion

            return mylist;
        }

        /// <summary>
        /// BACKWARDS/REVERSE - create the text transaction from a transaction item
        /// by means of the protocol handler
        /// </summary>
        /// <param name="sHandlerName"></param>
        /// <param name="rTrn"></param>
        /// <returns></returns>
        public static TextTransaction CreateFromProtocol(string sHandlerName, TransactionItem rTrn)
        {
            // Unknown handler names give null.
            switch (sHandlerName)
            {
                case "norvinia_nmsg1p2":       // norvinia messaging
                    return TrnItemConverter.ToMessage( rTrn);
                case "transp":       // transparent
                    return TransparentTrnBuilder.ReverseExportProtocPlugInModule(  rTrn );
                default:
                    break;
            }

            return null;
        }


        /// <summary>
        /// Create an internal item for a delay or connection close/lost operation
        /// </summary>
        /// <param name="rTrn"></param>
        /// <param name="rItem"></param>
        /// <returns>the item, or null if the data item is no such operation</returns>
        public static TransactionItem CreateDelayOrCloseItem(ref TextTransaction rTrn, ref DataItem rItem)
        {
            bool bCreate = false;
            bool bNoDataId = string.IsNullOrEmpty(rItem.GetDataId());
            // Items with no common op but also no data id enter this branch; a null CommonOp is
            // taken as empty.
            if (!string.IsNullOrEmpty(rItem.CommonOp) || bNoDataId)
            {
                string sOp = (rItem.CommonOp ?? "").Trim().ToLower();
                if (sOp.Length > 0)
                {
                    switch (sOp)
                    {
                        case "delayms":
                            bCreate = true;
                            break;
                        case "closeconn":
                        case "connlost":
                        case "sim_connlost":
                            // Close and connection-lost ops create an item only when the data item
                            // has no id; "delayms" always creates one.
                            if (bNoDataId)
                            {
                                bCreate = true;
                            }
                            break;
                    }
                }
                else if (string.IsNullOrEmpty(rItem.GetDataId()))
                {
                    bCreate = true;
                }

                if (bCreate)
                {
                    Request item = new Request();
                    item.SetRelatedTextItem(rTrn);
                    item.NetwrkConnInternal = true;
                    item.OptDelayMs = rItem.OptDelayMs;
                    return item;
                }
            }
            return null;
        }


        /// <summary>
        /// Attach a data item to a transaction item
        /// </summary>
        /// <param name="rItem"></param>
        /// <param name="rTrnItem"></param>
        public static void AttachData(ref DataItem rItem, ref TransactionItem rTrnItem)
        {
            if (rTrnItem != null)
            {
                // Only the first data item is added to the content, but refBda always points to
                // the latest one attached.
                if (rTrnItem.GetDataContent().GetCount() == 0)
                {
                    rTrnItem.GetDataContent().AddItem(rItem);
                }
                rTrnItem.refBda = rItem;
            }
        }
    }
}
