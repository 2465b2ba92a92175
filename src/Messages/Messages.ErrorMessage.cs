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
        private NmsCommand.CommandType _errorCmd;
        private ProtocolHelper.ErrorCode _errorCode;

        public NmsCommand.CommandType ErrorCommand()
        {
            return _errorCmd;
        }

        public ProtocolHelper.ErrorCode ErrorCode()
        {
            return _errorCode;
        }

        public ErrorMessage(NmsCommand.CommandType errorcmd, ProtocolHelper.ErrorCode errorcode)
            : base(NmsCommand.CommandType.ERROR)
        {
            _errorCmd = errorcmd;
            _errorCode = errorcode;
        }

        public ErrorMessage(List<byte> contents)
            : base(NmsCommand.CommandType.ERROR)
        {
            // Layout: type, failed command byte, 2 byte error code.
            _errorCmd = (NmsCommand.CommandType)contents[1];
            _errorCode = (ProtocolHelper.ErrorCode)ExitCode.ByteConverter.ToUInt16(contents.GetRange(2, 2).ToArray());
        }

        public override void Serialize(List<byte> dataOut)
        {
            dataOut.Add((byte)_dType);
            dataOut.Add((byte)_errorCmd);
            dataOut.AddRange(ExitCode.ByteConverter.GetBytes((ushort)_errorCode));
        }

        public override List<byte> GetPayload()
        {
            // Returns null, not an empty list; callers must check for it.
            return null; // not supported for now
        }

        public override void AppendPayload(List<byte> outputVariablesList)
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
            return null;
        }
    }
}
