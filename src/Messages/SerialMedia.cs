/*
 * Drives a System.IO.Ports.SerialPort as a MediaConnection. ApplyMediaImpl maps a name/value
 * dictionary onto the port, accepting several spellings for most keys, and ApplyMediaSettings
 * reapplies it later, closing and reopening the port when its name changes. OpenInternal opens the
 * port and starts ThreadLoop, which polls BytesToRead and raises RX_BYTES so an event handler can
 * call ReadInternal. CloseInternal stops that loop through _threadRunning and waits on
 * _connThreadDead, because the loop thread closes the port itself before signalling. Write and
 * polling errors are reported through the base class events instead of being thrown.
 */
using Core;
using Calendar;
using CommandLine;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Messages
{
    public class SerialMedia : MediaConnection
    {
        public const string mediaName = "serial";
        /// <summary>
        /// Loop flag for ThreadLoop: set before the thread starts and cleared by CloseInternal;
        /// volatile so the loop sees the change.
        /// </summary>
        private volatile bool _threadRunning;
        protected Thread _readThread;
        private SerialPort _serialPort = new SerialPort();
        /// <summary>
        /// Signalled by ThreadLoop after it has closed the port; CloseInternal waits up to 1 s for
        /// it.
        /// </summary>
        protected AutoResetEvent _connThreadDead = new AutoResetEvent(false);
        /// <summary>
        /// Set while CloseInternal runs, so a close call made during another close skips the
        /// shutdown.
        /// </summary>
        private volatile bool _closing;

        /// <summary>
        /// Parameter keys: pairs such as databits/data or handshake/hs are long and short spellings
        /// of one setting, and baud, speed, bitrate, rate and bps are all read as the baud rate.
        /// </summary>
        private const string SPort = "port";
        private const string SBaud = "baud";
        private const string SSpeed = "speed";
        private const string SBitrate = "bitrate";
        private const string SRate = "rate";
        private const string SBps = "bps";
        private const string SParity = "parity";
        private const string SData = "databits";
        private const string shortSData = "data";
        private const string SStop = "stopbits";
        private const string shortSStop = "stop";
        private const string SHand = "handshake";
        private const string shortSHand = "hs";
        private const string SRdTmo = "readtimeout";
        private const string shortSRdTmo = "rdtmo";
        private const string SWrTmo = "writetimeout";
        private const string shortSWrTmo = "wrtmo";
        private const string SDtrEnable = "dtr";
        private const string SCtsEnable = "cts";

        private SerialMedia()
        {
        }

        public SerialMedia(Dictionary<string, string> mediaparams) : this()
        {
            this.ApplyMediaImpl(mediaparams);
        }

        /// <summary>
        /// Closes the port if it is still open when the object is finalized.
        /// </summary>
        ~SerialMedia()
        {
            if (_serialPort.IsOpen)
                _serialPort.Close();
        }

        public override string GetMediaType()
        {
            return SerialMedia.mediaName;
        }

        public SerialPort GetSerialPort()
        {
            return _serialPort;
        }

        /// <summary>
        /// True only for the XOnXOff and RequestToSendXOnXOff handshakes; None and RequestToSend
        /// give false.
        /// </summary>
        public override bool CanRead()
        {
            if (_serialPort.Handshake != Handshake.RequestToSendXOnXOff)
                return _serialPort.Handshake == Handshake.XOnXOff;
            return true;
        }

        /// <summary>
        /// Sets every option on each call, so a key left out falls back to its default rather than
        /// keeping an earlier value.
        /// </summary>
        private void ApplyMediaImpl(Dictionary<string, string> mediaparams)
        {
            string baud = "";
            // The port key is required; PortName is assigned only when it differs, so re-applying
            // settings with the same name leaves it alone.
            if (_serialPort.PortName != SettingsLoader.GetRequired(mediaparams, SerialMedia.SPort))
                _serialPort.PortName = SettingsLoader.GetRequired(mediaparams, SerialMedia.SPort);

            // Baud keys are tried in the order baud, speed, bitrate, rate, bps, and the first one
            // not "0" wins; if none is set, or the value is "0" or empty, 9600 is used.
            if ((baud = SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SBaud, "0")) == "0")
                baud = SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SSpeed, "0");
            if (baud == "0")
                baud = SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SBitrate, "0");
            if (baud == "0")
                baud = SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SRate, "0");
            if (baud == "0")
                baud = SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SBps, "0");
            if (baud == "0" || baud.Length == 0)
                baud = "9600";
            // Shorthand spellings map to standard rates, e.g. "115k2", "115.2k" and "115k" all
            // give 115200, "1M" gives 921600, and "0.2M" and "0.5M" give 460800.
            switch (baud)
            {
                case "0.3k":
                case "0k3":
                case "300":
                    _serialPort.BaudRate = 300;
                    break;
                case "1.2k":
                case "1200":
                case "1k":
                case "1k2":
                    _serialPort.BaudRate = 1200;
                    break;
                case "2.4k":
                case "2400":
                case "2k":
                case "2k4":
                    _serialPort.BaudRate = 2400;
                    break;
                case "4.8k":
                case "4800":
                case "4k":
                case "4k8":
                    _serialPort.BaudRate = 4800;
                    break;
                case "9.6k":
                case "9600":
                case "9k":
                case "9k6":
                    _serialPort.BaudRate = 9600;
                    break;
                case "19.2k":
                case "19200":
                case "19k":
                case "19k2":
                    _serialPort.BaudRate = 19200;
                    break;
                case "38.4k":
                case "38400":
                case "38k":
                case "38k4":
                    _serialPort.BaudRate = 38400;
                    break;
                case "57.6k":
                case "57600":
                case "57k":
                case "57k6":
                case "58k":
                    _serialPort.BaudRate = 57600;
                    break;
                case "115.2k":
                case "115200":
                case "115k":
                case "115k2":
                    _serialPort.BaudRate = 115200;
                    break;
                case "230.4k":
                case "230400":
                case "230k":
                case "230k4":
                    _serialPort.BaudRate = 230400;
                    break;
                case "0.2M":
                case "0M2":
                case "460.8k":
                case "460800":
                case "460k":
                case "460k8":
                case "461k":
                    _serialPort.BaudRate = 460800;
                    break;
                case "0.5M":
                case "0M5":
                    _serialPort.BaudRate = 460800;
                    break;
                case "1M":
                case "0.9M":
                case "0M9":
                case "921.6k":
                case "921600":
                case "921k":
                case "921k6":
                case "922k":
                case "920k":
                    _serialPort.BaudRate = 921600;
                    break;
                default:
                    // Any other value re-reads the baud key as an integer, e.g. baud=250000 sets
                    // 250000; 9600 is used when that key is missing.
                    _serialPort.BaudRate = SettingsLoader.GetIntOrDefault(mediaparams, SerialMedia.SBaud, 9600);
                    break;
            }
            string key = "";
            string text = "";
            bool matched = false;
            // A parity value starting with n, e or o in any case selects None, Even or Odd, so
            // "even" and "E" both work. Other values, or no parity key, go to Enum.Parse below,
            // which ignores case: "mark" gives Parity.Mark and a missing key gives None.
            if (SettingsLoader.ContainsKey(mediaparams, SerialMedia.SParity))
            {
                text = SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SParity, "n").ToLower();
                if (text.IndexOf("n") == 0)
                {
                    _serialPort.Parity = Parity.None;
                    matched = true;
                }
                else if (text.IndexOf("e") == 0)
                {
                    _serialPort.Parity = Parity.Even;
                    matched = true;
                }
                else if (text.IndexOf("o") == 0)
                {
                    _serialPort.Parity = Parity.Odd;
                    matched = true;
                }
            }
            if (!matched)
                _serialPort.Parity = (Parity)Enum.Parse(typeof(Parity), SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SParity, "None"), true);


            // databits wins over data when both are present; the value must parse as an integer,
            // with 8 as the default.
            key = SerialMedia.SData;
            if (!SettingsLoader.ContainsKey(mediaparams, key))
                key = SerialMedia.shortSData;
            _serialPort.DataBits = int.Parse(SettingsLoader.GetOrDefault(mediaparams, key, "8"));

            // stopbits wins over stop. The listed words and numbers, e.g. "1.5" or "onepointfive",
            // are matched first, and anything else is parsed as an enum name, defaulting to One.
            key = SerialMedia.SStop;
            text = "";
            matched = false;
            if (!SettingsLoader.ContainsKey(mediaparams, key))
                key = SerialMedia.shortSStop;
            if (SettingsLoader.ContainsKey(mediaparams, key))
            {
                text = SettingsLoader.GetOrDefault(mediaparams, key, "1").ToLower();
                if (text == "0" || text == "none")
                {
                    _serialPort.StopBits = StopBits.None;
                    matched = true;
                }
                else if (text == "1" || text == "one")
                {
                    _serialPort.StopBits = StopBits.One;
                    matched = true;
                }
                else if (text == "1.5" || text == "onepointfive")
                {
                    _serialPort.StopBits = StopBits.OnePointFive;
                    matched = true;
                }
                else if (text == "2" || text == "two")
                {
                    _serialPort.StopBits = StopBits.Two;
                    matched = true;
                }
            }
            if (!matched)
                _serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), SettingsLoader.GetOrDefault(mediaparams, key, "One"), true);

            key = SerialMedia.SHand;
            if (!SettingsLoader.ContainsKey(mediaparams, key))
                key = SerialMedia.shortSHand;
            // The value must be a Handshake enum name in any case, e.g. "xonxoff" or
            // "RequestToSend"; the default is None.
            _serialPort.Handshake = (Handshake)Enum.Parse(typeof(Handshake), SettingsLoader.GetOrDefault(mediaparams, key, "None"), true);

            key = SerialMedia.SRdTmo;
            if (!SettingsLoader.ContainsKey(mediaparams, SerialMedia.SRdTmo))
                key = SerialMedia.shortSRdTmo;
            // Timeouts default to -1, the SerialPort value for no timeout.
            _serialPort.ReadTimeout = SettingsLoader.GetIntOrDefault(mediaparams, key, -1);

            key = SerialMedia.SWrTmo;
            if (!SettingsLoader.ContainsKey(mediaparams, SerialMedia.SWrTmo))
                key = SerialMedia.shortSWrTmo;
            _serialPort.WriteTimeout = SettingsLoader.GetIntOrDefault(mediaparams, key, -1);


            // RtsEnable is taken from the cts key and DtrEnable from dtr; both stay on unless set
            // false.
            _serialPort.RtsEnable = SettingsLoader.GetBoolOrDefault(mediaparams, SerialMedia.SCtsEnable, true);
            _serialPort.DtrEnable = SettingsLoader.GetBoolOrDefault(mediaparams, SerialMedia.SDtrEnable, true);
        }

        /// <summary>
        /// Accepts only the serial media name, compared ignoring case. A different port key closes
        /// the connection first, then all settings are applied, and the port is reopened only if it
        /// was open before; with an unchanged port the settings go to the port as it is.
        /// </summary>
        protected override void ApplyMediaSettings(string mediaName, Dictionary<string, string> mediaparams)
        {
            bool portChanged = false;
            bool isOpen = _serialPort.IsOpen;
            if (String.Compare(mediaName, SerialMedia.mediaName, true) != 0)
                throw new Exception("MediaSerial.ApplyMediaImpl: not supported media parameters!");
            if (SettingsLoader.GetOrDefault(mediaparams, SerialMedia.SPort, _serialPort.PortName) != _serialPort.PortName)
            {
                portChanged = true;
                CloseInternal();
            }
            this.ApplyMediaImpl(mediaparams);
            if (portChanged && isOpen)
                this.OpenInternal();
        }

        public override string GetMediaAddress()
        {
            return _serialPort.PortName;
        }

        protected override void OpenInternal()
        {
            if (!_serialPort.IsOpen)
            {
                // _exceptionCount is reset to 0 on each open attempt.
                _exceptionCount = 0;

                try
                {
                    this._serialPort.Open();
                }
                catch (Exception ex)
                {
                    this._readThread = null;
                    Log.Error("MediaSerial.OpenImpl:  Failed to open " + _serialPort.PortName + " Msg: " + ex.Message);
                    // Open failures are logged and rethrown to the caller.
                    throw ex;
                }
                if (this._serialPort.IsOpen)
                {
                    Log.Debug("MediaSerial.OpenImpl: Success opening " + _serialPort.PortName);
                    _connThreadDead.Reset();
                    this._readThread = new Thread(new ThreadStart(this.ThreadLoop));
                    // The flag is set before Start so the loop's first check sees it true;
                    // CONNECTED is raised only after Start has been called.
                    _threadRunning = true;
                    _readThread.Start();
                    RaiseEvent(MediaEvent.CONNECTED);
                }
            }
        }

        public override bool IsOpen()
        {
            // If reading IsOpen throws, the exception is reported through RaiseGenericException
            // and true is returned.
            bool isOpen = true;
            try
            {
                isOpen = _serialPort.IsOpen;
            }
            catch (Exception ex)
            {
                RaiseGenericException();
            }
            return isOpen;
        }

        private void ThreadLoop()
        {
            _connThreadDead.Reset();
            Log.Info("MediaSerial.RdThrd: " + GetUniqueId() + " Thread start");

            bool bytesPending = false;
            bool valid_port = true;
            do
            {
                bytesPending = false;
                // Polls BytesToRead about every millisecond while a handler is attached; while
                // bytes are pending, RX_BYTES is raised again on the next pass with no sleep,
                // until a handler reads them.
                if (this.HasEventHandler)
                {
                    if (valid_port == true)
                    {
                        try
                        {
                            if (this._serialPort.BytesToRead > 0)
                                bytesPending = true;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("MediaSerial.RdThrd: " + GetUniqueId() + " Exception. Stopped, waiting to be Closed");
                            RaiseEvent(MediaEvent.EXCEPTION);
                            RaiseGenericException();
                            // After a polling exception the port is marked invalid and no longer
                            // polled, but the loop keeps running until CloseInternal clears
                            // _threadRunning.
                            valid_port = false;
                            bytesPending = false;
                        }
                        if (bytesPending)
                        {
                            RaiseEvent(MediaEvent.RX_BYTES);
                        }
                    }
                }
                if (!bytesPending)
                    Thread.Sleep(1);
            }
            while (_threadRunning);

            // Once the loop ends, the thread waits 5 ms and then closes the port itself; a close
            // failure is reported rather than thrown, so the signal below is still set.
            Thread.Sleep(5);
            Log.Info("MediaSerial.RdThrd:    " + GetUniqueId() + " Thread terminating");

            try
            {
                this._serialPort.Close();
            }
            catch (Exception ex)
            {
                Log.Error("MediaSerial.RdThrd:    " + GetUniqueId() + " Exception while closing (removed USB serial port etc?) ");
                RaiseGenericException();
            }
            Log.Info("MediaSerial.RdThrd:    " + GetUniqueId() + " Port is closed");
            _connThreadDead.Set();
            // Clears _readThread only if it still refers to this thread, so a thread from a later
            // open is kept.
            Interlocked.CompareExchange(ref _readThread, null, Thread.CurrentThread);
            Log.Info("MediaSerial.RdThrd EXIT" + GetUniqueId());
        }

        protected override void WriteInternal(byte[] buffer, int offset, int count)
        {
            // Writes only when open; a write failure is reported as TX_EXCEPTION instead of
            // reaching the caller.
            if (IsOpen())
            {
                try
                {
                    _serialPort.Write(buffer, offset, count);
                }
                catch (Exception ex)
                {
                    Log.Error("MediaSerial.WriteImpl: Exception " + GetUniqueId());
                    ReportException(MediaEvent.TX_EXCEPTION, "MediaSerial.WriteImpl: Exception " + ex.Message);
                }
            }
        }

        protected override int ReadInternal(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;
            // Reads are skipped, returning 0, while the base class reports a non-zero exception
            // count; a read timeout is logged and also returns 0, and other read exceptions
            // propagate.
            if (GetExceptionCount() == 0)
            {
                try
                {
                    bytesRead = _serialPort.Read(buffer, offset, count);
                }
                catch (TimeoutException ex)
                {
                    Log.Warning("MediaSerial.ReadImpl: timeout " + GetUniqueId());
                }
            }
            return bytesRead;
        }

        protected override void CloseInternal()
        {
            bool closeOk = true;

            Log.Info("MediaSerial.CloseImpl: " + GetUniqueId() + " Enter");

            // _closing is checked together with IsOpen, so a close during another close does
            // nothing.
            if (IsOpen() && !_closing)
            {
                _closing = true;
                if (this._readThread != null)
                {
                    Log.Info("MediaSerial.CloseImpl: " + GetUniqueId() + " Kill the conn thread ");

                    // Clearing the flag ends ThreadLoop, which then closes the port. The wait of
                    // up to 1 s covers that close; on timeout a warning is logged and shutdown
                    // continues.
                    _threadRunning = false;

                    closeOk = _connThreadDead.WaitOne(1000, false);
                    if (!closeOk)
                        Log.Warning("MediaSerial.CloseImpl: WARNING !!!!! No sig rcvd " + GetUniqueId());
                }

                Log.Info("MediaSerial.CloseImpl: " + GetUniqueId() + " Close serial port. CloseOk=" + closeOk);

                _closing = false;

                // DISCONNECTED is raised even when the thread did not signal within the wait.
                RaiseEvent(MediaEvent.DISCONNECTED);
            }
        }

        protected override void ApplyConnectionTimeoutInternal(int iReadTOms)
        {
            // The connection timeout is applied as the port's read timeout.
            _serialPort.ReadTimeout = iReadTOms;
        }

        protected override void ApplyWriteTimeoutInternal(int iWriteTOms)
        {
            _serialPort.WriteTimeout = iWriteTOms;
        }

        public override bool HasPendingInput()
        {
            // True only while unread input is pending; false on a closed port.
            return _serialPort.IsOpen && _serialPort.BytesToRead > 0;
        }

        /// <summary>
        /// Appends the system's port names to list without clearing it or removing duplicates; if
        /// enumeration throws, the list keeps whatever was already added and no error surfaces.
        /// </summary>
        public static void GetAvailablePorts(ref List<string> list)
        {
            try
            {
                foreach (string portName in SerialPort.GetPortNames())
                    list.Add(portName);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds the "serial:port=&lt;name&gt;" form and drops all other settings, e.g. port=COM3
        /// with baud=9600 gives "serial:port=COM3".
        /// </summary>
        public static string BuildConnectionString(Dictionary<string, string> mediaparams)
        {
            return "serial:" + SPort + "=" + SettingsLoader.GetRequired(mediaparams, SPort);
        }
    }
}
