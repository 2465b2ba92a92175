/*
 * Provides an in-memory MediaConnection with two byte queues, each guarded by its own Mutex. Bytes
 * given to WriteInternal collect in outgoingData until PollReceivedData drains them. Bytes pushed
 * in through ReadAvailable collect in incomingData and are consumed one at a time by ReadInternal.
 * Opening sets bMediaOpen and starts connThrd, which raises CONNECTED and keeps raising RX_BYTES
 * while incoming bytes wait and a handler exists. On close the thread raises DISCONNECTED and
 * signals isConnThreadDead so CloseInternal can return. When a readinfile parameter is set, every
 * write also loads that file as hex text and queues the decoded bytes as incoming data.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Net.Sockets;
using Calendar;
using CommandLine;
using Core;

namespace Messages
{
    /*
     * Transmits whatever received.
     */
    public class LoopbackMedia : MediaConnection
    {
        public const string CfgIdKey = "id";
        public const string CfgUniqOptsKey = "uniqopts";
        public const string CfgOptsKey = "opts";

        /// <summary>
        /// Defaults stand when the parameters omit id, uniqopts or opts; id and uniqopts form the
        /// address, and opts is only stored.
        /// </summary>
        private string id = "notset";
        private string uniqopts = "";
        private string opts = "";
        protected bool bMediaOpen = false;
        protected Thread thConnThread = null;
        protected int iPollTimeOutMs = 3000;
        /// <summary>
        /// Signalled by connThrd as its last step; CloseInternal waits on it with no timeout.
        /// </summary>
        protected AutoResetEvent isConnThreadDead = new AutoResetEvent(false);
        protected object lockObject = new object();
        protected bool bDataAvailable = false;
        /// <summary>
        /// Guards incomingData; each method that waits on it gives up after a few seconds at most
        /// and returns 0 or -1 instead of blocking.
        /// </summary>
        protected Mutex incomingDataMutex = new Mutex(false);
        protected List<byte> incomingData = new List<byte>();
        /// <summary>
        /// Guards outgoingData, which WriteInternal fills and PollReceivedData empties.
        /// </summary>
        protected Mutex outgoingDataMutex = new Mutex(false);
        protected List<byte> outgoingData = new List<byte>();
        /// <summary>
        /// Counts the bytes of every write made while open, including a write later dropped because
        /// the mutex wait timed out.
        /// </summary>
        protected int diagBytesWritten = 0;
        public const string mediaName = "loopback";

        /// <summary>
        /// Path taken from the readinfile parameter; when empty, WriteInternal reads no file.
        /// </summary>
        protected string readInFile = "";

        public LoopbackMedia(Dictionary<string, string> mediaparams)
        {
            this.id = SettingsLoader.GetOrDefault(mediaparams, CfgIdKey, "notset");
            this.uniqopts = SettingsLoader.GetOrDefault(mediaparams, CfgUniqOptsKey, "");
            this.opts = SettingsLoader.GetOrDefault(mediaparams, CfgOptsKey, "");
            this.readInFile = SettingsLoader.GetOrDefault(mediaparams, "readinfile", "");
        }

        public override string GetMediaType()
        {
            return mediaName;
        }

        /// <summary>
        /// E.g. id "a" with uniqopts "x" gives "loopback_a_x"; without uniqopts it is "loopback_a".
        /// </summary>
        public override string GetMediaAddress()
        {
            string address = "loopback_" + this.id;
            if (!string.IsNullOrEmpty(this.uniqopts))
                address = address + "_" + this.uniqopts;
            return address;
        }

        public override bool CanRead()
        {
            return false;
        }

        protected override void OpenInternal()
        {
            // A call while already open does nothing and starts no second thread.
            if (!this.bMediaOpen)
            {
                string connectString = "loopback:" + this.id;
                try
                {
                    bMediaOpen = true;
                }
                catch (Exception ex)
                {
                    bMediaOpen = false;
                    thConnThread = null;
                    Log.Warning("MediaLoopBack.OpenImpl: failed to connect to " + connectString);
                    throw new Exception("MediaLoopBack failed to connect to " + connectString);
                }
                if (this.IsOpen())
                {
                    isConnThreadDead.Reset();
                    // The thread starts only after bMediaOpen is true, because its loop exits as
                    // soon as that flag is false.
                    thConnThread = new Thread(new ThreadStart(connThrd));
                    thConnThread.Start();
                }
            }
        }

        protected override void ApplyConnectionTimeoutInternal(int iReadTOms)
        {
            iPollTimeOutMs = iReadTOms;
        }

        protected override void ApplyWriteTimeoutInternal(int iWriteTOms)
        {
            // Write timeouts are rejected for this media.
            throw new InvalidOperationException("Not implemented!");
        }

        // operates in its own thread
        private void connThrd()
        {
            isConnThreadDead.Reset();
            Log.Info("MediaLoopBack.ConnThrd " + this.GetMediaAddress() + " Thread start");

            RaiseEvent(MediaEvent.CONNECTED);

            do
            {
               
                // While incomingData is non-empty, RX_BYTES is raised again on the next pass with
                // no sleep in between, so a handler that does not read is called repeatedly.
                if (this.HasEventHandler)
                {
                    this.bDataAvailable = this.incomingData.Count > 0;
                    if (this.bDataAvailable)
                        RaiseEvent(MediaEvent.RX_BYTES);
                }
                else
                    this.bDataAvailable = false;

                // Sleeps 1 ms only when idle, so queued data is signalled without delay.
                if (!this.bDataAvailable)
                    Thread.Sleep(1);
            }
            while (this.bMediaOpen);

            Log.Info("MediaLoopBack.ConnThrd " + this.GetMediaAddress() + " terminating 1/2");

            // DISCONNECTED is raised from this thread after the loop ends, before CloseInternal is
            // released.
            RaiseEvent(MediaEvent.DISCONNECTED);


            Log.Info("MediaLoopBack.ConnThrd " + this.GetMediaAddress() + " terminating 2/2");

            isConnThreadDead.Set();
            // Clears thConnThread only if it still refers to this thread, so a thread started by a
            // later open is not cleared.
            Interlocked.CompareExchange(ref thConnThread, null, Thread.CurrentThread);
        }

        public override bool IsOpen()
        {
            return this.bMediaOpen;
        }

        protected override void WriteInternal(byte[] buffer, int offset, int count)
        {
            if (this.IsOpen())
            {
                diagBytesWritten += count;

                // With readinfile set, each write re-reads the whole file, decodes it with
                // HexCodec.HexToBytes and queues the result as incoming data before the written
                // bytes are stored.
                if (readInFile.Length > 0)
                {
                    byte[] byteArray = HexCodec.HexToBytes(System.IO.File.ReadAllText(readInFile, System.Text.Encoding.UTF8));
                    this.ReadAvailable(new List<byte>(byteArray));
                }

                // If the mutex is not obtained within 3 s, the written bytes are dropped without
                // error.
                if (!this.outgoingDataMutex.WaitOne(3000, false))
                    return;

                Log.Debug("medialoopback: writing/adding 0:  " + count.ToString() + " bytes to outgoing buffer, before write at " + this.outgoingData.Count + " bytes");
                // Appends only the count bytes from offset.
                this.outgoingData.AddRange(new ArraySegment<byte>(buffer, offset, count));
                Log.Debug("medialoopback: writing/adding 1:  " + count.ToString() + " bytes to outgoing buffer, after write at " + outgoingData.Count + " bytes");

                this.outgoingDataMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Despite its name, this adds bytes rather than reading them: readbuffer is appended to
        /// incomingData, where ReadInternal and the RX_BYTES signal pick them up. Returns the
        /// number added, or 0 if the mutex wait times out.
        /// </summary>
        public override int ReadAvailable(List<byte> readbuffer)
        {
            if (!this.incomingDataMutex.WaitOne(3000, false))
                return 0;

            Log.Debug("medialoopback: writing to input 0:  " + readbuffer.Count.ToString() + " bytes. Before write has " + incomingData.Count.ToString() + " bytes");

            this.incomingData.AddRange(readbuffer);
            this.incomingDataMutex.ReleaseMutex();
            return readbuffer.Count;
        }

        public override List<byte> PollReceivedData()
        {
            List<byte> _listOfBytes = new List<byte>();
            // Copies and clears outgoingData under one mutex hold, so no write lands between the
            // copy and the clear; an empty list means nothing was written since the last poll or
            // the wait timed out.
            if (!this.outgoingDataMutex.WaitOne(3000, false))
                return new List<byte>();

            _listOfBytes = new List<byte>();

            outgoingData.ForEach(delegate (byte b) {
                 _listOfBytes.Add(b);
                });


            Log.Debug("medialoopback: reading from output 0:  " + _listOfBytes.Count.ToString() + " bytes to outgoing buffer");
            this.outgoingData.Clear();
            this.outgoingDataMutex.ReleaseMutex();
            Log.Debug("medialoopback: reading from output 1:  " + _listOfBytes.Count.ToString() + " bytes to outgoing buffer");
            return _listOfBytes;
        }

        /// <summary>
        /// Counts the bytes both buffers hold, written but not polled and received but not read.
        /// </summary>
        public override int GetPendingCount()
        {
            int count = 0;
            // A buffer whose mutex is not obtained within 3 s is left out of the count rather than
            // failing the call.
            if (this.outgoingDataMutex.WaitOne(3000, false))
            {
                count += outgoingData.Count;
                this.outgoingDataMutex.ReleaseMutex();
            }
            if (this.incomingDataMutex.WaitOne(3000, false))
            {
                count += incomingData.Count;
                this.incomingDataMutex.ReleaseMutex();
            }
            return count;
        }

        protected override int ReadInternal(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;
            if (this.IsOpen())
            {
                if (!this.incomingDataMutex.WaitOne(2000, false))
                    return 0;
                // A quick check under the mutex returns 0 at once when nothing is queued.
                int pending = this.incomingData.Count;
                this.incomingDataMutex.ReleaseMutex();
                if (pending == 0)
                    return 0;
                // Takes bytes one by one through ReadNextByte until count is reached, the queue
                // empties or no byte can be taken; e.g. with 5 queued and count 3 it returns 3 and
                // leaves 2. The range check keeps -1 out of buffer.
                int ch;
                do
                {
                    ch = this.ReadNextByte();
                    if (ch >= 0 && ch < 256)
                        buffer[offset + bytesRead++] = (byte)ch;
                }
                while (bytesRead < count && this.incomingData.Count > 0 && ch >= 0);
            }
            return bytesRead;
        }

        /// <summary>
        /// Removes and returns the oldest queued byte as 0-255, or -1 when closed, empty or the
        /// mutex is not obtained within 100 ms; lockObject serializes callers.
        /// </summary>
        protected int ReadNextByte()
        {
            int value = -1;
            lock (this.lockObject)
            {
                if (this.IsOpen())
                {
                    if (!this.incomingDataMutex.WaitOne(100, false))
                        return -1;
                    if (this.incomingData.Count == 0)
                    {
                        this.incomingDataMutex.ReleaseMutex();
                        return -1;
                    }
                    value = (int)this.incomingData[0];
                    this.incomingData.RemoveAt(0);
                    this.incomingDataMutex.ReleaseMutex();
                }
            }
            return value;
        }

        protected override void CloseInternal()
        {
            if (this.IsOpen())
            {
                Log.Info("MediaLoopBack.CloseImpl ( " + this.GetMediaAddress() + "): request conn thread close WAIT");
                // Whether a thread exists is read before the flag is cleared; the wait has no
                // timeout and ends when connThrd signals after raising DISCONNECTED.
                bool threadRunning = this.thConnThread != null;
                bMediaOpen = false;
                if (threadRunning)
                    this.isConnThreadDead.WaitOne();
                Log.Info("MediaLoopBack.CloseImpl ( " + this.GetMediaAddress() + "): request conn thread close DONE");
            }
        }

        private bool checkConnection(Socket connSocket)
        {
            return true;
        }

        protected override void ApplyMediaSettings(string mediaName, Dictionary<string, string> mediaparams)
        {
        }

        public override bool HasPendingInput()
        {
            return false;
        }

        /// <summary>
        /// Builds the "loopback:&lt;id&gt;" form used by MediaFactory.ToCanonicalString, e.g. id=a
        /// gives "loopback:a"; other parameters are dropped.
        /// </summary>
        public static string BuildConnectionString(Dictionary<string, string> mediaparams)
        {
            return "loopback:" + SettingsLoader.GetOrDefault(mediaparams, CfgIdKey, "notset");
        }
    }
}
