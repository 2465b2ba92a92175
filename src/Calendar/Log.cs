namespace Calendar {
    /// <summary>TraceListener of DIAG trace, which writes to a text file</summary>
    public class FileTraceListener : System.Diagnostics.TraceListener
    {
        /// <summary>File name pattern for trace</summary>
        private string _Filename_in = string.Empty;
        /// <summary>Last time of file name preparing/checking</summary>
        private System.DateTime _lastFilenameCheck = System.DateTime.MinValue;
        /// <summary>File name for trace</summary>
        private string _FileName = string.Empty;
        /// <summary>File name for trace with index 0</summary>
        private string _zeroIndexFilename = "";
        /// <summary>Append mode</summary>
        private bool _append = true;
        /// <summary>Interval of automatic flush in seconds</summary>
        private int _autoFlushIntervalSec = 5;
        /// <summary>autoflush</summary>
        private System.DateTime _lastFlushDt = System.DateTime.Now;
        private const string cDotLog = ".log";
        private int _tracefileIndex;
        /// <summary>
        /// Number of written lines; while 0, existing files are skipped by increasing the index
        /// </summary>
        private int _lineCounter;
        private const int cMaxTraceIndex = 10;
        /// <summary>Holds the currently selected writer</summary>
        internal System.IO.TextWriter writer;

        /// <summary>Current writer, opened on demand</summary>
        public System.IO.TextWriter Writer
        {
            get
            {
                // Reading Writer can open or roll the file, and it advances the line counter that
                // controls index skipping.
                EnsureWriter();
                return writer;
            }
            set { writer = value; }
        }

        /// <summary>Creates a listener without a file name</summary>
        public FileTraceListener() { }

        /// <summary>Constructor used for specifying the Stream object to write to, uses default name</summary>
        /// <param name="stream">Data will be written to this Stream</param>
        public FileTraceListener(System.IO.Stream stream)
            : this(stream, string.Empty)
        {
        }

        /// <summary>Constructor used for specifying the TextWriter to write to, uses default name</summary>
        /// <param name="writer">Data will be written to this TextWriter</param>
        public FileTraceListener(System.IO.TextWriter writer)
            : this(writer, string.Empty)
        {
        }

        /// <summary>Constructor defining filename only, in append mode</summary>
        /// <param name="fileName">File to open in write mode</param>
        public FileTraceListener(string fileName)
        {
            _Filename_in = fileName;
            _lastFilenameCheck = System.DateTime.MinValue;
        }

        /// <summary>Constructor defining filename and append mode</summary>
        /// <param name="fileName">File to open in write mode</param>
        /// <param name="append">True to append data, false to delete contents of file if exists</param>
        public FileTraceListener(string fileName, bool append)
        {
            _Filename_in = fileName;
            _append = append;
            _lastFilenameCheck = System.DateTime.MinValue;
        }

        public FileTraceListener(string fileName, bool append, int autoFlushSec)
        {
            _Filename_in = fileName;
            _append = append;
            _autoFlushIntervalSec = autoFlushSec;
            _lastFilenameCheck = System.DateTime.MinValue;
        }

        /// <summary>Rename trace log and appending mode</summary>
        /// <param name="fileName">File to open in write mode</param>
        /// <param name="append">True to append data, false to delete contents of file if exists</param>
        public void Rename(string fileName, bool append)
        {
            _Filename_in = fileName;
            _append = append;
            _lastFilenameCheck = System.DateTime.MinValue;
        }

        /// <summary>
        /// Expands the placeholders of the file name pattern
        /// </summary>
        /// <param name="tStamp">Time used for the placeholders</param>
        /// <param name="idx">Index of the trace file</param>
        /// <returns>Expanded file name</returns>
        protected string ExpandFileName(System.DateTime tStamp, int idx)
        {
            string s = _Filename_in;
            // The order matters: "#YMD" and "#YM" must be replaced before "#YY"/"#MM", and "#MMMM"
            // before "#MMM" and "#MM", or the longer tokens would be split up.
            s = s.Replace("#YMD", tStamp.ToString("yyyy-MM-dd"));
            s = s.Replace("#YM", tStamp.ToString("yyyy-MM"));
            s = s.Replace("#YYYY", tStamp.ToString("yyyy"));
            s = s.Replace("#yyyy", tStamp.ToString("yyyy"));
            s = s.Replace("#yy", tStamp.ToString("yy"));
            s = s.Replace("#YY", tStamp.ToString("yy"));
            s = s.Replace("#ddd", tStamp.ToString("ddd"));
            s = s.Replace("#DDD", tStamp.ToString("ddd"));
            s = s.Replace("#MMMM", tStamp.ToString("MMMM"));
            s = s.Replace("#MMM", tStamp.ToString("MMM"));
            // Lowercase "#mm" gives the month, not minutes; there is no minute placeholder.
            s = s.Replace("#mm", tStamp.ToString("MM"));
            s = s.Replace("#MM", tStamp.ToString("MM"));
            s = s.Replace("#dd", tStamp.ToString("dd"));
            s = s.Replace("#DD", tStamp.ToString("dd"));
            s = s.Replace("#HH", tStamp.ToString("HH"));
            // "#IDX" is replaced only when it is not the first character; otherwise the index goes
            // before ".log", for example trace.log with index 2 gives trace_2.log. Index 0 keeps
            // the plain name.
            if (s.IndexOf("#IDX") > 0)
            {
                s = s.Replace("#IDX", idx.ToString());
            }
            else if (s.IndexOf(cDotLog) > 0 && idx > 0)
            {
                s = s.Replace(cDotLog, "_" + idx.ToString() + cDotLog);
            }
            return s;
        }


        /// <summary>Constructor used for specifying the Stream object to write to</summary>
        /// <param name="stream">Data will be written to this Stream</param>
        /// <param name="name">Name of the TraceListener</param>
        public FileTraceListener(System.IO.Stream stream, string name)
            : base(name)
        {
            if (stream == null)
            {
                throw (new System.ArgumentNullException("stream"));
            }

            // Writers given to these constructors get no file name; EnsureWriter returns them as
            // long as the filename pattern expands to an empty name.
            this.writer = new System.IO.StreamWriter(stream);
        }

        /// <summary>Constructor used for specifying the TextWriter to write to</summary>
        /// <param name="writer">Data will be written to this TextWriter</param>
        /// <param name="name">Name of the TraceListener</param>
        public FileTraceListener(System.IO.TextWriter writer, string name)
            : base(name)
        {
            if (writer == null)
            {
                throw (new System.ArgumentNullException("writer"));
            }

            this.writer = writer;
        }

        /// <summary>Constructor defining filename and explicit name for the listener</summary>
        /// <param name="fileName">File to open in write mode</param>
        /// <param name="name">Name of the TraceListener</param>
        public FileTraceListener(string fileName, string name)
            : base(name)
        {
            _Filename_in = fileName;
        }

        /// <summary>Writes a string</summary>
        /// <param name="message"></param>
        public override void Write(string message)
        {
            if (this.EnsureWriter())
            {
                try
                {
                    // NeedIndent is set after each WriteLine, so the next write begins with the
                    // base class indentation.
                    if (NeedIndent) WriteIndent();
                    this.writer.Write(message);
                }
                catch (System.Exception)
                {
                    // Ignored
                }
                this.AutoFlush();
            }
        }

        /// <summary>Writes a string</summary>
        /// <param name="message"></param>
        public override void WriteLine(string message)
        {
            if (this.EnsureWriter())
            {
                try
                {
                    if (NeedIndent) WriteIndent();
                    this.writer.WriteLine(message);
                    NeedIndent = true;
                }
                catch (System.Exception)
                {
                    // Ignore
                }
                this.AutoFlush();
            }
        }

        protected void AutoFlush()
        {
            // The seconds are cut to an integer, so with the default 5 a flush happens only once
            // more than 5 full seconds have passed, i.e. after 6 s or more.
            if ((int)System.DateTime.Now.Subtract(_lastFlushDt).TotalSeconds > _autoFlushIntervalSec)
            {
                this.Flush();
            }
        }

        /// <summary>Closes the file</summary>
        public override void Close()
        {
            try
            {
                if (this.writer != null) this.writer.Close();
            }
            catch (System.Exception)
            {
            }
            // Cleared even when Close throws, so the next EnsureWriter opens the file again.
            this.writer = null;
        }

        /// <summary>Flushes data</summary>
        public override void Flush()
        {
            try
            {
                if (this.EnsureWriter())
                {
                    // The flush time is stored before flushing, so a failed flush still waits a
                    // full interval before the next try.
                    _lastFlushDt = System.DateTime.Now;
                    this.writer.Flush();
                }
            }
            catch (System.Exception)
            {
                // Ignored
            }
        }

        internal string GetFullFileName(System.DateTime tStamp, int idx)
        {
            string filename = System.IO.Directory.GetCurrentDirectory();
            if (_Filename_in.Length == 0) return _Filename_in;

            filename = System.IO.Path.Combine(filename, global::CommandLine.EnvironmentInfo.NormalizePath(this.ExpandFileName(tStamp, idx)));
            return filename;
        }

        internal bool EnsureWriter()
        {
            bool Success = true;
            System.DateTime now = System.DateTime.Now;

            System.DateTime utcnow = now.ToUniversalTime();
            // check defining parameters in filename once per hour
            bool sameHour = (utcnow.Hour == _lastFilenameCheck.Hour) &&
              (utcnow.Day == _lastFilenameCheck.Day) &&
              (utcnow.Month == _lastFilenameCheck.Month);

            if (!sameHour || utcnow.Subtract(_lastFilenameCheck).TotalHours > 1)
            {
                // The file name is expanded from UTC time, so the date and hour placeholders
                // follow UTC, not local time.
                _lastFilenameCheck = utcnow;
                string fileNameTraceFilled = this.GetFullFileName(utcnow, 0);

                // A new index-0 name means the date or hour in the pattern changed, so numbering
                // restarts at 0 for the new file set.
                if (fileNameTraceFilled != _zeroIndexFilename)
                {
                    _tracefileIndex = 0;
                    _zeroIndexFilename = fileNameTraceFilled;
                }
                string newFileName = this.GetFullFileName(utcnow, _tracefileIndex);
                // Existing files are skipped only before the first line is written; later hourly
                // checks keep the current index so a running session stays in one file.
                if (_lineCounter == 0)
                {
                    bool exist = false;
                    do
                    {
                        exist = System.IO.File.Exists(newFileName);

                        // The search stops at index 10; if files 0 to 10 all exist, index 10 is
                        // used and appended to or overwritten according to the append mode.
                        if (exist && _tracefileIndex < cMaxTraceIndex)
                        {
                            newFileName = this.GetFullFileName(utcnow, ++_tracefileIndex);
                        }
                    } while (exist && _tracefileIndex < cMaxTraceIndex);
                }

                // The old writer is closed only when the name really changes, for example from
                // trace_2024-01-01.log to trace_2024-01-02.log at the UTC date change.
                if (newFileName != _FileName)
                {
                    if (this.writer != null)
                    {
                        this.writer.Close();
                        this.writer = null;
                    }
                    _FileName = newFileName;
                }
            }

            // Counted on every call, including Flush, so the counter can become nonzero before any
            // line is written.
            _lineCounter++;

            if (this.writer != null) return Success;

            Success = false;

            // If FileName is null, then no need to create another writer
            if (_FileName == null) return Success;

            // Try twice to create the stream (if the second time fails then don't try anymore)
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    this.writer = new System.IO.StreamWriter(_FileName, _append);
                    Success = true;
                }
                catch (System.IO.IOException)
                {
                    // On IOException, for example a file locked by another process, the name is
                    // rebuilt once from the current index and a second open is tried.
                    _FileName = this.GetFullFileName(utcnow, _tracefileIndex);
                    continue;
                }
                catch (System.UnauthorizedAccessException)
                {
                }
                catch (System.Exception)
                {
                    // Ignored
                }
                break;
            }

            // Whatever happened, set the file name to null so that no more attempts are made (and any success will be forgotten)
            if (!Success) _FileName = null;
            return Success;
        }

    }
}

