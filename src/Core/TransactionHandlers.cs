/*
 * Handles replies to NMS transactions. SelectItemHandler chooses a handler from the request's data
 * item mode and the reply packet; each handler records replies on the TransactionContext, lowers
 * the protocol's job count where it applies, and ends the step with CompleteRequest.
 * HandleArrayCountFirst reads an array's item count and can queue one indexed GetRequest per
 * element on the protocol's _InternalTrnList, which ExecuteTransaction then sends.
 */
using System;
using System.Collections.Generic;
using CommandLine;
using Messages;
using Calendar;

namespace Core
{
    public static class TransactionHandlers
    {
        public delegate void TransactionHandler( NmsProtocol protocol, TransactionContext step, Packet packet );

        /// <summary>
        /// Any of the three item-count modes selects HandleArrayCountFirst; a null item counts as
        /// mode None, and None or any other mode gets HandleDefaultReply, except a SETVAL to id
        /// "1.3091", which selects HandleGetAllValues.
        /// </summary>
        public static TransactionHandlers.TransactionHandler SelectItemHandler( ref DataItem item, Packet packet, ref string info )
        {
            TransactionHandlers.TransactionHandler result = null;
            ProtocolHelper.ArrayAccessMode mode = ProtocolHelper.ArrayAccessMode.None;
            if( item != null )
            {
                mode = (ProtocolHelper.ArrayAccessMode)item.ProtoOpt;
            }
            switch( mode )
            {
                case ProtocolHelper.ArrayAccessMode.GetItemCountForGet1By1:
                case ProtocolHelper.ArrayAccessMode.GetItemCountForDelete1By1:
                case ProtocolHelper.ArrayAccessMode.GetItemCount:
                    result = new TransactionHandlers.TransactionHandler( TransactionHandlers.HandleArrayCountFirst );
                    break;
                case ProtocolHelper.ArrayAccessMode.None:
                    break;
            }
            if( result == null )
            {
                result = new TransactionHandlers.TransactionHandler( TransactionHandlers.HandleDefaultReply );
                FrameInfo.FrameType frameType = packet.Command.GetFrameType();
                if( frameType == FrameInfo.FrameType.SETVAL && ( (DataMessage)packet.Command ).Id.FormatDotted() == "1.3091" )
                {
                    result = new TransactionHandlers.TransactionHandler( TransactionHandlers.HandleGetAllValues );
                }
            }
            return result;
        }

