/*
 * Runs array commands against a peer over a NetConnector and keeps the results of the latest
 * exchange in static state. Each public operation builds an array command value and wraps it in a
 * SetRequest for the array's NmsId; GetCurrentIndex sends a plain GetRequest instead. The request
 * then goes through QueryItems, which clears the shared lists, sends the request, stores the
 * response and sorts its packets into value and error lists. Callers see those results through
 * return values, HasValues, HasErrors, GetErrorMessages and LastResponse, so they must inspect
 * them before the next operation replaces them. ParseItems separately picks the typed DataItem
 * decoder for a row by array id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Messages;
using Commands;

namespace Calendar
{
    /// <summary>
    /// Class provides an interface (a set of static functions) through which
    /// data arrays can be operated.
    /// </summary>
    public static class NmsArrayOperations
    {
        /// <summary>
        /// Holds the values from the latest response, keeping only non-empty value messages; it is
        /// cleared at the start of every QueryItems call.
        /// </summary>
        static List<ValueCommand> _valList = new List<ValueCommand>();
        /// <summary>
        /// Holds the error messages from the latest response and is cleared together with the value
        /// list.
        /// </summary>
        static List<ErrorMessage> _errList = new List<ErrorMessage>();
        /// <summary>
        /// Stays null until the first QueryItems call; GetErrorMessages dereferences it, so at
        /// least one operation must run first.
        /// </summary>
        static TransactionResponse _lastResponse = null;

        // ARRAY PROPERTIES
        public enum CommandCode : int
        {
            /// <summary>
            /// Each value is the first byte of an encoded array command; codes 8-10 are not defined
            /// here.
            /// </summary>
            ACMD_GetMaxSize  =  0,
            ACMD_GetItemCount =  1,
            ACMD_AddNewItem   =  2,
            ACMD_GetItem      =  3,
            ACMD_InsertItem   =  4,
            ACMD_DeleteItem   =  5,
            ACMD_DeleteAllItems =  6,
            ACMD_SetItem      =  7,
            ACMD_GetAllItems  =  11,
            ACMD_SetAllItems  =  12
        };


        /// <summary>
        /// Returns the last response message from the peer.
        /// </summary>
        public static TransactionResponse LastResponse
        {
            get { return _lastResponse; }
        }

        public static bool HasValues
        {
            get { return _valList.Count() > 0 ? true : false; }
        }

        public static bool HasErrors
        {
            get { return _errList.Count() > 0 ? true : false; }
        }

		
		/// <summary>
		/// Returns the error(s) from the latest response message from the peer.
		/// </summary>
        public static string GetErrorMessages()
        {
            string retstr = String.Empty;

            // If response has no rows, its description is returned instead of the error list
            if (_lastResponse.IsValid() == false || _lastResponse.GetResponses().Count == 0)
            {
                retstr = _lastResponse.GetDescription();
            }
            else
            {
                // Each error goes on its own line, and with no errors recorded the result is
                // String.Empty.
                foreach (ErrorMessage err in _errList)
                {
                    retstr += err.ToString() + "\n";
                }
            }
            return retstr;
        }

        /// <summary>
        /// This procedure receives the latest response and stores all error responses 
        /// and the values in two different accumulators.
        /// </summary>
        static TransactionResponse QueryItems(Commands.TransactionItem aNMS, NetConnector aConn)
        {
            // Clear the previous result of the values and the errors
            _valList.Clear();
            // Both lists are cleared before sending, so a failed request leaves no stale values
            // from an earlier operation.
            _errList.Clear();

			// sends the request to the peer system
            aConn.Request(aNMS);

            aConn.SwitchDuplex(false);

            // The response is read right after the request, with no wait or retry, and
            // handleresponses walks it directly.
            _lastResponse = (TransactionResponse)aNMS.GetResponse();

            handleresponses();
			
            return _lastResponse;
        }

        static TransactionResponse QueryItems(ParameterValue arrOperation, NetConnector aConn,
            Address srcAddr, Address dstAddr,
            NmsId arrayId)
        {
            // Array commands travel as the value of a SET request on the array's id, so GetItem
            // becomes a SET carrying the three command bytes.
            return QueryItems(new SetRequest(srcAddr, dstAddr, arrayId, arrOperation.ToBytes()), aConn);
        }

        static void handleresponses()
        {
            // Packets that are neither value nor error messages are ignored.
            foreach (Packet item in _lastResponse.GetResponses())
            {
                if (item.Command.GetMessageType() == ProtocolDefinitions.MessageKind.VALUE)
                {
                    ValueCommand value = (ValueCommand)(item.Command);
                    // Empty value messages are logged and dropped, so HasValues and GetItem only
                    // see values with content.
                    if (value.GetValue().Count == 0)
                    {
                        Log.Write("NMSArrayOperations::handleresponses - discarded empty value message.");
                        continue;
                    }

                    _valList.Add(value);
                }

                if (item.Command.GetMessageType() == ProtocolDefinitions.MessageKind.ERROR)
                {
                    ErrorMessage err = (ErrorMessage)(item.Command);
                    _errList.Add(err);
                }
            }
        }

        public static void AddNewItem(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId, Row row)
        {
            // IdRowCommand encodes the command byte followed by the row data, with no index field.
            QueryItems(
                    new IdRowCommand((byte)CommandCode.ACMD_AddNewItem, row),
                    conn, srcAddr, dstAddr, arrayId);
        }

        public static void InsertItem(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId, ushort index, Row row)
        {
            // The encoded index comes from row.Index.
            QueryItems(
                    new IndexedRowCommand((byte)CommandCode.ACMD_InsertItem, row),
                    conn, srcAddr, dstAddr, arrayId);
        }

        public static void DeleteItem(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId, ushort index)
        {
            QueryItems(
                    new IndexedCommand((byte)CommandCode.ACMD_DeleteItem, index),
                    conn, srcAddr, dstAddr, arrayId);
        }

        public static void SetItem(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId, ushort index, Row row)
        {
            // Two exchanges happen here, and the second QueryItems clears the lists. HasErrors and
            // GetErrorMessages therefore reflect only the ACMD_SetItem response, not the delete.
            DeleteItem(conn, srcAddr, dstAddr, arrayId, index);
            QueryItems(
                    new IndexedRowCommand((byte)CommandCode.ACMD_SetItem, row),
                    conn, srcAddr, dstAddr, arrayId);
        }


        // Creates the item descriptors for the row of the given array.
        public static List<DataItem> ParseItems( Row row, NmsId arrayId)
        {

			List< DataItem > retList = new List<DataItem>();
			

			// The row bytes given to each decoder exclude the row index, so the decoders start at
			// offset 0. Each known id yields exactly one item, and an id with no case yields an
			// empty list.
			switch(arrayId.FormatDotted()) {
				case "1.2304" : retList.Add(new PrRouteItem(row.ToByteArray(), 0)); break;

				case "1.3208" : retList.Add(new IpDeviceItem(row.ToByteArray(), 0)); break;
				
				case "1.3209" : retList.Add(new IpConfigItem(row.ToByteArray(), 0)); break;

				case "1.3226" : retList.Add(new SubUnitsItem(row.ToByteArray(), 0)); break;

				case "1.3264" : 
				// Both ids share the RouteMacItem layout.
				case "1.3265" : retList.Add(new RouteMacItem(row.ToByteArray(), 0)); break;

				case "5.348" : case "5.350" : case "9.349" : 
					retList.Add(new ModulationItem(row.ToByteArray(), 0)); 
					break;

				default: break;

			}
			return retList;
		}


        /// <summary>
        /// Method returns the current index of an array
        /// </summary>
        public static ushort GetCurrentIndex(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId)
        {
			// Sends a plain GET on the array id with no array command, then takes the first two
			// bytes of the first value.
			return ReadArraySize(QueryItems(
                new GetRequest(srcAddr, dstAddr, arrayId), conn));
        }

        public static Row GetItem(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId, ushort index)
        {
            QueryItems(
                new IndexedCommand((byte)CommandCode.ACMD_GetItem, index), conn, srcAddr, dstAddr, arrayId);
            // The first value message is parsed as a Row whose first two bytes are its index. When
            // no value arrived, an empty row carrying the requested index is returned.
            if (_valList.Count > 0)
            {
                return new Row(_valList[0].GetValue());
            }
            return new Row(index);
        }

        public static List<Row> GetAllItems(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId)
        {
			List< Row > retList = new List<Row>();
            QueryItems(
                new SimpleCommand((byte)CommandCode.ACMD_GetAllItems), conn, srcAddr, dstAddr, arrayId);

            // Each non-empty value message becomes one Row, in response order; errors stay in the
            // error list.
            foreach (ValueCommand item in NmsArrayOperations._valList)
            {
                retList.Add(new Row(item.GetValue()));
            }
            return retList;
		}

        public static void DeleteAllItems(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId)
        {
            QueryItems(
                new SimpleCommand((byte)CommandCode.ACMD_DeleteAllItems), conn, srcAddr, dstAddr, arrayId);
        }

		/// <summary>
		/// Method returns the capacity of an array
		/// </summary>
        public static ushort GetMaxSize(NetConnector conn,
                Address srcAddr, Address dstAddr,
                NmsId arrayId)
        {
			// Sends the single-byte ACMD_GetMaxSize command and reads the capacity the same way as
			// GetCurrentIndex.
			return ReadArraySize(QueryItems( 
                new SimpleCommand((byte)CommandCode.ACMD_GetMaxSize), conn, srcAddr, dstAddr, arrayId));
		}


        /// <summary>
        /// Method returns the first 16-bit value of the response
        /// </summary>
        private static ushort ReadArraySize(TransactionResponse aArrayProps)
		{
			// The size comes from the value list filled by the preceding QueryItems call.
			ushort retval = 0;
			// Returns 0 when no value arrived or when the first value is shorter than two bytes;
			// any bytes beyond the first two are ignored.
			if(_valList.Count > 0)
			{
				// Value lists are always 16-bit CAREFUL WITH CONVERSION
				if(_valList[0].GetValue().Count >= 2)
					retval = ByteWriter.ToUInt16(new byte[] { _valList[0].GetValue()[0], _valList[0].GetValue()[1] });
			}
			return retval;
		}
    }
}