namespace Calendar {
    /// <summary>TraceListener for redirection of DIAG trace, creates console output</summary>
    public class ConsoleTraceListener : System.Diagnostics.TraceListener
    {
        public ConsoleTraceListener()
        {
        }

        /// <summary>Writes a string</summary>
        /// <param name="message"></param>
        public override void Write(string message) { System.Console.Write(message); }

        /// <summary>Writes a string</summary>
        /// <param name="message"></param>
        public override void WriteLine(string message)
        {
            System.Console.WriteLine(message);
        }

        public override void Close()
        {
        }

        /// <summary>Flushes data</summary>
        public override void Flush()
        {
        }

        protected override void WriteIndent()
        {
        }
    }

}

namespace Calendar {

    /// <summary>TraceListener for redirection of DIAG trace - MemoryBuffer</summary>
    public class MemoryTraceListener : System.Diagnostics.TraceListener
    {
        private System.Threading.Mutex _memTraceMutex;
        private System.Collections.Generic.List<string> _traceBufList;
        private int _traceBufLineCount = 1200;
        public MemoryTraceListener()
        {
            _memTraceMutex = new System.Threading.Mutex(false);
            _traceBufList = new System.Collections.Generic.List<string>();
        }


        public override void Write(string message) { this.AddLine(message); }

