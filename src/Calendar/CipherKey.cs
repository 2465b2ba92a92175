/*
 * Defines enums for key sources, data text formats and cipher algorithms, plus a CipherKey struct
 * that bundles key bytes, an initialization vector and a length.
 */
namespace Calendar
{
    public enum KeyKind
    {
        OEM_Firmware_Key,
        Config_File_Key,
        Settings_File_Key,  // from settings_file in oemflashpack.xml
        Channel_Set_Key,    // from channel_settings in oemflashpack.xml
        None
    }

    public enum DataFormat
    {
        BinASCHEX = 0,
        Raw,
        TextASC,
        TextUTF8,
        HybridTextSingleQuote,
        HybridTextDoubleQuote
    }
    public enum CipherAlgorithm
    {
        /// <summary>
        /// DESAlgorithm starts at 1, so the default CipherAlgorithm value of 0 matches no named
        /// member.
        /// </summary>
        DESAlgorithm = 1,
        SimpleAlgorithm
    }
    public struct CipherKey
    {
        public byte[] key;
        public byte[] IV;
        public int length;
    }

}
