/*
 * Builds a fixed outgoing data message: the dotted id string is converted to NmsId and paired with
 * a one-byte payload, and ToString gives a fixed short name.
 */
using Core;
using Calendar;
using Messages;
using Commands;

namespace Commands
{
    ///<summary>
    /// Get all values command.
    ///</summary>
    public sealed class GetAllValuesCommand : DataMessage
    {
        public const string GetAllValueId = "1.3091";
        public GetAllValuesCommand() : base((NmsId)GetAllValueId, new byte[] { 1 }) { }
        public override string ToString() { return "GetAllValues"; }
    }
}