        public override void WriteLine(string message)
        {
            this.AddLine(message);
        }
        /// <summary>Clears the buffer</summary>
        public override void Close()
        {
            if (_traceBufList != null) _traceBufList.Clear();
        }
        /// <summary>Flushes data</summary>
        public override void Flush()
        {
        }
        protected override void WriteIndent()
        {
        }

        private void AddLine(string s)
        {
            // When the mutex is not obtained within 2 s, the line is dropped.
            if (_memTraceMutex.WaitOne(2000, false))
            {
                // The list holds at most 1201 lines: one old line is dropped only when the count
                // is already above 1200.
                if (_traceBufList.Count > _traceBufLineCount)
                {
                    _traceBufList.RemoveAt(0);
                }
                _traceBufList.Add(s);
                _memTraceMutex.ReleaseMutex();
            }
        }
        /// <summary>Returns the buffered lines</summary>
        public string GetBuffer(int timeoutMs)
        {
            string res = string.Empty;
            System.Text.StringBuilder b = new System.Text.StringBuilder(_traceBufLineCount * 140);
            // When the buffer is busy for more than 2 s, an empty string is returned; the
            // timeoutMs argument is not used.
            if (_memTraceMutex.WaitOne(2000, false))
            {
                foreach (string s in _traceBufList)
                {
                    b.Append(s);
                    b.Append("\r\n");
                }
                _memTraceMutex.ReleaseMutex();
            }
            res = b.ToString();
            b.Length = 0;
            // Capacity is reduced so the large builder, about 168000 characters, does not stay in
            // memory.
            b.Capacity = 1; 
            return res;
        }
    }
}

namespace Calendar {
    /// <summary>Adapter for the older trace interface</summary>
    public class TraceAdapter
    {
        public void Open(string fileName, bool append)
        {
            Log.SetupTraceFile(fileName, append);
        }

        public void Close()
        {
            Log.Close();	// close
        }
     public   TraceAdapter()
        {
        }
    }
}

namespace Calendar {
    /// <summary>
    /// Static trace engine. Lines are filtered by type, queued and written by a background thread to the registered listeners.
    /// </summary>
    public class Log
    {
          public delegate void MonitorCallback(System.String p0);
      public enum LogSymbol : int
      {
          Fatal = 0,
          Error = 1,
          Warn = 2,
          App = 3,
          Info = 4,
          Debug = 5,
          Msg = 6,
          Gen = 7,
          Bytes = 8,
      }
      public delegate System.Boolean TraceFilterCallback(ref System.String p0);

      /// <summary>
      /// Writes synchronously to the console instead of using the writer thread
      /// </summary>
      public static bool SynchConsoleMode = false;

      private static System.String _timestampFormat = "yyyy'-'MM'-'dd HH':'mm':'ss.fff ";
      private static System.String[] LogSymbols = new string[] { "F-ERROR ", "E-ERROR ", "W ", "A ", "I ", "D ", "M ", "_ ", "B " };

      private static Log.MonitorCallback _monitorCb = null;
      private static Log.TraceFilterCallback _traceFilterCb = null;

      /// <summary>
      /// Symbols are wrapped in commas; IndexOf matches by substring, so "E-ERROR " also finds its
      /// own text inside "F-ERROR ".
      /// </summary>
      private static System.String ImmediateFlushTypes = ",W ,E-ERROR ,F-ERROR ,";

      /// <summary>
      /// The marker is placed in the queue after a warning or error line; the writer thread treats
      /// it as a dump request and never prints it.
      /// </summary>
      public const System.String cFlushImmediately = "<:fsh:>";//better be long because it is not printed out

      /// <summary>
      /// For this time after start, any type other than Debug is written even when disabled in the
      /// filter.
      /// </summary>
      public const System.Int32 ciStartUpPeriodMs = 2500;//time which can override debug changes

      /// <summary>
      /// Sized 13 although only types 0 to 8 are used; indexes up to 12 pass the bounds checks.
      /// </summary>
      private static System.Boolean[] _typeEnabled = new bool[13];
      private static System.Int32[] _diagCounters = new int[13];
      private static System.Int32 _EnableCount = 0;// how many times per session has been enabled
      private static System.Int32 _lineCount = 0;// how many lines global 
      private static System.Int32 _lineCountAbsTimeStampPrinted = 0; // how many lines global are at the position to print stamp
      private static System.Boolean _enabled = false;// global switch 
      private static System.Boolean _deltaMs = false;
      private static System.Boolean _continous_flush = false;
      ///<summary>  QueuedTrace also implement flush for max 500ms latency </summary>
      public const System.Int32 _cNormalFlushRateMs = 500;
      private static System.DateTime _dtLastFlush = System.DateTime.MinValue;


      private static TraceAdapter _deprecatedAdapter = new TraceAdapter();

      private static System.DateTime _dtStart = System.DateTime.Now;
      private static System.Boolean _startup = true; // early outputs can override debug changes

