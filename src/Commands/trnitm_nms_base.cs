using System;
using System.Collections.Generic;

namespace Commands {

	/// <summary>
	/// Base class for the protocol transaction items. Holds route, command and frame of a request.
	/// </summary>
	public class TransactionItem : Messages.RequestBase {
		/// <summary>
		/// The frame (response part) send from the destination system. Is null until corresponding response arrives.
		/// </summary>
		private TransactionResponse _response;

		/// <summary>
		/// Used by CreateFromPacket, which fills the fields itself; the derived request types build
		/// route, command and packet in their constructors.
		/// </summary>
		public TransactionItem() {

		}

		/// <summary>
		/// The packet containing route and command
		/// </summary>
		private Messages.Packet _waiting_for;

		/// <summary>
		/// The command send to the destination system.
		/// </summary>
		private Messages.NmsCommand _command;

		/// <summary>
		/// the route - Routing object. Describes the route back and for between source and destination.
		/// </summary>
		private Core.RoutingHeader _route;

		/// <summary>
		/// the protocol frame that contains route and command
		/// </summary>
		protected Core.Frame _trFrame;

		/// <summary>
		/// Set route information
		/// </summary>
		/// <param name="source"></param>
		/// <param name="destination"></param>
		protected void CreateRoute(Core.Address source, Core.Address destination) {
			_route = new Core.RoutingHeader(source, destination);
		}

		/// <summary>
		/// Overloaded. Set route information
		/// </summary>
		/// <param name="source"></param>
		/// <param name="destination"></param>
		/// <param name="requestId"></param>
		protected void CreateRouteWithId(Core.Address source, Core.Address destination, ushort requestId) {
			_route = new Core.RoutingHeader(source, destination, requestId);
		}

		/// <summary>
		/// Set the request id of the route
		/// </summary>
		/// <param name="requestId"></param>
		public void SetRequestId(ushort requestId) {
			_route.RequestId(requestId);
		}

		/// <summary>
		/// returns the request id of the route
		/// </summary>
		public ushort GetRequestId() {
			return _route.RequestId();
		}

		/// <summary>
		/// returns the packet with route and command
		/// </summary>
		/// <returns></returns>
		public Messages.Packet GetPacket() {
			return _waiting_for;
		}

		/// <summary>
		/// returns the flags
		/// </summary>
		/// <returns></returns>
		public byte GetFlags() {
			return _route.Flags();
		}

		/// <summary>
		/// set the network flags in the m2m route object
		/// </summary>
		/// <param name="flags"></param>
		public void SetRouteFlags(byte flags) {
			_route.SetFlags(flags);
		}


		/// <summary>
		/// Set or remove one-m2m-network flag; returns new flags value;
		/// </summary>
		/// <param name="flag"></param>
		/// <param name="set">true - set flag(s), false - clear flag(s)</param>
		/// <returns></returns>
		public byte ApplyFlag(string flag, bool set) {
			return _route.SetFlag(flag, set);
		}

		/// <summary>
		/// Set network flags from one-m2m commandline/config string 
		/// </summary>
		/// <param name="options">string containing nms_flags or CfgString (OPT-field)</param>
		/// <returns></returns>
		public byte ParseFlags(string options) {
			byte flags = GetFlags();
			if (!string.IsNullOrEmpty(options)) {
				string key = "nms_flags:";
				int position = options.ToLower().IndexOf(key);
				if (position < 0) {
					key = "nms_flags=";
					position = options.ToLower().IndexOf(key);
				}
				if (position >= 0) {
					string[] parts = options.Substring(position + key.Length).Split(new char[1] { ',' });
					foreach (string part in parts) {
						switch (part.ToLower().Trim()) {
							case "0":
							case "1":
							case "2":
							case "3":
							case "4":
							case "5":
							case "6":
							case "7":
								flags = ApplyFlag(part.ToLower().Trim(), true);
								break;
							case "sendmode":
							case "sm":
								flags = ApplyFlag("sm", true);
								break;
							case "noresponse":
							case "nr":
								flags = ApplyFlag("nr", true);
								break;
							case "multicast":
							case "mc":
								flags = ApplyFlag("mc", true);
								break;
						}
					}
				}
			}
			return flags;
		}

