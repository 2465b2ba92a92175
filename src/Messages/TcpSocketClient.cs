/*
 * Connects to a TCP server and exposes it as a MediaConnection. OpenInternal connects, within the
 * connection timeout when one is set, then starts a background thread that polls the socket and
 * raises RX_BYTES while input is pending. The event handler then reads through ReadInternal, which
 * returns only bytes already available. CloseInternal stops that thread before closing the client.
 * The ip and port come from the media settings, and ApplyMediaSettings reconnects only when they
 * change the address of an open connection.
 */
using Core;
using Calendar;
using CommandLine;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Messages
{
    /// <summary>
    /// TCP client media ("sockettcp:ip=...,port=..."). A background thread polls for incoming bytes
    /// and raises RX_BYTES, as SerialMedia does.
    /// </summary>
    public class TcpSocketClient : MediaConnection
    {
        public const string mediaName = "sockettcp";
        private const string SIp = "ip";
        private const string SPort = "port";
        /// <summary>
        /// Used whenever the settings name no port, both here and in BuildConnId.
        /// </summary>
        private const int DefaultPort = 55555;

        private string _ip = "";
        private int _port = DefaultPort;
        /// <summary>
        /// Zero leaves the socket's send timeout unlimited until a write timeout is applied.
        /// </summary>
        private int _writeTimeoutMs = 0;
        private TcpClient _client;
        private volatile bool _threadRunning;
        protected Thread _readThread;

        public TcpSocketClient(Dictionary<string, string> mediaparams)
        {
            ApplyMediaImpl(mediaparams);
        }

        private void ApplyMediaImpl(Dictionary<string, string> mediaparams)
        {
            _ip = SettingsLoader.GetRequired(mediaparams, SIp);
            _port = SettingsLoader.GetIntOrDefault(mediaparams, SPort, DefaultPort);
        }

        public override string GetMediaType()
        {
            return mediaName;
        }

        public override string GetMediaAddress()
        {
            return _ip + ":" + _port.ToString();
        }

        public override bool CanRead()
        {
            return IsOpen();
        }

        /// <summary>
        /// True while unread input is pending, as in SerialMedia.
        /// </summary>
        public override bool HasPendingInput()
        {
            // _client.Available counts bytes that have been received but not yet read.
            return IsOpen() && _client.Available > 0;
        }

        public override bool IsOpen()
        {
            return _client != null && _client.Connected;
        }

        protected override void OpenInternal()
        {
            _client = new TcpClient();
            try
            {
                if (_connectionTmoMs > 0)
                {
                    // If Wait returns false, the attempt did not finish in time; it is turned into
                    // a TimeoutException, and the catch below then closes the client.
                    if (!_client.ConnectAsync(_ip, _port).Wait(_connectionTmoMs))
                        throw new TimeoutException("Connection timeout");
                }
                else
                {
                    _client.Connect(_ip, _port);
                }
            }
            catch (Exception ex)
            {
                // Drops the half-made client so IsOpen reports false, logs the failure, then
                // rethrows to the caller.
                _client.Close();
                _client = null;
                Log.Error("MediaTcp.OpenImpl: Failed to connect " + GetMediaAddress() + " Msg: " + ex.Message);
                throw;
            }
            // NoDelay sends small frames at once instead of holding them back to batch them.
            _client.NoDelay = true;
            _client.SendTimeout = _writeTimeoutMs;
            _threadRunning = true;
            _readThread = new Thread(ThreadLoop) { IsBackground = true };
            _readThread.Start();
            RaiseEvent(MediaEvent.CONNECTED);
        }

        private void ThreadLoop()
        {
            while (_threadRunning)
            {
                bool pending = false;
                try
                {
                    // Without an event handler nothing is reported, so bytes wait in the socket
                    // until a handler is set.
                    pending = HasEventHandler && HasPendingInput();
                }
                catch (Exception)
                {
                    // Any exception while checking raises EXCEPTION and ends the loop for good;
                    // only a new open starts another thread.
                    RaiseEvent(MediaEvent.EXCEPTION);
                    _threadRunning = false;
                }
                if (pending)
                    RaiseEvent(MediaEvent.RX_BYTES);
                else
                    Thread.Sleep(1);
            }
        }

        protected override void WriteInternal(byte[] buffer, int offset, int count)
        {
            // Writing while closed does nothing, and a failed write is reported as TX_EXCEPTION
            // instead of being thrown.
            if (IsOpen())
            {
                try
                {
                    _client.GetStream().Write(buffer, offset, count);
                }
                catch (Exception ex)
                {
                    ReportException(MediaEvent.TX_EXCEPTION, "MediaTcp.WriteImpl: Exception " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads what is pending, without waiting for more.
        /// </summary>
        protected override int ReadInternal(byte[] buffer, int offset, int count)
        {
            if (!HasPendingInput())
                return 0;
            // Asking for at most Available bytes keeps Read from blocking: count 1024 with 10
            // bytes available reads 10.
            return _client.GetStream().Read(buffer, offset, Math.Min(count, _client.Available));
        }

        protected override void CloseInternal()
        {
            _threadRunning = false;
            // The read thread cannot join itself, so that case is skipped; any other caller waits
            // up to one second for the thread to stop.
            if (_readThread != null && _readThread != Thread.CurrentThread)
                _readThread.Join(1000);
            _readThread = null;
            _client.Close();
            _client = null;
            RaiseEvent(MediaEvent.DISCONNECTED);
        }

        protected override void ApplyConnectionTimeoutInternal(int iValue)
        {
            _connectionTmoMs = iValue;
        }

        protected override void ApplyWriteTimeoutInternal(int iWriteTOms)
        {
            _writeTimeoutMs = iWriteTOms;
        }

        /// <summary>
        /// A serial setting such as baud does not concern TCP; only another address reconnects.
        /// </summary>
        protected override void ApplyMediaSettings(string sMediaType, Dictionary<string, string> mapOfAttrs)
        {
            // The address is captured before the new settings replace ip and port, so a change can
            // be detected.
            string address = GetMediaAddress();
            bool wasOpen = IsOpen();
            ApplyMediaImpl(mapOfAttrs);
            if (wasOpen && address != GetMediaAddress())
            {
                CloseConnection();
                OpenConnection();
            }
        }

        public static string BuildConnId(Dictionary<string, string> mediaparams)
        {
            // Port falls back to 55555, as in the constructor, so the same ip with no port and
            // with port 55555 give the same id.
            return mediaName + ":" + SIp + "=" + SettingsLoader.GetRequired(mediaparams, SIp) + "," + SPort + "=" + SettingsLoader.GetIntOrDefault(mediaparams, SPort, DefaultPort).ToString();
        }
    }
}