      /// <summary>
      /// To switch off trace (later) back as previously set as on
      /// </summary>
      private static System.String _originalFilters = ""; // late set can define what to revert
      private static System.Boolean _originalFiltersSet = false;

        private static System.DateTime _dtLastWrite = System.DateTime.Now;

      private static System.Collections.Generic.List<System.Diagnostics.TraceListener> _listeners=null;
      private static System.Collections.Generic.List<System.String> _queue = new System.Collections.Generic.List<string>();
      private static System.Collections.Generic.List<System.String> _writequeue = new System.Collections.Generic.List<string>();
      private static System.Threading.Mutex _listenerListMutex = new System.Threading.Mutex();
      private static System.Threading.Mutex _queueMutex = new System.Threading.Mutex();
      /// <summary>
      /// continuous thread to write to file
      /// </summary>
      private static System.Threading.Thread _writerTh = null;
      private static System.Threading.AutoResetEvent _tracesToWrite = new System.Threading.AutoResetEvent(false);
      private static System.Text.StringBuilder _builder = new System.Text.StringBuilder(2048);

      private static System.Boolean _tlConsoleAdded = false;
      private static System.Boolean _tlMemBufferAdded = false;
        private static MemoryTraceListener _tlMb = null;
      private static System.String _traceFilter = "";// set with Enable(): symbol sequence = commands to the trace engine
      private static System.String _appName = "";
      private static System.Boolean _fileTraceEnabled = false;

        /// <summary>
        /// Returns the adapter for the older trace interface
        /// </summary>
        public static TraceAdapter Adapter
        {
            get { return _deprecatedAdapter; }
        }

        static Log()
        {
            _listeners = new System.Collections.Generic.List<System.Diagnostics.TraceListener>();
            _listeners.Add(new System.Diagnostics.DefaultTraceListener());
        }

        public static System.Boolean continous_flush
        {
            get { return _continous_flush; }
            set
            {
                _continous_flush = value;
            }
        }

        public static System.String appName
        {
            get { return _appName; }
            set { _appName = value; }
        }

        public static System.Boolean enabled
        {
            get { return _enabled; }
            set
            {
                // Disabling while enabled runs Close, which stops the writer thread and closes all
                // listeners.
                if (!value) { if (_enabled)  Close(); }
                else
                {
                    _EnableCount++;
                }
                _enabled = value;
            }
        }

        public static System.String traceFilter { get { return _traceFilter; } }
        public static void SetTypeEnabled(Log.LogSymbol type)
        {
            if ((System.Int32)type < _typeEnabled.Length)
            {
                _typeEnabled[(System.Int32)type] = true;
            }
        }
        public static void ResetCounters()
        {
            for (System.Int32 i = 0; i < _diagCounters.Length; i++)
            {
                _diagCounters[i] = 0;
            }
        }
        public static System.Int32 GetCount(Log.LogSymbol type)
        {
            // No bounds check here, unlike SetTypeEnabled; a value outside 0 to 12 throws.
            return _diagCounters[(System.Int32)type];
        }

        public static System.Boolean IsTypeEnabled(Log.LogSymbol type)
        {
            return (System.Int32)type < _typeEnabled.Length ? _typeEnabled[(System.Int32)type] : false;
        }