		/// <summary>
		/// Creates a transaction item from the response <i>packet</i>
		/// </summary>
		/// <param name="packet"></param>
		/// <returns></returns>
		public static TransactionItem CreateFromPacket(Messages.Packet packet) {
			TransactionItem item = new TransactionItem();
			item._waiting_for = packet;
			item._route = packet.Routing();
			item._command = packet.Command;
			switch (item._command.GetFrameType()) {
				case Messages.FrameInfo.FrameType.SETVAL:
					item.OperType = Core.TransactionItem.OperationType.SET;
					break;
				case Messages.FrameInfo.FrameType.GETVAL:
					item.OperType = Core.TransactionItem.OperationType.GET;
					break;
				case Messages.FrameInfo.FrameType.SETVLD:
					item.OperType = Core.TransactionItem.OperationType.SETVLD;
					break;
				case Messages.FrameInfo.FrameType.GETVLD:
					item.OperType = Core.TransactionItem.OperationType.GETVLD;
					break;
				case Messages.FrameInfo.FrameType.ERROR:
					item.OperType = Core.TransactionItem.OperationType.ERROR;
					break;
				case Messages.FrameInfo.FrameType.VALUE:
					item.OperType = Core.TransactionItem.OperationType.VALUE;
					break;
			}
			item._trFrame = new Core.Frame(packet);
			item._response = null;
			return item;
		}
		public override Messages.Response GetResponse() {
			return _response;
		}

		/// <summary>
		/// Creates payload for "SET Value on 'N' object" Command in case of Array Object
		/// </summary>
		/// <param name="operation"></param>
		/// <param name="index"></param>
		/// <param name="content"></param>
		/// <returns></returns>
		protected byte[] BuildArrayCommandData(Core.ProtocolHelper.ArrayOperation operation, ushort index, byte[] content) {
			int r_length = 1;
			bool r_setArrayIndex = true;
			bool r_setDataContent = false;
			int r_ContentLen = 0;
			switch (operation) {
				case Core.ProtocolHelper.ArrayOperation.GetMaxSize:
					r_setArrayIndex = false;
					r_setDataContent = false;
					break;
				case Core.ProtocolHelper.ArrayOperation.GetItemCount:
					r_setArrayIndex = false;
					r_setDataContent = false;
					break;
				case Core.ProtocolHelper.ArrayOperation.DeleteAllItems:
					r_setArrayIndex = false;
					r_setDataContent = false;
					break;
				case Core.ProtocolHelper.ArrayOperation.GetAllItems:
					r_setArrayIndex = false;
					r_setDataContent = false;
					break;
				case Core.ProtocolHelper.ArrayOperation.AddNewItem:
					r_setArrayIndex = false;
					r_setDataContent = true;
					break;
				case Core.ProtocolHelper.ArrayOperation.SetItem:
					r_setArrayIndex = true;
					r_setDataContent = true;
					break;
				case Core.ProtocolHelper.ArrayOperation.GetItem:
					r_setArrayIndex = true;
					r_setDataContent = false;
					break;
				default:
					Calendar.Log.Error("[ProtNms.]NmsTrnItems.CreatArrCmdData: UNSUPPORTED Array operation " + ((int)operation).ToString());
					break;
			}
			if (r_setArrayIndex) {
				r_length += 2;
			}
			// content.Length is read before the null check further down, so AddNewItem or SetItem
			// with null content throws here.
			if (r_setDataContent) {
				r_ContentLen = content.Length;
				r_length += content.Length;
			}
			Calendar.Log.Info("[ProtNms.]NmsTrnItem.CreatArrCmdData: Array." + Core.ProtocolHelper.DescribeArrayOperation(operation) + " IDX=" + r_setArrayIndex.ToString() + " [" + index.ToString() + "] DLEN=" + r_ContentLen.ToString());
			int r_ix = 0;
			byte[] r_Data = new byte[r_length];
			r_Data[r_ix++] = (byte)operation;
			if (r_setArrayIndex) {
				r_Data[r_ix++] = (byte)(index >> 8);
				r_Data[r_ix++] = (byte)(index & 0xFF);
			}
			if (r_setDataContent && content != null) {
				content.CopyTo(r_Data, r_ix);
			}
			return r_Data;
		}

