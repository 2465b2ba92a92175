/*
 * Holds the header fields of a transaction as public fields. The default constructor sets every
 * string to empty, in_parallel to 1 and in_threadidx to 0.
 */
namespace Core {

/// <summary>
/// Header fields of a transaction
/// </summary>
public class TransactionHeader {
	public string verb;
	public string origin_id;
	public string refid;
	public string data_id;
	public string comment;
	public string rule;
	public int in_parallel;
	public int in_threadidx;

	public string GetVerb() {
		return verb;
	}

	public void SetVerb(string value) {
		verb = value;
	}

	public TransactionHeader() {
		verb = "";
		origin_id = "";
		refid = "";
		data_id = "";
		comment = "";
		rule = "";
		in_parallel = 1;
		in_threadidx = 0;
	}

	/// <summary>
	/// Copies each field in turn; strings are immutable, so the copy shares nothing that can
	/// change.
	/// </summary>
	public TransactionHeader(TransactionHeader source) {
		verb = source.verb;
		origin_id = source.origin_id;
		refid = source.refid;
		data_id = source.data_id;
		comment = source.comment;
		rule = source.rule;
		in_parallel = source.in_parallel;
		in_threadidx = source.in_threadidx;
	}
}

}
