using System;
using System.Collections.Generic;
using Core;
using Commands;

namespace Calendar
{
    /// <summary>
    /// Joins a media connection and a protocol: received bytes go to the protocol, and the
    /// protocol's frames go to the media. Requests run synchronously.
    /// </summary>
    public class NetConnector
    {
        private MediaConnection _media;
        private ProtocolBase _protocol;
        private int _jobNumber = 0;
        private volatile bool _duplex = true;

        public NetConnector(MediaConnection media, ProtocolBase protocol)
        {
            _media = media;
            _protocol = protocol;
        }

        /// <summary>
        /// Installs the handlers and opens the media; true when the media is open.
        /// </summary>
        public bool Connect()
        {
            _media.SetEventHandler(OnMediaEvent);
            _protocol.SetDefaultSendFunc((sender, data) => _media.WriteBytes(data));
            try
            {
                _media.OpenConnection();
            }
            catch (Exception ex)
            {
                Log.Error("NetConnector.Connect: " + ex.Message);
            }
            return _media.IsOpen();
        }

        public void Disconnect()
        {
            _media.CloseConnection();
            _media.SetEventHandler(null);
        }

        /// <summary>
        /// Sends the request and returns when its response is complete or it timed out.
        /// </summary>
        public Core.TransactionItem Request(Commands.TransactionItem item)
        {
            SwitchDuplex(true);
            return _protocol.StartTransaction(++_jobNumber, item);
        }

        /// <summary>
        /// Runs the GET or SET of each value the text transaction names.
        /// </summary>
        public List<Core.TransactionItem> Request(TextTransaction transaction)
        {
            List<Core.TransactionItem> items = new List<Core.TransactionItem>();
            Address from = new Address(transaction.FromDevice);
            Address to = new Address(transaction.ToDevice);
            foreach (DataRecord atom in transaction.DataAtoms)
            {
                Commands.TransactionItem item;
                if (transaction.GetTrnType() == TextTransaction.TrnType.SET)
                    item = new SetRequest(from, to, (NmsId)atom.ID, DataCodec.FromText(atom.Encoding, atom.Value).ToArray());
                else if (transaction.GetTrnType() == TextTransaction.TrnType.GET)
                    item = new GetRequest(from, to, (NmsId)atom.ID);
                else
                    throw new ArgumentException("Not supported transaction: " + transaction.TrnTypeName());
                Request(item);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Releases whoever waits for the request.
        /// </summary>
        public void CloseRequest(Core.TransactionItem item)
        {
            item.Signal(true);
        }

        /// <summary>
        /// With duplex off, bytes that arrive are read and dropped instead of going to the
        /// protocol; the next request turns it on again.
        /// </summary>
        public void SwitchDuplex(bool on)
        {
            _duplex = on;
        }

        private void OnMediaEvent(object sender, MediaConnection.MediaEvent mediaEvent)
        {
            if (mediaEvent != MediaConnection.MediaEvent.RX_BYTES)
                return;
            try
            {
                List<byte> data = new List<byte>();
                _media.ReadBytes(data);
                if (_duplex && data.Count > 0)
                    _protocol.ReceiveBytes(data);
            }
            catch (Exception ex)
            {
                Log.Error("NetConnector: received data dropped: " + ex.Message);
            }
        }
    }
}