        public static void AddTraceListener(System.Diagnostics.TraceListener listener)
        {
            _listenerListMutex.WaitOne();
            _listeners.Add(listener);
            _listenerListMutex.ReleaseMutex();
        }
        // console listener
        public static void addConsoleTraceListener()
        {
            if (!_tlConsoleAdded)
            {
                _tlConsoleAdded = true;
                AddTraceListener(new ConsoleTraceListener());
            }
        }
        // in memory listener, enables MemoryBuffer getter
        public static void AddMemoryBufferListener()
        {
            if (!_tlMemBufferAdded)
            {
                _tlMemBufferAdded = true;
                _tlMb = new MemoryTraceListener();
                AddTraceListener(_tlMb);
            }
        }
        public static void SetupTraceFile(System.String FileName,
            System.Boolean AppendTraceIfExists)
        {
            // Only the first call adds a file listener; later calls, even with another name, are
            // ignored.
            if (!_fileTraceEnabled)
            {
                // The backing field is set directly, so EnableCount is not increased and nothing
                // is closed.
                _enabled = true;
                _fileTraceEnabled = true;
                AddTraceListener(new FileTraceListener(FileName, AppendTraceIfExists));

                System.String smod = "normal";
                if (Log.SynchConsoleMode) smod = " SYNC(!!)";
                Status(" - - - ");
                Status(" - - -  System START with a log file at local time " + System.DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss.fff") + "  Trace output: " + smod);
            }
        }
        public static System.String GetMemoryBuffer(System.Int32 timeoutMs)
        {
            if (_tlMemBufferAdded && _tlMb != null)
            {
                return _tlMb.GetBuffer(timeoutMs);
            }
            return string.Empty;
        }
        /// <summary>
        /// User can monitor the traces via this callback (delegate).
        /// </summary>
        /// <param name="monitorCB"></param>
        public static void SetTraceMonitoringCb(Log.MonitorCallback monitorCB)
        {
            _monitorCb = monitorCB;
        }
        public static void SetCb(System.String filter, Log.MonitorCallback monitorCB)
        {
            _monitorCb = monitorCB;
            Enable(filter);
        }

        public static void SetTraceFilterCb(Log.TraceFilterCallback filterCB)
        {
            _traceFilterCb = filterCB;
        }

        public static void EnableForApp(System.String filter, System.String appName)
        {
            _appName = appName;
            Enable(filter);
        }

        /// <summary>
        /// Sets the filter and the application name; uses the given trace file or, with 'O' in the filter, the default one.
        /// </summary>
        public static void SetTraceTarget(System.String filter, System.String appName, System.String TraceTargetFile)
        {
            System.Boolean traceFileSet = false;
            _appName = appName;
            // 'O' is taken out of the filter so EnableFilter does not create the default file in
            // overwrite mode; the default file is then opened in append mode below. EnableFilter
            // reads the letters in either case, so a lowercase 'o' counts too, but not inside the
            // "none" and "off" keywords.
            if (filter != "none" && filter != "off") filter = filter.Replace("o", "O");
            EnableFilter(false, filter.Replace("O", ""));
            if (System.String.IsNullOrEmpty(TraceTargetFile) == false)
            {
                SetupTraceFile(TraceTargetFile, true);
                traceFileSet = true;
            }

            if (filter.IndexOf('O') > -1 && !traceFileSet) SetupTraceFile("trace_#YYYY-#MM-#DD.log", true);          
        }

        public static void Enable(System.String filter)
        {
            EnableFilter(false, filter);
        }

        public static void EnableOnlyFromDebugger(System.String filter)
        {
            EnableFilter(true, filter);
        }



        public static void RevertEnabling()
        {
            if (_originalFiltersSet)
            {
                EnableFilter(false, _originalFilters);
            }
        }

        private static void EnableFilter(System.Boolean fromDbg, System.String filter)
        {

            if (!fromDbg)
            {
                // Only filters not coming from the debugger are saved, so RevertEnabling returns
                // to the last normal filter.
                _originalFilters = filter;
                _originalFiltersSet = true;
            }
            if (System.String.IsNullOrEmpty(filter))
            {
                enabled = false; // set global
                return;
            }
            if (filter == "null" || filter == "none" || filter == "false" || filter == "off")
            {
                enabled = false;
                return;
            }

            // Only a keyword at the start is expanded; "main" is checked case-sensitively, while
            // "messages" and "msgs" are checked lowercased, and "msgs" is not replaced at all.
            if (filter.IndexOf("main") == 0 || filter.ToLower().IndexOf("messages") == 0 || filter.ToLower().IndexOf("msgs") == 0)
            {
                filter = filter.Replace("messages", "CQMWEF");
                filter = filter.Replace("main", "CQMWEF");
            }
            if (filter.IndexOf("all") == 0 || filter.IndexOf("full") == 0)
            {
                filter = filter.Replace("all", "ABFEWIDMG").Replace("full", "ABFEWIDMG");
            }

            if (filter != null) _traceFilter = filter;
            _EnableCount++;

            // All types are cleared first, so each filter replaces the previous one rather than
            // adding to it.
            for (System.Int32 i = 0; i < _typeEnabled.Length; i++) _typeEnabled[i] = false;

            System.Boolean on = true;
            System.String filterUpper = filter.ToUpper();
            for (System.Int32 i = 0; i < filterUpper.Length; i++)
            {

                // Letters apply left to right: "-" turns off the type letters after it, until "+".
                // For example "ABF-D" enables A, B and F and leaves D off.
                switch (filterUpper[i])
                {
                    case 'B':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Bytes] = on;
                        break;
                    case 'F':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Fatal] = on;
                        break;//Fatal err
                    case 'E':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Error] = on;
                        break;//Error
                    case 'W':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Warn] = on;
                        break;
                    case 'A':
                        _typeEnabled[(System.Int32)Log.LogSymbol.App] = on;
                        break;
                    case 'I':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Info] = on;
                        break;
                    case 'D':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Debug] = on;
                        break;
                    case 'M':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Msg] = on;
                        break;
                    case 'G':
                        _typeEnabled[(System.Int32)Log.LogSymbol.Gen] = on;
                        break;
                    case 'C':
                        // C, O, L, S, Q, T and "!" are not affected by "-" and take effect
                        // whenever they appear.
                        addConsoleTraceListener();
                        break;
                    case 'O':
                        SetupTraceFile("trace_#YYYY-#MM-#DD.log", false);
                        break;
                    case 'L':
                        _timestampFormat = "yyyy-MM-dd HH':'mm':'ss.fff ";
                        break;
                    case 'S':
                        _timestampFormat = "yyyy-MM-dd HH':'mm':'ss.fff ";
                        break;
                    case 'Q':
                        // A null format makes DateTimeToTraceString print the time elapsed since
                        // start instead of a date.
                        _timestampFormat = null;
                        break;
                    case 'T':
                        _deltaMs = true;
                        break;
                    case '-':
                        on = false;
                        break;
                    case '+':
                        on = true;
                        break;
                    // Without "!", a filter sets the types but does not turn tracing on unless it
                    // was already enabled or a file is set up.
                    case '!':
                        enabled = true;
                        break;
                }
            }
        }
        // revert back filter char
        public static void SetTypeDisabled(Log.LogSymbol type)
        {
            if ((System.Int32)type < _typeEnabled.Length)
            {
                _typeEnabled[(System.Int32)type] = false;
            }
        }
        private static void WriteQueueTo(System.Diagnostics.TraceListener listener)
        {
            foreach (System.String s in _writequeue)
            {
                listener.WriteLine(s);
            }
            if (_continous_flush) listener.Flush();
        }
        private static void callMonitorCB()
        {
            foreach (System.String s in _writequeue)
            {
                _monitorCb(s);
            }
        }

        /// <summary>
        /// Holding the listener mutex keeps listeners from being added while writing; the write
        /// queue itself is used only by the writer thread here, without the queue mutex.
        /// </summary>
        private static void DumpWriteQueue()
        {
            _listenerListMutex.WaitOne();

            foreach (System.Diagnostics.TraceListener wlistener in _listeners)
            {
                WriteQueueTo(wlistener);
            }
            if (_monitorCb != null) callMonitorCB();
            _writequeue.Clear();

            _dtLastFlush = System.DateTime.Now;

            // With continuous flush each listener was already flushed in WriteQueueTo, so the
            // extra flush is skipped.
            if (!_continous_flush)
            {
                foreach (System.Diagnostics.TraceListener wlistener in _listeners)
                {
                    wlistener.Flush();
                }
            }
            _listenerListMutex.ReleaseMutex();
        }

        /// <summary>
        /// thread taking lines from queue and out to listeners. uses _queuemutex
        /// </summary>
        private static  void WriterThread()
        {
            System.Boolean doDump = false;
            System.Boolean doFlush = false;
            System.Boolean doSend = false;
            System.Boolean takeUp = false;
            System.Int32 queuedCount = 0;
            System.Int32 toWriteCount = 0;
            // The loop ends when enabled is false; the last dump below writes whatever is still
            // queued.
            while (enabled)
            {
                // The 100 ms wait also lets queued lines leave after the 500 ms flush interval
                // even without a new signal.
                takeUp = _tracesToWrite.WaitOne(100, false);

                _queueMutex.WaitOne();
                queuedCount = _queue.Count;
                toWriteCount = _writequeue.Count;
                _queueMutex.ReleaseMutex();

                doSend = false;
                if (queuedCount > 0 || toWriteCount > 0)
                {
                    takeUp = true;
                    // More than 255 waiting lines are written at once instead of waiting for the
                    // flush interval.
                    if (toWriteCount > 255)
                    { // writequeue can has something in case of sync mode. flush in this context
                        doSend = true;
                    }
                }
                if (takeUp) // no spinning only when something in queue
                {
                    doDump = false;
                    doFlush = false;
                    _queueMutex.WaitOne();
                    if (queuedCount > 0 || toWriteCount > 0)
                    {
                        // Normal lines are held until 500 ms have passed since the last dump;
                        // warnings and errors are sent at once through the marker.
                        if (System.DateTime.Now.Subtract(_dtLastFlush).TotalMilliseconds > _cNormalFlushRateMs)
                        {
                            doFlush = true;
                        }
                        foreach (System.String s in _queue)
                        {
                            if (s.IndexOf(cFlushImmediately) == 0)
                            {
                                doSend = true;
                            }
                            else
                            {
                                _writequeue.Add(s);
                            }
                        }
                        _queue.Clear();

                        if ((doFlush && _writequeue.Count > 0) || doSend)
                        {
                            doDump = true;
                        }
                    }
                    _queueMutex.ReleaseMutex();

                    if (doDump)
                    {
                        DumpWriteQueue();// take from writequeue, not locked
                    }

                    // A short pause stops the loop from spinning while lines are held for the
                    // flush interval.
                    System.Threading.Thread.Sleep(1);
                }
            }
            // Lines queued since the last pass are moved too, so none is lost at Close.
            _queueMutex.WaitOne();
            foreach (System.String s in _queue)
            {
                if (s.IndexOf(cFlushImmediately) != 0) _writequeue.Add(s);
            }
            _queue.Clear();
            _queueMutex.ReleaseMutex();
            DumpWriteQueue();// take from writequeue, not locked
        }

        private static void StartWriterThread()
        {
            if (_writerTh == null)
            {
                _writerTh = new System.Threading.Thread(WriterThread);
                _writerTh.IsBackground = true;
                _writerTh.Start();
            }
        }

        public static System.String DateTimeToTraceString(System.DateTime dt)
        {
            if (_timestampFormat != null) return dt.ToString(_timestampFormat);
            System.TimeSpan tsMs = dt.ToUniversalTime().Subtract(_dtStart.ToUniversalTime());
            // Elapsed-time format, for example 1 day 2 h 3 min 4.005 s gives "01 02:03:04.005".
            return System.String.Format("{0:D2} {1:D2}:{2:D2}:{3:D2}.{4:D3}",
                 tsMs.Days, tsMs.Hours, tsMs.Minutes, tsMs.Seconds, tsMs.Milliseconds);
        }
        private static System.Boolean WriteLn(System.DateTime dt, System.String symbol,
              System.String msg)
        {
            System.Boolean okay = true;

            if (_traceFilterCb != null)
            {
                // The filter callback may change the message through ref, or reject it with false
                // before it is counted or queued.
                okay = _traceFilterCb(ref msg);
                if (!okay) return false;
            }

            // In synchronous console mode no mutex is taken, so calls from several threads can
            // interleave in the shared builder.
            if (!SynchConsoleMode) _queueMutex.WaitOne();

            double durationMs = dt.Subtract(_dtLastWrite).TotalMilliseconds;
            // A gap of more than 1.1 s adds a marker line with the gap in ms; more than 5 s and 15
            // s add one or two ":::" lines above and below.
            if (durationMs > 1100)
            {
                if (durationMs > 5000)
                {
                    if (durationMs > 15000) _queue.Add("   :::  ");
                    _queue.Add("   :::  ");
                }
                _queue.Add("   -:-  " + durationMs.ToString("F0") + " ms");
                if (durationMs > 5000)
                {
                    _queue.Add("   :::  ");
                    if (durationMs > 15000) _queue.Add("   :::  ");
                }
            }

            _builder.Length = 0;
            if (!System.String.IsNullOrEmpty(_appName))
            {
                _builder.Append("[" + _appName + "]");
                _builder.Append(" ");
            }

            _builder.Append(DateTimeToTraceString(dt));
            if (_deltaMs)
            {
                // A delta of 9999.4 ms or more does not fit the four-digit field, so blanks are
                // written; for example 250.7 ms gives "-0250".
                if (durationMs > 9999.4)
                {
                    _builder.Append("     ");
                }
                else
                {
                    _builder.Append("-" + ((System.Int32)durationMs).ToString("0000"));
                }
            }

            _builder.Append(" ");
            _builder.Append(symbol);
            _builder.Append(msg);
            _lineCount++;

            if (!SynchConsoleMode)
            {
                _queue.Add(_builder.ToString());
                // Lines of the immediate-flush types are followed by the marker so the writer
                // thread dumps them without waiting.
                if (Log.ImmediateFlushTypes.IndexOf(symbol) >= 0) _queue.Add(Log.cFlushImmediately);
                // The writer thread starts on the first queued line; after Close it is started
                // again by the next line, but its loop then ends at once while tracing is off.
                StartWriterThread();
            }
            else
            {
                System.Console.WriteLine(_builder.ToString());
            }
            _builder.Length = 0;

            _dtLastWrite = dt;

            if (!SynchConsoleMode)
            {
                _queueMutex.ReleaseMutex();
                _tracesToWrite.Set();
            }
            return okay;
        }

        /// <summary>
        /// Generic/useful trace logging method, no symbols
        /// </summary>
        /// <param name="msg"></param>
        public static void Trace(System.String msg)
        {
            if (_enabled)
            {
                Write(Log.LogSymbol.Gen, msg);// LogSymbols[7]
            }
        }

        /// <summary>
        /// Generic/useful trace logging method, no symbols
        /// </summary>
        /// <param name="msg"></param>
        public static void Trace(System.Boolean forceToTrace, System.String msg)
        {
            if (forceToTrace) // ignore here global setting
            {
                Write(Log.LogSymbol.Gen, msg);// LogSymbols[7]
            }
        }

        /// <summary>
        /// Main interface to write trace to the defined TraceTarget
        /// </summary>
        public static void Write(Log.LogSymbol type, System.String msg)
        {
            if (_enabled)
            {
                // This local shadows the enabled property; it holds only the per-type flag.
                System.Boolean enabled = _typeEnabled[(System.Int32)type];
                // Counted even when the type is filtered out, so GetCount shows all calls while
                // tracing is on.
                System.Threading.Interlocked.Increment(ref _diagCounters[(System.Int32)type]);

                if (_startup && !enabled)
                {
                    System.DateTime dtn = System.DateTime.Now;
                    // The startup window ends only when a call with a disabled type comes after
                    // 2.5 s.
                    if (dtn.Subtract(_dtStart).TotalMilliseconds > ciStartUpPeriodMs)
                    {
                        _startup = false;
                    }
                    else if (type != Log.LogSymbol.Debug)
                    {
                        enabled = true;
                    }
                }

                if (enabled)
                {
                    System.DateTime dt = System.DateTime.Now;
                    // After more than about 199 lines, a line with UTC and local time is added so
                    // relative or UTC stamps can be matched to local time.
                    if (Log.WriteLn(dt.ToUniversalTime(), Log.LogSymbols[(System.Int32)type], msg) &&
                      _lineCount > _lineCountAbsTimeStampPrinted)
                    {
                        _lineCountAbsTimeStampPrinted += 199;
                        dt = System.DateTime.Now;
                        System.DateTime dtu = dt.ToUniversalTime();

                        Log.WriteLn(dtu, //UTC time
                          "D ",
                          ">>>>>>>>>>> Timeinfo   UTC " +
                              dtu.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                              "   LOCAL " +
                              dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + " >>>>>>>>>>>"
                          );
                    }
                }
            }

        }

        /// <summary>
        /// Writes with the given time instead of the current time (useful for trace with time when it happened)
        /// </summary>
        public static void Write(System.DateTime orginalTime, Log.LogSymbol type, System.String msg)
        {
            // This overload has no startup override and never adds the time-info line.
            if (_enabled && _typeEnabled[(System.Int32)type])
            {
                Log.WriteLn(orginalTime.ToUniversalTime(), Log.LogSymbols[(System.Int32)type], msg);
            }
        }

        /// <summary>
        /// Writes a status line
        /// </summary>
        public static void Status(System.String msg)
        {
            if (_enabled)
            {
                // Status lines are not filtered by type and cannot be turned off by a letter.
                Log.WriteLn(System.DateTime.Now.ToUniversalTime(), "S ", msg);
            }
        }

        public static void Bytes(System.String msg)
        {
            Log.Write(Log.LogSymbol.Bytes, msg);
        }

        /// <summary>
        /// Writes Fatal error-type message to the trace
        /// </summary>
        public static void Fatal(System.String msg)
        {
            Log.Write(Log.LogSymbol.Fatal, msg);
        }

        /// <summary>
        /// Writes Error-type message to the trace
        /// </summary>
        public static void Error(System.String msg)
        {
            Log.Write(Log.LogSymbol.Error, msg);
        }

        /// <summary>
        /// Writes Error-type message to the trace
        /// </summary>
        public static void Err(System.String errMsg)
        {
            Log.Write(Log.LogSymbol.Error, errMsg);
        }
        /// <summary>
        /// Writes Warn-type message to the trace
        /// </summary>
        public static void Warn(System.String msg)
        {
            Log.Write(Log.LogSymbol.Warn, msg);
        }
        /// <summary>
        /// Writes Warn-type message to the trace
        /// </summary>
        public static void Warning(System.String warnMsg)
        {
            Log.Write(Log.LogSymbol.Warn, warnMsg);
        }
        /// <summary>
        /// Write log
        /// </summary>
        public static void WriteLog(System.String logMsg)
        {
            Log.Write(Log.LogSymbol.Warn, logMsg);
        }
        /// <summary>
        /// Writes Info-type message to the trace
        /// </summary>
        public static void Info(System.String infoMsg)
        {
            Log.Write(Log.LogSymbol.Info, infoMsg);
        }
        public static void Information(System.String infoMsg)
        {
            Log.Write(Log.LogSymbol.Info, infoMsg);
        }

        /// <summary>
        /// Writes Debug-type message to the trace
        /// Usually fine grain activity or info to developers which is often
        /// and still need to be filtered out
        /// </summary>
        public static void Debug(System.String msg)
        {
            Log.Write(Log.LogSymbol.Debug, msg);
        }
        /// <summary>
        /// Writes Msg-type message to the trace
        /// </summary>
        public static void Msg(System.String msg)
        {
            Log.Write(Log.LogSymbol.Msg, msg);
        }

        /// <summary>
        /// Writes Gen-type message to the trace
        /// </summary>
        public static void Gen(System.String msg)
        {
            Log.Write(Log.LogSymbol.Gen, msg);
        }
        /// <summary>
        /// Writes App-type message to the trace
        /// </summary>
        public static void App(System.String msg)
        {
            Log.Write(Log.LogSymbol.App, msg);
        }
        /// <summary>
        /// Writes Gen-type message to the trace and to the console
        /// </summary>
        public static void Summary(System.String summaryMsg)
        {
            Log.Write(Log.LogSymbol.Gen, summaryMsg);
            System.Console.WriteLine(summaryMsg);
        }
        /// <summary>
        /// Stops the writer thread, flushes and closes the listeners
        /// </summary>
        public static void Close()
        {
            // The field is set before waking the thread, so the loop ends and the last dump runs
            // before Join returns.
            _enabled = false;
            if (_writerTh != null)
            {
                _tracesToWrite.Set();
                _writerTh.Join();
                _writerTh = null;
            }
            // Listeners stay in the list after closing; a file listener opens its file again on
            // the next write.
            foreach (System.Diagnostics.TraceListener listener in _listeners)
            {
                listener.Flush();
                listener.Close();
            }
        }
    }
}