        /// <summary>
        /// Treats the first VALUE reply as the array's item count; later VALUEs are only added as
        /// replies, and an ERROR fails the step with the device's code and text.
        /// </summary>
        public static void HandleArrayCountFirst( NmsProtocol protocol, TransactionContext step, Packet packet )
        {
            ValueCommand valueCmd = null;
            bool isValue = packet.Command.GetFrameType() == FrameInfo.FrameType.VALUE;
            bool isError = packet.Command.GetFrameType() == FrameInfo.FrameType.ERROR;
            bool isComplete = false;
            string text = "ProtNms.GetArrCntFstHdlr( ): ";
            Log.Debug( text + protocol.GetTraceName() );
            // The request's option fields and array index are copied onto the packet so that later
            // processing sees the request's mode and index.
            DataItem dataItem = step._req.GetSingleDataItem();
            if( dataItem != null )
            {
                packet.ProtocolOption = dataItem.ProtoOpt;
                packet.ProtocolOptionParam = dataItem.ProtoOptPar;
                packet.ArrayIndex = dataItem.GetArrayIndex();
            }
            if( isValue )
            {
                valueCmd = (ValueCommand)packet.Command;
                step.got_values++;
                if( step.got_values == 1 )
                {
                    ushort num = 0;
                    Log.Debug( text + protocol.GetTraceName() + " DataLen: " + valueCmd.Data.Count.ToString() );
                    if( valueCmd.Data.Count >= 2 )
                    {
                        byte[] b = valueCmd.GetPayload().ToArray();
                        Log.Debug( " " );
                        // The count is read as two bytes, high byte first: 0x00 0x05 gives 5 and
                        // 0x01 0x02 gives 258.
                        num = (ushort)( ( (int)b[ 0 ] << 8 ) + (int)b[ 1 ] );
                        Log.Debug( text + "GetItemCount says " + num.ToString() + " items " + protocol.GetTraceName() );
                        Log.Debug( text + "Adding item count response to the list " + valueCmd.ToString() );
                        // Index -1 makes CompleteTransactionItems read the count reply as a plain
                        // payload rather than as an array element.
                        packet.ArrayIndex = -1;
                        step.AddReply( packet );
                        if( num == 0 )
                        {
                            Log.Debug( text + "No items in array " + protocol.GetTraceName() );
                            dataItem = null;
                        }
                        else
                        {
                            // Adds 1 here, and the loop below adds 1 for each index after 0, so
                            // the text item's total grows by the count; for a count of 3 that is 1
                            // plus 2.
                            step._req.GetRelatedTextItem().AddSubTrnItemsTotal( 1 );
                        }
                        isComplete = true;
                    }
                    else
                    {
                        Log.Warning( text + "Invalid response to Array count query operation. Consider updating device firmware(!)" );
                        dataItem = null;
                        isComplete = true;
                    }
                    if( dataItem != null )
                    {
                        Log.Debug( " " );
                        TextTransaction textTrn = step._req.GetRelatedTextItem();
                        // Only the Get1By1 mode expands into per-element reads; the plain count
                        // and delete modes just report the count.
                        if( dataItem.ProtoOpt == (int)ProtocolHelper.ArrayAccessMode.GetItemCountForGet1By1 && num > 0 )
                        {
                            DataItemList items = new DataItemList();
                            for( int i = 0; i < (int)num; i++ )
                            {
                                items.Clear();
                                DataItem indexedItem = new DataItem( dataItem );
                                indexedItem.SetArrayIndex( i );
                                // Mode None sends each indexed request to HandleDefaultReply
                                // instead of repeating the count query.
                                indexedItem.ProtoOpt = (int)ProtocolHelper.ArrayAccessMode.None;
                                items.AddItem( indexedItem );
                                TransactionItem request = new Commands.GetRequest( ref items, (Address)step._req.GetSourceAddress().ToString(), (Address)step._req.GetDestinationAddress().ToString(), (NmsId)indexedItem.GetDataId() );
                                request.CopyFrom( step._req );
                                // The first indexed request adds nothing to the related text item;
                                // the later ones each add 1 to its sub-item total.
                                if( i > 0 )
                                {
                                    request.AddRelatedTextSubItems( 1 );
                                }
                                Log.Debug( "ProtNms.GetArrayCountFirstHandler( ): Adding internal REQ for array Index " + i.ToString() + " from " + step._req.GetSourceAddress().ToString() + " to " + step._req.GetDestinationAddress().ToString() );
                                Log.Debug( " " );
                                request.IsProtocolInternal = false;
                                // ExecuteTransaction keeps draining this list, so the queued
                                // requests go out after the current one.
                                protocol._InternalTrnList.Add( request );
                            }
                        }
                    }
                    if( isComplete )
                    {
                        step.CompleteRequest( true, "" );
                        return;
                    }
                    protocol.FinishInternalStep( step, true, "" );
                    return;
                }
                else
                {
                    step.AddReply( packet );
                }
            }
            else if( isError )
            {
                // Used as the failure text when the cast or the error text lookup throws; the
                // exception itself is dropped.
                string data = "error in ARRAY handling procedure";
                try
                {
                    ErrorMessage errorMsg = (ErrorMessage)packet.Command;
                    data = ( (int)errorMsg.ErrorCode ).ToString() + " : " + errorMsg.GetErrorCodeText();
                }
                catch( Exception )
                {
                }
                step.CompleteRequest( false, data );
            }
        }

        /// <summary>
        /// Fails the step at once, whatever the packet holds.
        /// </summary>
        public static void RejectUnsupported( NmsProtocol protocol, TransactionContext step, Packet packet )
        {
            step.CompleteRequest( false, "Rejection handler handled (not supported operation or such)" );
        }

        /// <summary>
        /// Records every packet and lowers the job count each time; only an ERROR ends the step, as
        /// a failure.
        /// </summary>
        public static void HandleGetAllEnd( NmsProtocol protocol, TransactionContext step, Packet packet )
        {
            step.AddReply( packet );
            protocol.DecrementJobCount();
            if( packet.Command.GetFrameType() == FrameInfo.FrameType.ERROR )
            {
                step.CompleteRequest( false, "error in ARRAY GET ALL" );
            }
        }

