/*
 * Converts between text transactions and protocol transaction items. ToMessage maps an item's
 * operation and addresses onto a text transaction, and ToItem builds a single GET or SET from one.
 * CreateMultipleItems is the main path: it resolves the addresses, builds fixed requests for PING,
 * WINK, RESTART and IDENTITY, and otherwise builds one request per data item according to its verb
 * and array options. Every item built from data passes through AddToTransactionList, which
 * attaches the data, the delay, the timeout and the flags before appending it. CreateFromQuery
 * builds one request from name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Core {

public static class TrnItemConverter
{
	/// <summary>
	/// Converts a transaction item into a text transaction
	/// </summary>
	/// <param name="item"></param>
	/// <returns></returns>

	public static TextTransaction ToMessage(TransactionItem item) {
		TextTransaction message = new TextTransaction();
		// Operation types not listed here, such as GETALL or ERROR, leave the operation unset.
		switch (item.OperType) {
			case TransactionItem.OperationType.GET:
				message.Operation("GET");
				break;
			case TransactionItem.OperationType.SET:
				message.Operation("SET");
				break;
			case TransactionItem.OperationType.VALUE:
				message.Operation("VALUE");
				break;
			case TransactionItem.OperationType.PING:
				message.Operation("PING");
				break;
			case TransactionItem.OperationType.STATUS:
				message.Operation("STATUS");
				break;
		}
		// Requests give their addresses in the Address text form, and responses give them as plain
		// numbers through the ushort cast. Any other kind leaves both device fields unset.
		if (item.GetTrnType() == TransactionItem.TransactionKind.REQUEST) {
			Commands.TransactionItem request = (Commands.TransactionItem)item;
			message.FromDevice(request.GetSourceAddress().ToString());
			message.ToDevice(request.GetDestinationAddress().ToString());
		} else if (item.GetTrnType() == TransactionItem.TransactionKind.RESPONSE) {
			Commands.TransactionResponse response = (Commands.TransactionResponse)item;
			// A response with no packets yields address 0, so the text is "0".
			message.FromDevice(((ushort)response.GetSourceAddress()).ToString());
			message.ToDevice(((ushort)response.GetDestinationAddress()).ToString());
		}
		return message;
	}

	public static TransactionItem ToItem(TextTransaction message) {
		TransactionItem item = null;
		// The addresses stay 0 unless the type is GET or SET.
		Address source = (Address)(ushort)0; //Source
		Address destination = (Address)(ushort)0; //Destination
		ushort nmsId = 0;
		TextTransaction.TrnType trnType = message.GetTrnType();
		Calendar.Log.Info("NmsTrnItems.CreTrnItem: DEPRECATED FUNCTION. Use CreateMultipleTrnItems( ) instead ");
		if (trnType == TextTransaction.TrnType.GET || trnType == TextTransaction.TrnType.SET) {
			source = (Address)message.FromDevice();
			destination = (Address)message.ToDevice();
		}
		// Only GET and SET produce an item; every other type returns null.
		switch (trnType) {
			case TextTransaction.TrnType.GET:
				// With no data atoms, nmsId stays 0 and a GET for id 0 is built.
				if (message.DataAtoms().Count > 0) {
					nmsId = (ushort)(Calendar.NmsId)message.DataAtoms()[0].ID;
				}
				item = new Commands.GetRequest(source, destination, (Calendar.NmsId)nmsId);
				break;
			case TextTransaction.TrnType.SET: {
					byte[] data = null;
					if (message.DataAtoms().Count > 0) {
						nmsId = (ushort)(Calendar.NmsId)message.DataAtoms()[0].ID;
						// With no atoms, data stays null and is passed on as null.
						data = Calendar.HexCodec.HexToBytes(message.DataAtoms()[0].Value);
					}
					item = new Commands.SetRequest(source, destination, (Calendar.NmsId)nmsId, data);
					break;
				}
		}
		if (item != null) {
			if (message.DataAtoms().Count > 0) {
				item.OptDelayMs = message.DataAtoms()[0].OptDelayMs;
			}
			// A timeout of 0 means the item keeps its own default.
			if (message.Content.GetTimeoutMs() != 0) {
				item.TimeoutMs = message.Content.GetTimeoutMs();
			}
		}
		return item;
	}

	/// <summary>
	/// Attaches the data to the item, applies the network flags and adds the item to the list
	/// </summary>
	/// <param name="message"></param>
	/// <param name="textTrn"></param>
	/// <param name="dataItem"></param>
	/// <param name="item"></param>
	/// <param name="items"></param>
	private static void AddToTransactionList(M2mMessage message, ref TextTransaction textTrn, ref DataItem dataItem, ref TransactionItem item, ref List<TransactionItem> items) {
		// AttachData takes the item by ref and may replace it, so the null check follows the call.
		TrnItemFactory.AttachData(ref dataItem, ref item);
		if (item != null) {
			item.OptDelayMs = dataItem.OptDelayMs;
			if (textTrn.Content.GetTimeoutMs() != 0) {
				item.TimeoutMs = textTrn.Content.GetTimeoutMs();
			}
			int dataLength = 0;
			if (dataItem.Data != null) {
				dataLength = dataItem.Data.Count;
			}
			// The position the item will take in the list; it is used only in log text.
			string index = items.Count.ToString();
			// Only request items get network flags; RESPONSE and NONE items skip parsing.
			if (item.GetKind() != TransactionItem.TransactionKind.RESPONSE && item.GetKind() != TransactionItem.TransactionKind.NONE) {
				string flags = dataItem.Opt1;
				// The data item's Opt1 wins. Otherwise the message setting is prefixed with
				// "nms_flags=" so that ParseFlags finds its key; for example, a setting of "0,nr"
				// sets flag 0 and the nr flag.
				if (string.IsNullOrEmpty(flags) && message.ProtocolSettings.ContainsKey("nms_flags")) {
					flags = "nms_flags=" + message.ProtocolSettings["nms_flags"];
				}
				// A flag parse failure is only logged, and the item is still added below.
				try {
					((Commands.TransactionItem)item).ParseFlags(flags);
				} catch (Exception ex) {
					Calendar.Log.Warning("[ProtNms].NmsTrnItems.AddToTrnLst [idx " + index + " ] " + item.GetTrnTypeName().Substring(0, 3) + "  " + item.GetOperTypeName() + "  dId=" + dataItem.GetDataId() + " dLen=" + dataLength + " ApplyOptions failed (FLAGS-field) err:" + ex.Message);
				}
			}
			Calendar.Log.Info("[ProtNms].NmsTrnItems.AddToTrnLst [idx " + index + " ] " + item.GetTrnTypeName().Substring(0, 3) + "  " + item.GetOperTypeName() + "  dId=" + dataItem.GetDataId() + " dLen=" + dataLength);
			items.Add(item);
		}
	}

	/// <summary>
	/// Builds a GET for one identity id and sends it through the common list path, so it also
	/// receives the flags and the timeout.
	/// </summary>
	private static void AddIdentityRequest(M2mMessage message, ref TextTransaction textTrn, ref List<TransactionItem> items, Address source, Address destination, string dataId) {
		DataItem dataItem = new DataItem(dataId);
		TransactionItem item = new Commands.GetRequest(source, destination, (Calendar.NmsId)dataItem.GetDataId());
		AddToTransactionList(message, ref textTrn, ref dataItem, ref item, ref items);
	}

	/// <summary>
	/// Converts one message into one or several transaction items - as these are singular frames to be sent into the module.
	/// PING, WINK, RESTART and IDENTITY create their own requests, all other types create one request per data item.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="textTrn"></param>
	/// <param name="dataItems"></param>
	/// <param name="items"></param>
	public static List<TransactionItem> CreateMultipleItems(M2mMessage message, TextTransaction textTrn, ref DataItemList dataItems, ref List<TransactionItem> items) {

		// source and destination keep the message-level addresses; from and to are working copies
		// that each data item may override.
		Address source = (Address)(ushort)0;
		Address from = (Address)(ushort)0;
		Address destination = (Address)(ushort)0;
		Address to = (Address)(ushort)0;
		DataItem dataItem = null;
		TransactionItem item = null;
		DataItemList singleItems = new DataItemList();
		TextTransaction.TrnType trnType = textTrn.GetTrnType();
		switch (trnType) {
			case TextTransaction.TrnType.GET:
			case TextTransaction.TrnType.PING:
			case TextTransaction.TrnType.WINK:
			case TextTransaction.TrnType.IDENTITY:
			case TextTransaction.TrnType.VALUE:
			case TextTransaction.TrnType.SET:
			case TextTransaction.TrnType.GETVLD:
			case TextTransaction.TrnType.SETVLD:
				// RESTART and STATUS are not listed, so they start from address 0 unless the
				// message settings supply one.
				source = (Address)textTrn.FromDevice();
				destination = (Address)textTrn.ToDevice();
				break;
		}
		// The message settings "!from" and "!to" are read with the current address passed as the
		// fallback value.
		source = (Address)message.GetSetting("!from", source.ToDottedString());
		from = source;
		destination = (Address)message.GetSetting("!to", destination.ToDottedString());
		to = destination;
		textTrn.Content.SetErrorCount(message.GetSetting("!errorcount", textTrn.Content.GetErrorCount()));
		// Both counts read the same list; they are only logged together.
		int count = dataItems.GetCount();
		int listCount = dataItems.GetCount();
		Calendar.Log.Info("[ProtNms.]NmsTrnItems.CreatMultTrnItems: TextTrnData.Count=" + count.ToString() + " bdaList.Count=" + listCount.ToString());
		bool createFromData = true;
		// These four types ignore the data items: count is zeroed and createFromData is cleared.
		if (trnType == TextTransaction.TrnType.PING || trnType == TextTransaction.TrnType.WINK || trnType == TextTransaction.TrnType.RESTART || trnType == TextTransaction.TrnType.IDENTITY) {
			count = 0;
			item = null;
			switch (trnType) {
				case TextTransaction.TrnType.PING:
					// PING and WINK build the same GET on the PING script id and differ only in
					// ping mode, 2 against 1.
					textTrn.Content.SetErrorCount(1);
					textTrn.Content.SetPingMode(2);
					item = new Commands.GetRequest(from, to, (Calendar.NmsId)ProtocolHelper.GetScriptDataId(ProtocolHelper.ScriptCommand.PING));
					createFromData = false;
					break;
				case TextTransaction.TrnType.WINK:
					textTrn.Content.SetErrorCount(1);
					textTrn.Content.SetPingMode(1);
					item = new Commands.GetRequest(from, to, (Calendar.NmsId)ProtocolHelper.GetScriptDataId(ProtocolHelper.ScriptCommand.PING));
					createFromData = false;
					break;
				case TextTransaction.TrnType.RESTART: {
						byte[] restartData = Calendar.HexCodec.HexToBytes(ProtocolHelper.GetScriptData(ProtocolHelper.ScriptCommand.RESTART));
						item = new Commands.SetRequest(from, to, (Calendar.NmsId)ProtocolHelper.GetScriptDataId(ProtocolHelper.ScriptCommand.RESTART), restartData);
						createFromData = false;
						break;
					}
				// One GET per identity id longer than one character is added directly to the list.
				// item is left null, so nothing further is added for this case.
				case TextTransaction.TrnType.IDENTITY: {
						string[] identityIds = ProtocolHelper.GetIdentityIds();
						for (int k = 0; k < identityIds.Length; k++) {
							string id = identityIds[k];
							if (id.Length > 1) {
								AddIdentityRequest(message, ref textTrn, ref items, from, to, id);
							}
						}
						item = null;
						createFromData = false;
						break;
					}
			}
			// The fixed PING, WINK and RESTART requests are appended directly and get only the
			// timeout, with no data attachment and no flags.
			if (item != null) {
				if (textTrn.Content.GetTimeoutMs() != 0) {
					item.TimeoutMs = textTrn.Content.GetTimeoutMs();
				}
				items.Add(item);
			}
			item = null;
		}
		if (createFromData) {
			for (int num = 0; num < count; num++) {
				dataItem = dataItems.GetItem(num);
				// Reset on each pass, so one data item's override does not carry over to the next.
				from = source;
				to = destination;
				if (dataItem.OvrdFrom != null) {
					from = (Address)dataItem.OvrdFrom;
				}
				if (dataItem.OvrdTo != null) {
					to = (Address)dataItem.OvrdTo;
				}
				dataItem.GetArrayIndex();
				// A non-null result is a delay or close item, which skips request building and
				// goes straight to the list.
				item = TrnItemFactory.CreateDelayOrCloseItem(ref textTrn, ref dataItem);
				if (item == null) {
					// Holds only the current data item, so the new request copies only that one.
					singleItems.Clear();
					singleItems.AddItem(dataItem);
					string logPrefix = "[ProtNms.]NmsTrnItems.CreatMultTrnItems: NmsId " + dataItem.GetDataId();
					if (dataItem.GetArrayIndex() >= 0) {
						logPrefix = logPrefix + "[ " + dataItem.GetArrayIndex().ToString() + " ] ";
					}
					string itemOp = "";
					if (dataItem.GetItemOp() != null) {
						itemOp = dataItem.GetItemOp();
					}
					TextTransaction.TrnType itemType = trnType;
					// A verb of "set" or "get", in any case, overrides the transaction type for
					// this item alone; other verbs keep the message type.
					switch (dataItem.Header.GetVerb().ToLower()) {
						case "set":
							itemType = TextTransaction.TrnType.SET;
							break;
						case "get":
							itemType = TextTransaction.TrnType.GET;
							break;
					}
					if (trnType != itemType) {
						Calendar.Log.Info(logPrefix + " TransactionItem type OVERRIDE from " + trnType.ToString() + " to " + itemType.ToString());
					}
					try {
						switch (itemType) {
							case TextTransaction.TrnType.PING:
								item = null;
								break;
							case TextTransaction.TrnType.WINK:
								item = null;
								break;
							case TextTransaction.TrnType.RESTART:
								item = null;
								break;
							case TextTransaction.TrnType.GETVLD:
								Calendar.Log.Error("[ProtNms.]NmsTrnItems.CreatMultTrnItems() GETVLD not supported yet");
								item = null;
								break;
							case TextTransaction.TrnType.GET: {
									// An op starting with "array" and no index means "fetch the
									// whole array": for example, op "array" with index -1 becomes
									// index 0 with op "all1by1", which then takes the item-count
									// path below.
									if (dataItem.GetArrayIndex() < 0 && itemOp.IndexOf("array") == 0) {
										dataItem.SetArrayIndex(0);
										dataItem.SetItemOp("all1by1");
										itemOp = dataItem.GetItemOp();
									}
									bool getAllOneByOne = false;
									if (itemOp.IndexOf("all1by1") >= 0 || itemOp.IndexOf("array.all") >= 0 || itemOp.IndexOf("array.getall") >= 0 || itemOp.IndexOf("array.all1by1") >= 0) {
										getAllOneByOne = true;
										dataItem.SetArrayIndex(0);
									}
									// Asks for the item count first and records the access mode
									// and this data item's position num on the data item.
									if (dataItem.GetArrayIndex() == 0 && getAllOneByOne) {
										byte[] countData = null;
										Calendar.Log.Info(logPrefix + " GET Implicit ARRAY.GetAllItems (all1by1-wGetItemCnt(1))");
										// BuildArrayCommandData for GetItemCount sends only the
										// operation byte, so null data is acceptable.
										dataItem.ProtoOpt = (int)ProtocolHelper.ArrayAccessMode.GetItemCountForGet1By1;
										dataItem.ProtoOptPar = num;
										item = new Commands.SetRequest(ref singleItems, from, to, (Calendar.NmsId)dataItem.GetDataId(), ProtocolHelper.ArrayOperation.GetItemCount, countData);
									} else if (dataItem.GetArrayIndex() == 0 && dataItem.GetItemOp() == "all") {
										byte[] allData = null;
										Calendar.Log.Info(logPrefix + " GET Implicit ARRAY.GetAllItems(11)");
										item = new Commands.SetRequest(ref singleItems, from, to, (Calendar.NmsId)dataItem.GetDataId(), ProtocolHelper.ArrayOperation.GetAllItems, allData);
									} else {
										Calendar.Log.Info(logPrefix + " GET");
										// A plain GET is built also for a verb override to get
										// under another type.
										item = new Commands.GetRequest(ref singleItems, from, to, (Calendar.NmsId)dataItem.GetDataId());
									}
									break;
								}
							case TextTransaction.TrnType.SETVLD:
								Calendar.Log.Error("[ProtNms.]NmsTrnItems.CreatMultTrnItems() SETVLD not supported yet");
								item = null;
								break;
							case TextTransaction.TrnType.SET: {
									// plainSet starts true and is cleared as soon as an array path
									// has built the request.
									bool plainSet = true;
									if (plainSet) {
										bool arraySet = true;
										// "array.clear" adds two items: a protocol-internal
										// DeleteAllItems, and then a GET of the same id copied
										// from it without children, using a data copy at index -1.
										// Both are added here, so item is nulled to keep the loop
										// from adding again.
										if (itemOp.IndexOf("array.clear") >= 0) {
											byte[] clearData = null;
											dataItem.SetArrayIndex(0);
											dataItem.ProtoOpt = (int)ProtocolHelper.ArrayAccessMode.DeleteAllForAdd1By1;
											dataItem.ProtoOptPar = num;
											Calendar.Log.Info(logPrefix + " [1o2] ARRAY SET / Explicit ARRAY.DeleAllItems(6) - array.clear requested");
											item = new Commands.SetRequest(ref singleItems, from, to, (Calendar.NmsId)dataItem.GetDataId(), ProtocolHelper.ArrayOperation.DeleteAllItems, clearData);
											item.IsProtocolInternal = true;
											AddToTransactionList(message, ref textTrn, ref dataItem, ref item, ref items);
											Calendar.Log.Info(logPrefix + " [2o2] ARRAY SET / CLEAR - GET array length (added internally)");
											DataItem lengthItem = new DataItem(dataItem);
											lengthItem.SetArrayIndex(-1);
											// The delete item is passed by ref as the parent, and
											// the variable is then reassigned to the new GET.
											item = new Commands.GetRequest(ref item, from, to, (Calendar.NmsId)dataItem.GetDataId(), false);
											item.IsProtocolInternal = false;
											AddToTransactionList(message, ref textTrn, ref lengthItem, ref item, ref items);
											item = null;
											plainSet = false;
											arraySet = false;
										} else if (dataItem.GetArrayIndex() == 0 && itemOp != "array.aclear" && itemOp != "array.set") {
											byte[] deleteData = null;
											dataItem.ProtoOpt = (int)ProtocolHelper.ArrayAccessMode.DeleteAllForAdd1By1;
											dataItem.ProtoOptPar = num;
											dataItem.SetArrayIndex(0);
											Calendar.Log.Info(logPrefix + " ARRAY SET / Implicit ARRAY.DeleAllItems(6) without array.aclear");
											item = new Commands.SetRequest(ref singleItems, from, to, (Calendar.NmsId)dataItem.GetDataId(), ProtocolHelper.ArrayOperation.DeleteAllItems, deleteData);
											item.IsProtocolInternal = true;
											AddToTransactionList(message, ref textTrn, ref dataItem, ref item, ref items);
											plainSet = false;
										}
										// The index must fit an unsigned 16-bit value below 65535,
										// because BuildArrayCommandData writes it as two bytes,
										// high byte first.
										if (arraySet && dataItem.GetArrayIndex() >= 0 && dataItem.GetArrayIndex() < 65535) {
											// AddNewItem is the default; only an op containing
											// "array.set" and not "array.add" selects SetItem.
											ProtocolHelper.ArrayOperation operation = ProtocolHelper.ArrayOperation.AddNewItem;
											if (itemOp.IndexOf("array.add") >= 0) {
												operation = ProtocolHelper.ArrayOperation.AddNewItem;
											} else if (itemOp.IndexOf("array.set") >= 0) {
												operation = ProtocolHelper.ArrayOperation.SetItem;
											} else {
												operation = ProtocolHelper.ArrayOperation.AddNewItem;
												if (itemOp.IndexOf("array.add") < 0) {
													// The prefix changes only the log text below.
													itemOp = "array.add," + itemOp;
												}
											}
											Calendar.Log.Info(logPrefix + " ARRAY SET / Function " + itemOp + " (" + ((ushort)operation).ToString() + ")  idx=" + dataItem.GetArrayIndex().ToString());
											// The payload is the operation byte, then the two
											// index bytes for SetItem only, then the data.
											item = new Commands.SetRequest(ref singleItems, from, to, (Calendar.NmsId)dataItem.GetDataId(), operation, dataItem.Data.ToArray());
											plainSet = false;
										}
									}
									if (plainSet) {
										Calendar.Log.Info(logPrefix + " SET");
										item = new Commands.SetRequest(ref singleItems, from, to, (Calendar.NmsId)dataItem.GetDataId(), dataItem.Data.ToArray());
									}
									break;
								}
							case TextTransaction.TrnType.VALUE: {
									Calendar.Log.Info(logPrefix + " VALUE");
									// Replies to the referenced request: its routing is copied
									// with source and destination swapped, and the ValueCommand is
									// wrapped in a response that the packet constructor marks
									// valid. If the referenced item is not a
									// Commands.TransactionItem, the cast throws and is caught
									// below.
									Commands.TransactionItem requestItem = (Commands.TransactionItem)textTrn.GetRefTrnItem();
									RoutingHeader routing = new RoutingHeader(requestItem.GetPacket().Routing());
									routing.SwapAddresses();
									Command valueCommand = new Messages.ValueCommand((Calendar.NmsId)dataItem.GetDataId(), dataItem.Data.ToArray());
									Messages.Packet packet = new Messages.Packet(routing, valueCommand);
									item = new Commands.TransactionResponse(requestItem, packet);
									break;
								}
							// STATUS builds nothing, so item stays null and nothing is added.
							case TextTransaction.TrnType.STATUS:
								break;
						}
					} catch (Exception ex) {
						// Any build exception becomes an error Request carrying the message, which
						// is still added to the list below.
						Calendar.Log.Error(logPrefix + " Exception in creating NMSTrnItem: " + ex.Message);
						item = new Commands.Request();
						dataItem.OptErrorMsg = ex.Message;
						item.SetRelatedTextItem(textTrn);
						item.NetwrkConnInternal = true;
						((Commands.Request)item).IsError = true;
						((Commands.Request)item).OptErrorText = ex.Message;
						item.SetWorkQueueId(textTrn.GetWorkQueueId());
					}
				}
				// A null item, such as an unsupported type or STATUS, is skipped.
				if (item != null) {
					AddToTransactionList(message, ref textTrn, ref dataItem, ref item, ref items);
				}
			}
		}
		// The same list is both filled through ref and returned.
		return items;
	}


	/// <summary>
	/// Creates a request from the name/value pairs in <i>query</i>
	/// </summary>
	/// <param name="query"></param>
	/// <returns></returns>
	public static Messages.RequestBase CreateFromQuery(NameValueCollection query) {
		Messages.RequestBase request;
		// The query must contain "operation"; a missing key gives null, and ToLower then throws.
		string operation = query["operation"].ToLower();
		switch (operation) {
			case "getval":
				// "from" and "to" go through the explicit Address conversions, and "nmsid" goes
				// through the NmsId conversion.
				request = new Commands.GetRequest((Address)query["from"], (Address)query["to"], (Calendar.NmsId)(ushort)(Calendar.NmsId)query["nmsid"]);
				break;
			case "setval":
				request = new Commands.SetRequest((Address)query["from"], (Address)query["to"], (Calendar.NmsId)(ushort)(Calendar.NmsId)query["nmsid"], Calendar.HexCodec.HexToBytes(query["data"]));
				break;
			case "sendpacket":
				request = new Commands.RawRequest(Calendar.HexCodec.HexToBytes(query["data"]));
				break;
			case "getall":
				request = new Commands.GetAllRequest((Address)query["from"], (Address)query["to"]);
				break;
			// Any other operation throws instead of returning null.
			default:
				throw new Exception("[ProtNms.]NmsTrnItems: Unknown/invalid operation");
		}
		return request;
	}

}

}
