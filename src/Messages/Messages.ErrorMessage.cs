/*
 * Reports a failed operation as the frame type of the command that failed plus a 16-bit error
 * code. On the wire it is the base type byte, the failed command's type byte, and the two-byte
 * code, and the list constructor reads those same positions. GetPayload and GetId return null and
 * AppendPayload adds nothing, so callers that use these members on any command must handle an
 * error message.
 */
using System.Collections.Generic;
using Core;
using Calendar;
using Messages;
using Commands;

namespace Messages
{
    ///<summary>
    /// Error packet, returned when operation fails due error.
    ///</summary>
    public class ErrorMessage : NmsCommand
    {
        private FrameInfo.FrameType _errorCmd;
        private ProtocolHelper.ErrorCode _errorCode;

        public FrameInfo.FrameType ErrorCommand()
        {
            return _errorCmd;
        }

        public ProtocolHelper.ErrorCode ErrorCode
        {
            get { return _errorCode; }
        }

        public ErrorMessage(FrameInfo.FrameType errorcmd, ProtocolHelper.ErrorCode errorcode)
            : base(FrameInfo.FrameType.ERROR)
        {
            _errorCmd = errorcmd;
            _errorCode = errorcode;
        }

        public ErrorMessage(List<byte> contents)
            : base(FrameInfo.FrameType.ERROR)
        {
            _errorCmd = (FrameInfo.FrameType)contents[1];
            // A code that matches no ErrorCode member is still stored as its number. ToString and
            // GetErrorCodeText then print that number instead of a name.
            _errorCode = (ProtocolHelper.ErrorCode)ByteConverter.ToUInt16(contents.GetRange(2, 2).ToArray());
        }

        public override void Serialize(List<byte> dataOut)
        {
            dataOut.Add((byte)_dType);
            dataOut.Add((byte)_errorCmd);
            dataOut.AddRange(ByteConverter.GetBytes((ushort)_errorCode));
        }

        public override List<byte> GetPayload()
        {
            // Callers get null here, not an empty list.
            return null; // not supported for now
        }

        public override void AppendPayload(List<byte> dataOut)
        {
            // not supported for now, so no update returned
        }

        public string GetErrorCodeText()
        {
            return _errorCode.ToString();
        }

        public override string ToString()
        {
            return base.CommandName() + "  '" + _errorCode.ToString() + "' (for " + _errorCmd.ToString() + " )";
        }

        public override NmsId GetId()
        {
            // Error messages have no data id, so callers comparing ids must check for null.
            return null;
        }
    }
}