namespace Calendar {
    /// <summary>TraceListener for redirection of DIAG trace, to UDP server</summary>
    public class UdpTraceListener : System.Diagnostics.TraceListener
    {
        /// <summary>
        /// basic status to see if trace send is possible
        /// </summary>
        private bool _upAndRunning = false;
        private string _UDPTraceServers = "";
        private int _UDPServerPort = 20000;
        private System.Collections.Generic.Dictionary<string, System.Net.Sockets.UdpClient> _UDPServerClients;
        protected void Init()
        {
            _upAndRunning = false;
            _UDPServerClients = new System.Collections.Generic.Dictionary<string, System.Net.Sockets.UdpClient>();
        }

        public UdpTraceListener()
        {
            // The "once per hour" check compares fields of the UTC time with the last check;
            // MinValue (set by the constructors and Rename) never matches, so the first write
            // always builds the file name.
            Init();
        }

        public UdpTraceListener(string servers, int port)
        {
            Init();
            SetServers(servers, port);
        }

        public override void Write(string message)
        {
            if (IsReady())
            {
                if (NeedIndent) WriteIndent();
                Send(message);
            }
        }

        public override void WriteLine(string message)
        {
            if (IsReady())
            {
                if (NeedIndent) WriteIndent();
                Send(message);
            }
        }