		/// <summary>
		/// create "getvalue" command, for an ARRAY object the GetItem command. 
		/// </summary>
		/// <param name="nmsId"></param>
		protected void BuildGetCommand(Calendar.NmsId nmsId) {
			int r_ix = base.GetSingleItemArrayIndex();
			if (r_ix >= 0) {
				byte[] r_Data = BuildArrayCommandData(Core.ProtocolHelper.ArrayOperation.GetItem, (ushort)r_ix, null);
				_command = new Messages.DataMessage(nmsId, r_Data);
			} else {
				_command = new Messages.GetCommand(nmsId);
			}
		}

		/// <summary>
		/// creates "setvalue" command of non-array
		/// </summary>
		/// <param name="nmsId"></param>
		/// <param name="value"></param>
		protected void BuildSetCommand(Calendar.NmsId nmsId, byte[] value) {
			BuildArraySetCommand(nmsId, Core.ProtocolHelper.ArrayOperation.None, value);
		}

		/// <summary>
		/// overloaded to allow addnew_item or set_item as well.
		/// </summary>
		/// <param name="nmsId"></param>
		/// <param name="operation"></param>
		/// <param name="value"></param>
		protected void BuildArraySetCommand(Calendar.NmsId nmsId, Core.ProtocolHelper.ArrayOperation operation, byte[] value) {
			int index = base.GetSingleItemArrayIndex();
			if (index >= 0 && operation == Core.ProtocolHelper.ArrayOperation.None) {
				operation = Core.ProtocolHelper.ArrayOperation.SetItem;
			}
			BuildIndexedCommand(nmsId, operation, index, value);
		}

		/// <summary>
		/// overloaded for setting array index and array cmd explicitly (from menu)
		/// </summary>
		/// <param name="nmsId"></param>
		/// <param name="operation"></param>
		/// <param name="index"></param>
		/// <param name="value"></param>
		protected void BuildIndexedCommand(Calendar.NmsId nmsId, Core.ProtocolHelper.ArrayOperation operation, int index, byte[] value) {
			if (index >= 0 || operation != Core.ProtocolHelper.ArrayOperation.None) {
				byte[] r_Data = BuildArrayCommandData(operation, (ushort)index, value);
				_command = new Messages.DataMessage(nmsId, r_Data);
			} else {
				_command = new Messages.DataMessage(nmsId, value);
			}
		}

		protected void BuildGetAllCommand() {
			base.GetSingleItemArrayIndex();
			_command = new GetAllValuesCommand();
		}

		/// <summary>
		/// returns the targetted value id
		/// </summary>
		/// <returns></returns>
		public Calendar.NmsId GetValueId() {
			switch (_command.GetFrameType()) {
				case Messages.FrameInfo.FrameType.VALUE:
					return ((Messages.ValueCommand)_command).Id;
				case Messages.FrameInfo.FrameType.SETVAL:
					return ((Messages.DataMessage)_command).Id;
				case Messages.FrameInfo.FrameType.GETVAL:
					return ((Messages.GetCommand)_command).Id;
				case Messages.FrameInfo.FrameType.SETVLD:
					Calendar.Log.Error("[ProtNms.] NmsTrnItems.GetValueId( ): SETVLD Not supported yet");
					return (Calendar.NmsId)(ushort)0;
				case Messages.FrameInfo.FrameType.GETVLD:
					Calendar.Log.Error("[ProtNms.] NmsTrnItems.GetValueId( ): GETVLD Not supported yet");
					return (Calendar.NmsId)(ushort)0;
				default:
					return (Calendar.NmsId)(ushort)0;
			}
		}