        /// <summary>
        /// Records every packet first, then counts VALUE replies toward GET ALL completion. The
        /// first VALUE carrying cGetAll_id, seen while nothing is counted yet, is not counted. The
        /// value at cCount_id sets the expected count and is itself counted. The step succeeds at
        /// the end id or when the counted VALUEs reach a non-zero expected count, for example on
        /// the third counted VALUE when 3 are expected.
        /// </summary>
        public static void HandleGetAllValues( NmsProtocol protocol, TransactionContext step, Packet packet )
        {
            ValueCommand valueCmd = null;
            step.AddReply( packet );
            bool isValue = packet.Command.GetFrameType() == FrameInfo.FrameType.VALUE;
            bool isError = packet.Command.GetFrameType() == FrameInfo.FrameType.ERROR;
            bool isComplete = false;
            string text = "";
            if( isValue )
            {
                valueCmd = (ValueCommand)packet.Command;
                if( step.got_values == 0 && valueCmd.Id == NmsProtocol.cGetAll_id )
                {
                    Log.Debug( "ProtNms.GetAllHandler: GET ALL - Not counting in the the response VALUE of orig 1.3091=01 write" );
                    isValue = false;
                }
            }
            if( isValue )
            {
				step.got_values ++;
                if( step.got_values == 1 )
				{
					Log.Debug("ProtNms.GetAllHandler: GET ALL counter # " + step.got_values.ToString());
				}
                protocol.DecrementJobCount();
                if( valueCmd.Id == (NmsId)NmsProtocol.cCount_id )
                {
                    byte[] array = new byte[ 2 ];
                    valueCmd.Data.CopyTo( array, 0 );
                    // The first two data bytes give the expected number of counted VALUE replies.
                    step.expected_count = ByteConverter.ToUInt16( array );
                    Log.Info( "ProtNms.GetAllHandler: GET ALL Expected count is " + step.expected_count.ToString() );
                }
                if( valueCmd.Id == (NmsId)NmsProtocol.cEnd_id )
                {
                    Log.Debug( "ProtNms.GetAllHandler: GET ALL Ending to END ID. Expected # " + step.expected_count.ToString() + " currently " + step.got_values.ToString() );
                }
                if( step.expected_count == step.got_values && step.expected_count > 0 )
                {
                    Log.Debug( "ProtNms.GetAllHandler: GET ALL Ending to EXPECTED COUNT" );
                }
                isComplete = ( valueCmd.Id == (NmsId)NmsProtocol.cEnd_id || ( step.expected_count > 0 && step.expected_count == step.got_values ) );
            }
            if( isComplete || isError )
            {
                if( isError )
                {
                    text = "error in GET ALL";
                    step.CompleteRequest( false, text );
                    return;
                }
                step.CompleteRequest( true, text );
            }
        }

        /// <summary>
        /// Internal requests do not collect replies. An ERROR fails the step with "code : text",
        /// where an unknown error code is reported as out of range; a VALUE completes it
        /// successfully. Any other frame, such as an ACK, leaves the step open.
        /// </summary>
        public static void HandleDefaultReply( NmsProtocol protocol, TransactionContext step, Packet packet )
        {
            DataItem dataItem = step._req.GetSingleDataItem();
            if( dataItem != null )
            {
                packet.ProtocolOption = dataItem.ProtoOpt;
                packet.ProtocolOptionParam = dataItem.ProtoOptPar;
                packet.ArrayIndex = dataItem.GetArrayIndex();
            }
            protocol.DecrementJobCount();
            if( !step._req.IsProtocolInternal )
            {
                step.AddReply( packet );
            }
            else
            {
                Log.Debug( "ProtNms.defaultHandler, _replies. Not adding " + protocol.GetTraceName() + " : internal operation" );
            }
            bool isValue = packet.Command.GetFrameType() == FrameInfo.FrameType.VALUE;
            if( packet.Command.GetFrameType() == FrameInfo.FrameType.ERROR )
            {
                ErrorMessage errorMsg = (ErrorMessage)packet.Command;
                int num = (int)errorMsg.ErrorCode;
                string text = errorMsg.GetErrorCodeText();
                if( num == (int)ProtocolHelper.ErrorCode.ERROR_UNKNOWN )
                {
                    Log.Warning( "ProtNms.defaultHandler: Translating error code ERROR_UNKNONW into ERROR_OUT_OF_RANGE for better UI communication" );
                    num = (int)ProtocolHelper.ErrorCode.ERROR_OUT_OF_RANGE;
                    text = ProtocolHelper.ErrorCode.ERROR_OUT_OF_RANGE.ToString();
                }
                step.CompleteRequest( false, num.ToString() + " : " + text );
                return;
            }
            if( isValue )
            {
                step.CompleteRequest( true, "" );
            }
        }
    }
}