        public override void Close()
        {
            foreach (System.Collections.Generic.KeyValuePair<string, System.Net.Sockets.UdpClient> kp in _UDPServerClients)
            {
                kp.Value.Close();
            }
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Writes the indentation
        /// </summary>
        protected override void WriteIndent()
        {

        }

        private bool IsReady()
        {
            return true;
        }
        /// <summary>Sets the comma separated servers and the port and connects</summary>
        public void SetServers(string servers, int port)
        {
            _UDPTraceServers = servers;
            _UDPServerPort = port;
            Connect();
        }

        /// <summary>Closes the clients and connects to each server, each with name code from 0</summary>
        public void Connect()
        {
            if (this._UDPServerClients.Count > 0)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, System.Net.Sockets.UdpClient> kp in _UDPServerClients)
                {
                    kp.Value.Close();
                }
            }
            _UDPServerClients.Clear();

            // With no servers or port 0, nothing is connected, but the ready flag keeps its
            // earlier value.
            if (_UDPTraceServers.Length == 0 || _UDPServerPort == 0)
            {
                return;
            }
            string[] clients = _UDPTraceServers.Split(',');

            int index = 0;
            // Set before connecting; a failure on one server leaves the earlier servers connected
            // but marks the listener not running, so each Send tries to connect all again.
            _upAndRunning = true;
            try
            {
                foreach (string srv in clients)
                {
                    System.Net.Sockets.UdpClient newuc = new System.Net.Sockets.UdpClient();
                    string nm = index.ToString();
                    index++;
                    // UDP Connect only sets the default target; name resolution can throw here,
                    // which stops the loop.
                    newuc.Connect(srv, _UDPServerPort);
                    this.SetClient(nm, newuc);
                }
            }
            catch (System.Exception) // if no network/TCP stack or physical NIC exists - connect fails
            {
                _upAndRunning = false;
            }
        }