		/// <summary>
		/// returns the source account (address)
		/// </summary>
		/// <returns></returns>
		public Core.Address GetSourceAddress() {
			return _route.SourceAddress();
		}

		/// <summary>
		/// returns the destination account (address)
		/// </summary>
		/// <returns></returns>
		public Core.Address GetDestinationAddress() {
			return _route.DestinationAddress();
		}

		/// <summary>
		/// returns the frame
		/// </summary>
		/// <returns></returns>
		public Core.Frame GetFrame() {
			return _trFrame;
		}

		/// <summary>
		/// Must run after the route and the command are built; the packet and frame capture both as
		/// they stand at this moment.
		/// </summary>
		protected void BuildPacket() {
			//we didn't loose command. Command is always inside waiting_for...
			_waiting_for = new Messages.Packet(_route, _command);
			_trFrame = new Core.Frame(_waiting_for);
		}

		public void SetResponseItem(Messages.Packet packet) {
			//we will not allow to set the waiting_for_container from outside. You have to create a new TransactionItem...
		}

		/// <summary>
		/// Replaces any previous response object with a new one holding these packets.
		/// </summary>
		public void SetResponse(List<Messages.Packet> packets) {
			_response = new TransactionResponse(this);
			_response.AddResponses(packets);
		}

		public override string GetDescription() {
			return Core.FrameUtil.FormatPacket(_trFrame.Content());
		}

	}
	/// <summary>
	/// Object for the GETALL command
	/// </summary>
	public class GetAllRequest : TransactionItem {
		public GetAllRequest(Core.Address source, Core.Address destination) {
			OperType = Core.TransactionItem.OperationType.GETALL;
			CreateRoute(source, destination);
			BuildGetAllCommand();
			BuildPacket();
		}
	}

	/// <summary>
	/// Object for the SETVALUE command
	/// </summary>
	public class SetRequest : TransactionItem {

		/// <summary>
		/// constructor for a value.set.request object
		/// </summary>
		public SetRequest(Core.Address source, Core.Address destination, Calendar.NmsId nmsId, byte[] data) {
			OperType = Core.TransactionItem.OperationType.SET;
			CreateRoute(source, destination);
			BuildSetCommand(nmsId, data);
			BuildPacket();
		}

		/// <summary>
		/// Takes over the settings of a parent item
		/// </summary>
		/// <param name="parent">parent item</param>
		/// <param name="source">From address</param>
		/// <param name="destination">To address</param>
		/// <param name="nmsId">NmsId</param>
		/// <param name="data">Data </param>
		public SetRequest(ref Core.TransactionItem parent, Core.Address source, Core.Address destination, Calendar.NmsId nmsId, byte[] data) {
			CopyFromWithChildren(ref parent);
			OperType = Core.TransactionItem.OperationType.SET;
			CreateRoute(source, destination);
			BuildSetCommand(nmsId, data);
			BuildPacket();
		}

		/// <summary>
		/// Takes over the data items of a list
		/// </summary>
		/// <param name="items">data items</param>
		/// <param name="source">From address</param>
		/// <param name="destination">To address</param>
		/// <param name="nmsId">NmsId</param>
		/// <param name="data">Data </param>
		public SetRequest(ref Core.DataItemList items, Core.Address source, Core.Address destination, Calendar.NmsId nmsId, byte[] data) {
			CopyDataItems(ref items);
			OperType = Core.TransactionItem.OperationType.SET;
			CreateRoute(source, destination);
			BuildSetCommand(nmsId, data);
			BuildPacket();
		}

		public SetRequest(ref Core.DataItemList items, Core.Address source, Core.Address destination, Calendar.NmsId nmsId, Core.ProtocolHelper.ArrayOperation operation, byte[] data) {
			CopyDataItems(ref items);
			OperType = Core.TransactionItem.OperationType.SET;
			CreateRoute(source, destination);
			BuildArraySetCommand(nmsId, operation, data);
			BuildPacket();
		}
	}

