/*
 * Holds the reply to one request as a list of packets together with a validity flag and an error
 * text. The packet constructors mark it valid, the error constructor marks it invalid, and the
 * request-only constructor leaves the flag as the base class sets it. Most accessors read the
 * first packet, and GetDescription uses the flag to choose between the error text and the
 * formatted packets.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Commands {

/// <summary>
/// Response
/// </summary>
public class TransactionResponse : Messages.Response {

	protected Core.Frame _trFrame;

	public TransactionResponse(Messages.RequestBase request) : base(request) {
	}
	/// <summary>
	/// Field initializers run before this body, so _responses already exists here.
	/// </summary>
	public TransactionResponse(Messages.RequestBase request, Messages.Packet packet) : base(request) {
		_responses.Add(packet);
		base.SetValid(true);
	}
	public TransactionResponse(Messages.RequestBase request, List<Messages.Packet> packets) : base(request) {
		_responses.AddRange(packets);
		base.SetValid(true);
	}
	/// <summary>
	/// This replaces the "empty (invalid)" default that the field initializer set.
	/// </summary>
	public TransactionResponse(Messages.RequestBase request, string error) : base(request) {
		_generalError = error;
		base.SetValid(false);
	}

	// member property
	protected string _generalError = "empty (invalid)";
	public string GetGeneralError() {
		return _generalError;
	}

	// member property
	protected List<Messages.Packet> _responses = new List<Messages.Packet>();

	/// <summary>
	/// A read-only view over the live list, not a copy; later additions show through it.
	/// </summary>
	public ReadOnlyCollection<Messages.Packet> GetResponses() {
		return new ReadOnlyCollection<Messages.Packet>(_responses);
	}

	public void AddResponses(List<Messages.Packet> packets) {

		if (packets != null) {
			_responses.AddRange(packets);
		}
	}

	/// <summary>
	/// Returns the list itself, so callers can change the stored responses.
	/// </summary>
	public List<Messages.Packet> GetResponseList() {
		return _responses;
	}

	public List<Messages.Packet> GetPackets() {
		return _responses;
	}

	/// <summary>
	/// At least one packet must be present; the same holds for the request-id, value-id and frame
	/// accessors.
	/// </summary>
	public Messages.Packet GetFirstResponse() {
		return _responses[0];
	}
	public void SetRequestId(ushort requestId) {
		_responses[0].Routing().RequestId(requestId);
	}
	public ushort GetRequestId() {
		return _responses[0].Routing().RequestId();
	}
	public Core.Address GetSourceAddress() {
		// With no packets this falls back to address 0 instead of indexing.
		if (_responses.Count == 0) {
			return new Core.Address((ushort)0);
		}
		return _responses[0].Routing().SourceAddress();
	}

	public Core.Address GetDestinationAddress() {
		if (_responses.Count == 0) {
			return new Core.Address((ushort)0);
		}
		return _responses[0].Routing().DestinationAddress();
	}

	/// <summary>
	/// Only a VALUE frame carries an id here; any other frame type gives id 0.
	/// </summary>
	public Calendar.NmsId GetValueId() {
		if ( _responses[0].Command.GetFrameType() == Messages.FrameInfo.FrameType.VALUE ) {
			return ((Messages.ValueCommand)_responses[0].Command).Id;
		}
		return (Calendar.NmsId)(ushort)0;
	}

	private string FormatResponses() {
		string text = string.Empty;

		foreach (Messages.Packet packet in _responses) {
			text += Core.FrameUtil.FormatPacket(packet) + "\n";
		}
		return text;
	}

	/// <summary>
	/// The base flag set by SetValid picks the output: the error text after a failure, otherwise one
	/// formatted line per packet.
	/// </summary>
	public override string GetDescription() {
		if (!base.IsValid()) {
			return _generalError;
		}
		return FormatResponses();
	}

	public override string GetText(int index) {
		return GetDescription();
	}

	public Core.Frame GetFrame() {
		return new Core.Frame(_responses[0]);
	}
}

}