        protected void SetClient(string name, System.Net.Sockets.UdpClient client)
        {
            if (_UDPServerClients.ContainsKey(name))
            {
                _UDPServerClients[name] = client;
            }
            else
            {
                _UDPServerClients.Add(name, client);
            }
        }

        /// <summary>
        /// Internally directs text to the UDPClient with multiple destinations.
        /// </summary>
        protected void Send(string s)
        {
            if (!_upAndRunning)
            {
                Connect();
                if (!_upAndRunning) return;
            }

            if (_UDPServerPort == 0) return;
            if (_UDPServerClients.Count == 0) return;

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
            foreach (System.Collections.Generic.KeyValuePair<string, System.Net.Sockets.UdpClient> kp in _UDPServerClients)
            {
                try
                {
                    // Send errors for one target are ignored so the others still get the line.
                    kp.Value.Send(bytes, bytes.Length);
                }
                catch (System.Exception)
                {
                }
            }
        }

    }
}

namespace Calendar {
    public static class DateTimeParser
    {
        public static bool TryParse(bool utcMode, System.DateTime defGmtDt, string input, out System.DateTime gmt)
        {
            bool bret = true;
            string Format = "yyyy-MM-dd";

            System.String inS = input;
            // Only one pass is made, so three or more spaces in a row leave a double space.
            inS = inS.Replace("  ", " ");
            inS = inS.Trim();
            // Inputs of 12 or more characters have the character after the date changed to "T", so
            // "2024-01-02 10:20" and "2024-01-02T10:20" both match.
            if (inS.Length >= 12)
            {
                inS = inS.Substring(0, 10) + "T" + inS.Substring(11);
                Format += "THH:mm";
                // The length of the input decides the format: 16 characters give minutes, 19
                // seconds, and 23 or more milliseconds with "Z".
                if (inS.Length > Format.Length)
                {
                    Format += ":ss";
                    if (inS.Length - Format.Length > 2)
                    {
                        Format += ".fffZ";
                        // For 23 characters, milliseconds without the zone letter, "Z" is added to
                        // match the ".fffZ" format.
                        if (inS.Length == Format.Length - 1)
                        {
                            inS += "Z";
                        }
                    }
                    else if (inS.Length - Format.Length == 1)
                        Format += "Z";
                }
            }

            System.IFormatProvider provider = System.Globalization.CultureInfo.InvariantCulture;
            System.DateTime d = defGmtDt;
            try
            {
                // With these formats "Z" is a literal letter, so the result has Kind Unspecified
                // and no time zone conversion is done; utcMode is not used.
                d = System.DateTime.ParseExact(inS, Format, provider);
            }
            catch (System.Exception) { bret = false; }

            gmt = d;
            return bret;
        }
    }
}