	/// <summary>
	/// Object for the GETVALUE command
	/// </summary>
	public class GetRequest : TransactionItem {

		public GetRequest(Core.Address source, Core.Address destination, Calendar.NmsId nmsId) {
			OperType = Core.TransactionItem.OperationType.GET;
			CreateRoute(source, destination);
			BuildGetCommand(nmsId);
			BuildPacket();
		}

		/// <summary>
		/// Takes over the settings of a parent item
		/// </summary>
		/// <param name="parent">parent item</param>
		/// <param name="source">From address</param>
		/// <param name="destination">To address</param>
		/// <param name="nmsId">NmsId</param>
		public GetRequest(ref Core.TransactionItem parent, Core.Address source, Core.Address destination, Calendar.NmsId nmsId) {
			CopyFromWithChildren(ref parent);
			OperType = Core.TransactionItem.OperationType.GET;
			CreateRoute(source, destination);
			BuildGetCommand(nmsId);
			BuildPacket();
		}

		/// <summary>
		/// Takes over the settings of a parent item, with or without its children
		/// </summary>
		/// <param name="parent">parent item</param>
		/// <param name="source">From address</param>
		/// <param name="destination">To address</param>
		/// <param name="nmsId">NmsId</param>
		/// <param name="withChildren">true - copy the children as well</param>
		public GetRequest(ref Core.TransactionItem parent, Core.Address source, Core.Address destination, Calendar.NmsId nmsId, bool withChildren) {
			if( withChildren ) {
				CopyFromWithChildren(ref parent); 
			} else {
				CopyFromWithoutChildren(ref parent);
			}
			OperType = Core.TransactionItem.OperationType.GET;
			CreateRoute(source, destination);
			BuildGetCommand(nmsId);
			BuildPacket();
		}

		/// <summary>
		/// Takes over the data items of a list
		/// </summary>
		/// <param name="items">data items</param>
		/// <param name="source">From address</param>
		/// <param name="destination">To address</param>
		/// <param name="nmsId">NmsId</param>
		public GetRequest(ref Core.DataItemList items, Core.Address source, Core.Address destination, Calendar.NmsId nmsId) {
			CopyDataItems(ref items);
			OperType = Core.TransactionItem.OperationType.GET;
			CreateRoute(source, destination);
			BuildGetCommand(nmsId);
			BuildPacket();
		}
	}

	/// <summary>
	/// Raw request
	/// </summary>
	public class RawRequest : TransactionItem {

		/// <summary>
		/// constructor for a raw data.request object
		/// </summary>
		public RawRequest(byte[] data) {
			_trFrame = new Messages.RawFrame(data);
		}

		/// <summary>
		/// Takes over the settings of a parent item
		/// </summary>
		/// <param name="parent">parent item</param>
		/// <param name="data">Data </param>
		public RawRequest(ref Core.TransactionItem parent, byte[] data) {
			CopyFromWithChildren(ref parent);
			_trFrame = new Messages.RawFrame(data);
		}

		/// <summary>
		/// Takes over the data items of a list
		/// </summary>
		/// <param name="items">data items</param>
		/// <param name="data">Data </param>
		public RawRequest(ref Core.DataItemList items, byte[] data) {
			CopyDataItems(ref items);
			_trFrame = new Messages.RawFrame(data);
		}

		/// <summary>
		/// When the raw bytes do not form valid content, the frame is serialized and written out as
		/// hex instead of being formatted as a packet.
		/// </summary>
		public override string GetDescription() {
			string text = string.Empty;
			if (((Messages.RawFrame)_trFrame).IsValid()) {
				text = Core.FrameUtil.FormatPacket(_trFrame.Content());
			} else {
				List<byte> list = new List<byte>();
				_trFrame.Serialize(list);
				text = "Sending raw data (invalid content): " + BitConverter.ToString(list.ToArray());
			}
			return text;
		}
	}

}
