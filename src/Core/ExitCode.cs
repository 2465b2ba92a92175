/*
 * Process exit codes: zero for success, 1 to 13 for whole-run failures and outcomes, and values
 * from 1001 for individual steps of the upgrade sequence, such as port setup, command and response
 * stages, block writes and file reads.
 */
namespace Core
{
    public enum ExitCode
    {
        EC_OK = 0,
        /// <summary>
        /// Values count up implicitly from EC_OK, so inserting a member shifts every code after it.
        /// </summary>
        EC_FW_FILE_MISSING, // 1
        EC_FW_FILE_CRC, // 2
        EC_SERIAL_PORT_OPEN, // 3      // whole action related
        EC_PREPARE_UPGRADE, // 4
        EC_ERASEFLASH, // 5
        EC_WRITE_FW, // 6
        EC_COMPLETE_FW, // 7
        EC_WRONG_ARGUMENTS, // 8
        EC_HELP, // 9
        EC_COMPATIBILITY, // 10
        EC_DLL_MISSING, // 11
        EC_INVALID_FW_FILE, // 12
        EC_RECOVERY_NOT_NEEDED, // 13
        // granular
        EC_PREPARE_UPGRADE_PORT_9600 = 1001, // 1001
        /// <summary>
        /// Continues implicitly from 1001, so these codes depend on member order.
        /// </summary>
        EC_PREPARE_UPGRADE_START_CMD, // 1002
        EC_PREPARE_UPGRADE_START_RESP, // 1003
        EC_PREPARE_UPGRADE_PORT_38400, // 1004
        EC_PREPARE_UPGRADE_0x05_CMD, // 1005
        EC_PREPARE_UPGRADE_0x05_RESP,  // 1006
        EC_PREPARE_UPGRADE_0x48_CMD, // 1007
        EC_PREPARE_UPGRADE_0x48_RESP, // 1008
        EC_WRITE_SEQ, // 1009
        EC_WRITE_SEQ_RESP, // 1010
        EC_BLOCK_COUNT, // 1011
        EC_BLOCK_WRITE, // 1012
        EC_BLOCK_WRITE_RESP, // 1013
        EC_FILE_READ, // 1014
        EC_END, // 1015
        EC_END_RESP  // 1016
    }
}
