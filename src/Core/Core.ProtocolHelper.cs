using Core;
using Calendar;
using Messages;
using Commands;

namespace Core
{
    /// <summary>
    /// Static helpers for address aliases, response error text, command and data id descriptions
    /// and the fixed command scripts.
    /// </summary>
    public static class ProtocolHelper
    {
        /// <summary>
        /// Comma separated id list; IsArrayId relies on the trailing comma after every entry,
        /// including the last one.
        /// </summary>
        public const string ArrayIDs = "1.2304,1.3208,1.3209,1.3264,1.3265,1.3278,1.3326,";
        public const string IdentityIDs = "1.772,1.650,1.770,1.653,9.652,1.395,1.398,1.769,1.256,1.257,1.267,1.113,9.2567";
        public const string MonitoringIDs = "1.769,1.398,1.113,1.111,1.122,1.149,1.150,1.33,1.32,1.267,1.256,1.257,";
        /// <summary>
        /// Scripts are "Oper|DataId|Data"; GetScriptPart splits them on '|' and returns the piece
        /// by position.
        /// </summary>
        public const string PING_SCRIPT = "GET|1.772|";
        public const string RESTART_SCRIPT = "SET|1.3090|/01";
        public const string WINK_SCRIPT = "||";
        public const string GETALL_SCRIPT = "SET|1.3091|/01";

        public static bool IsLocalAddress(string address)
        {
            // Matching ignores case; a null address throws here rather than returning false.
            string lower = address.ToLower();
            return lower == "local" || lower == "0" || lower == "0.0" || lower == "0x0" || lower == "0000" || lower == "0x0000";
        }

        public static bool IsAnycastAddress(string address)
        {
            string lower = address.ToLower();
            // Every accepted form is one value written differently: "4094.15" is node 4094,
            // subunit 15, which is the 16 bit value 65534, and that is 0xFFFE.
            return lower == "anycast" || lower == "4094.15" || lower == "65534" || lower == "fffe" || lower == "0xfffe";
        }

        public static bool IsBroadcastAddress(string address)
        {
            string lower = address.ToLower();
            // Anycast is counted as a kind of broadcast, so any address accepted by
            // IsAnycastAddress is accepted here too.
            return IsAnycastAddress(lower) || lower == "broadcast" || lower == "4095.15" || lower == "65535" || lower == "ffff" || lower == "0xffff" || lower == "multicast";
        }

        public static bool IsValidResponse(string response)
        {
            // Matching is on substrings anywhere in the text, so "ERROR_ARRAY_ERR_" covers every
            // array error name. Error names not in this list count as a valid response.
            if (response.IndexOf("ERROR_UNSUPPORTED_ID") >= 0
                || response.IndexOf("ERROR_ARRAY_ERR_") >= 0
                || response.IndexOf("ERROR_OUT_OF_RANGE") >= 0
                || response.IndexOf("ERROR_DRM_ACCESS_RIGHT") >= 0
                || response.IndexOf("ERROR_INVALID_VALUE") >= 0
                || response.IndexOf("ERROR_NO_ACCESS") >= 0)
            {
                return false;
            }
            return true;
        }

