/*
 * Declares a callback type that takes one text line, and a struct of string constants naming the
 * command-line options, such as firmware file, connection, log file, trace, extract and selector
 * settings.
 */
namespace CommandLine
{
    public delegate void StatusCallback(string line);
}

namespace Core
{
    /// <summary>
    /// Has no instance fields; every member is a compile-time string constant.
    /// </summary>
    public struct ArgumentNames
    {
        // main constants
        public const string FW_FILE_NAME = "fwfile";
        public const string CONNECTION = "connection";
        public const string LOG_FILE = "logfile";

        public const string EXIT_APP_IMMEDIATELY = "exit";
        public const string FORCE_FLASHING = "forceflash";
        public const string TRACE_MODE = "trace";
        public const string TRACE_FILTER = "tracefilter";
        public const string CMD = "cmd";

        // local -get results
        public const string EXTRACT_FILE_ID = "id";
        public const string EXTRACT_DIR = "outdir";
        public const string EXTRACT_FILENAME = "outfile";

        public const string OEM_FLASH_SPEED = "oemflashspeed";


        public const string SELECTOR = "selector";
    }

}