        public static bool IsKnownCommandId(string id)
        {
            // Only these four ids count as known commands; 1.3096 has a description but returns
            // false here.
            switch (id)
            {
                case "1.3090":
                    return true;
                case "1.3091":
                    return true;
                case "1.3072":
                    return true;
                case "1.3086":
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsGetAllValuesId(string id)
        {
            return id == "1.3091";
        }

        public static string GetCommandDescription(string id)
        {
            switch (id)
            {
                case "1.3090":
                    return "Func-Reset";
                case "1.3091":
                    return "Func-GetAll";
                case "1.3072":
                    return "Func-SaveUsrSettings";
                case "1.3086":
                    return "Func-GetRSSILog";
                case "1.3096":
                    return "Func-SyncSubunits";
                case "1.650":
                    return "Info-FwVer";
                case "1.772":
                    return "Info-DevModel";
                case "9.652":
                    return "Info-SerialNr1";
                case "1.649":
                    return "Cfg-Hash";
                case "1.769":
                    return "Cfg-Name";
                case "1.256":
                    return "Cfg-TxFreq";
                case "1.257":
                    return "Cfg-RxFreq";
                default:
                    // Unlisted ids give an empty string, never null.
                    return "";
            }
        }

        public static string[] GetIdentityIds()
        {
            // IdentityIDs has no trailing comma, so this yields exactly 13 entries with no empty
            // last item.
            return IdentityIDs.Split(new char[] { ',' });
        }

        public static string DescribeArrayOperation(ArrayOperation operation)
        {
            switch (operation)
            {
                case ArrayOperation.GetMaxSize:
                    return "GetMaxSize (0)";
                case ArrayOperation.GetItemCount:
                    return "GetItemCount (1)";
                case ArrayOperation.AddNewItem:
                    return "AddNewItem (2)";
                case ArrayOperation.GetItem:
                    return "GetItem (3)";
                case ArrayOperation.InsertItem:
                    return "InsertItem (4)";
                case ArrayOperation.DeleteItem:
                    return "DeleteItem (5)";
                case ArrayOperation.DeleteAllItems:
                    return "DeleteAllItems (6)";
                case ArrayOperation.SetItem:
                    return "SetItem (7)";
                case ArrayOperation.GetAllItems:
                    return "GetAllItems (11)";
                case ArrayOperation.SetAllItems:
                    return "SetAllItems (12)";
                case ArrayOperation.None:
                    return "None (255)";
            }
            // Values outside the enum print their number, e.g. 9 gives "Unknown (9)".
            return "Unknown (" + ((ushort)operation).ToString() + ")";
        }

        public static string GetScriptData(ScriptCommand command)
        {
            return GetScriptPart(command, ScriptPart.Data);
        }

        public static string GetScriptDataId(ScriptCommand command)
        {
            return GetScriptPart(command, ScriptPart.DataId);
        }

        /// <summary>
        /// Returns "" for an unknown command or a missing part. WINK_SCRIPT "||" splits into three
        /// empty strings, so every part of it is "".
        /// </summary>
        public static string GetScriptPart(ScriptCommand command, ScriptPart part)
        {
            string script = null;
            switch (command)
            {
                case ScriptCommand.PING:
                    script = PING_SCRIPT;
                    break;
                case ScriptCommand.RESTART:
                    script = RESTART_SCRIPT;
                    break;
                case ScriptCommand.WINK:
                    script = WINK_SCRIPT;
                    break;
                case ScriptCommand.GETALL:
                    script = GETALL_SCRIPT;
                    break;
                default:
                    script = "";
                    break;
            }

            if (part == ScriptPart.All)
            {
                return script;
            }

            if (script.Length > 0)
            {
                // RESTART_SCRIPT "SET|1.3090|/01" splits into "SET", "1.3090" and "/01" for Oper,
                // DataId and Data.
                string[] parts = script.Split(new char[] { '|' });
                if (part == ScriptPart.Oper && parts.Length >= 1)
                {
                    return parts[0];
                }
                if (part == ScriptPart.DataId && parts.Length >= 2)
                {
                    return parts[1];
                }
                if (part == ScriptPart.Data && parts.Length >= 3)
                {
                    return parts[2];
                }
            }
            return "";
        }

        public static bool IsArrayId(string id)
        {
            // The appended comma stops partial matches at the end of an id: "1.320" is not found
            // because "1.3208," follows it. A match can still start inside a longer entry, e.g.
            // "2.3209" matches "1.3209,".
            return ArrayIDs.IndexOf(id + ",") >= 0;
        }

        public enum ErrorCode : int
        {
            /// <summary>
            /// 0x00, General Error
            /// </summary>
            ERROR_UNKNOWN = 0x00,
            /// <summary>
            /// 0x01, error code for packets outdated and removed before send
            /// </summary>
            ERROR_CMD_DELETED = 0x01,

            /// <summary>
            /// Not allowed to get / set this value or execute operation
            /// </summary>
            ERROR_NO_ACCESS = 0x02,
            /// <summary>
            /// Can not send the packet towards the destination address, 
            /// because routing table does not contain entry for the given destination
            /// </summary>
            ERROR_NO_ROUTE = 0x03,
            /// <summary>
            /// 0x04, Unknown data identifier
            /// </summary>
            ERROR_UNSUPPORTED_ID = 0x04,
            /// <summary>
            /// 0x05, Invalid NMSFrame.PROTOCONOPT or NMSFrame.PROTOCONOPTPAR
            /// </summary>
            ERROR_PROTOCOL_ERR = 0x05,
            /// <summary>
            /// 0x06, Value written was out of accepted range
            /// </summary>
            ERROR_OUT_OF_RANGE = 0x06,
            /// <summary>
            /// 0x07, Operation is not supported for given data
            /// </summary>
            ERROR_UNSUPPORTED_OPERATION = 0x07,

            /// <summary>
            /// 0x0A, Array insert operation failed due to array full
            /// </summary>
            ERROR_ARRAY_ERR_FULL = 0x0A,
            /// <summary>
            /// 0x0B, Tried to access or insert to a bad array index
            /// </summary>
            ERROR_ARRAY_ERR_INVALID_INDEX = 0x0B,
            /// <summary>
            /// 0x0C, Tried to set entire array to empty, or tried to delete last array element.
            /// </summary>
            ERROR_ARRAY_ERR_EMPTY = 0x0C,
            /// <summary>
            /// 0x0D, Tried to resize array to be bigger than maximum size (STRING / PCKG2 / USB)
            /// </summary>
            ERROR_ARRAY_ERR_TOO_LONG = 0x0D,
            /// <summary>
            /// 0x0E, The caller does not have enough rights to perform operation
            /// </summary>
            ERROR_DRM_ACCESS_RIGHT = 0x0E,

            /// <summary>
            /// FFFF, Not an error code but can be returned in response
            /// </summary>
            ERROR_NO_ERROR = 0xFFFF,

            /// <summary>
            /// FFFE, Not an error but means that the responses will be received from the system and 
            /// interface and the client shall wait for the responses.
            /// </summary>
            ERROR_TIMEOUT = 0xFFFE,
        }

        public enum ScriptPart : int
        {
            /// <summary>
            /// Full line with Oper\DataId\Data
            /// </summary>
            All = 0,
            /// <summary>
            /// Command operator (read, write, push, status, etc.)
            /// </summary>
            Oper = 1,
            /// <summary>
            /// Data Identification
            /// </summary>
            DataId = 2,
            /// <summary>
            /// Other data if exists
            /// </summary>
            Data = 3,
        }

        public enum ArrayAccessMode : int
        {
            None = 0,
            GetItemCount = 1,
            GetItemCountForGet1By1 = 2,
            GetItemCountForDelete1By1 = 3,
            DeleteAllForAdd1By1 = 4,
        }

        public enum ScriptCommand : int
        {
            PING = 0,
            RESTART = 1,
            WINK = 2,
            GETALL = 3,
        }

        public enum ArrayOperation : int
        {
            /// <summary>
            /// read operation: get the maximum size (array length) that can be handled on the node
            /// </summary>
            GetMaxSize = 0,
            /// <summary>
            /// read operation (array: 0): get the current item count of the array
            /// </summary>
            GetItemCount = 1,
            /// <summary>
            /// write operation (array: 2 1 <Item>): add an item to the end of the array
            ///   <item> ::= U8-array
            /// </summary>
            AddNewItem = 2,
            /// <summary>
            /// read operation (array: 3|idx): get the item at the index
            /// </summary>
            GetItem = 3,
            /// <summary>
            /// write operation (array: 4|idx 1 <Item>): insert an item at the index
            /// </summary>
            InsertItem = 4,
            /// <summary>
            /// write operation (array: 5|idx): delete the item at the index
            /// </summary>
            DeleteItem = 5,
            /// <summary>
            /// write operation (array: 6): delete all items
            /// </summary>
            DeleteAllItems = 6,
            /// <summary>
            /// write operation (array: 7|idx 1 <Item>): set item at index. Can use INVALID as idx to set the whole array
            /// </summary>
            SetItem = 7,
            /// <summary>
            /// r: (array: 11) => array: 12 <n> 1 <I>
            /// </summary>
            GetAllItems = 11,
            /// <summary>
            /// w: (array: 12 <n> 1 <I>) => (array: 15)
            /// </summary>
            SetAllItems = 12,

            /// <summary>
            /// Not operation type specified
            /// </summary>
            None = 0xFF,
        }
    }
}
