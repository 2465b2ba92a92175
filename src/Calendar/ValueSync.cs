/*
 * Reads and writes a device's parameters through a SessionHandler and stores the replies in a
 * ChangeTracker. Each request method subscribes a response handler, transmits, and unsubscribes in
 * a finally block. The handlers write into the tracker held in _vm, so _vm, and _reqVID for
 * single-value requests, must be set before Transmit is called. handler stores each value under
 * the id carried in the message, while OnResponseReceived stores it, or an error, under _reqVID.
 * SyncAll sends the factory password, writes each changed value, sends the user settings and then
 * clears the change marks.
 */
using System;

using Core;
using CommandLine;
using Commands;
using Messages;

namespace Calendar
{
    public class ValueSync
    {
        ChangeTracker _vm;
        SessionHandler _handlers;
        TransactionResponse _lastResponse;
        /// <summary>
        /// Static, so all instances share it and each constructor replaces it.
        /// </summary>
        private static NmsRegistry _model;
        /// <summary>
        /// Counts the value commands processed by handler.
        /// </summary>
        public Int32 _counter = 0;
        NmsId _reqVID;

        public TransactionResponse LastResponse
        {
            get { return _lastResponse; }
        }

        public ValueSync(MediaConnection mif, NmsProtocol proto, NmsRegistry model)
        {
            // handler is registered here for the lifetime of the session handler, in addition to
            // the temporary subscription made in Synchronize.
            _handlers = new SessionHandler(mif, proto, new NmsProtocol.ResponseReceivedHandler(handler));
            _model = model;
        }

        private void handler(Object sender, Packet packet)
        {
            if (packet.Command is ValueCommand)
            {
                ValueCommand command = packet.Command as ValueCommand;
                _vm.UpdateValue(command.Id, ParameterFactory.CreateFromMessage(_model, command));

                _counter++;
            }
        }

        public void OnResponseReceived(Object sender, Packet packet)
        {
            if (packet.Command is ValueCommand)
            {
                ValueCommand command = packet.Command as ValueCommand;
                // Keyed by the requested id, not by the id carried in the reply.
                _vm.UpdateValue(_reqVID, ParameterFactory.CreateFromMessage(_model, command));
            }
            else if (packet.Command is ErrorMessage)
            {
                ErrorMessage er = packet.Command as ErrorMessage;
                _vm.SetError(_reqVID, er.ErrorCode);                
            }            
        }
        
        public ChangeTracker Synchronize(Address sender, Address dest)
        {
            // A fresh tracker, filled by the get-all replies and returned to the caller.
            ChangeTracker vm = new ChangeTracker();

            Synchronize(sender, dest, vm);

            return vm;
        }

        public void Synchronize(Address sender, Address dest, ChangeTracker vm)
        {
            _vm = vm;            

            _handlers.SubscribeProtocol(new NmsProtocol.ResponseReceivedHandler(handler));
            try
            {
                _lastResponse = _handlers.Transmit(new GetAllRequest(sender, dest));
            }
            finally
            {
                // A new delegate of the same method and target compares equal, so this removes the
                // one added above, also when Transmit throws.
                _handlers.UnsubscribeProtocol(new NmsProtocol.ResponseReceivedHandler(handler));
            }
        }

        /// <summary>
        /// Sends the factory password to given device.
        /// </summary>
        private void SendFactoryPassword(Address sender, Address dest, ChangeTracker vm)
        {
            NmsId id = (NmsId)"1.3083";
            // The choice key found for the text Factory Level is parsed as backslash hex; ACCESS_1
            // sizes to the full byte count, so RawBytes sends every parsed byte.
            ValueBuffer fp = new ValueBuffer(ParameterValue.DataKind.ACCESS_1, "1.3083", _model.GetById(id).Choices.FindKey("Factory Level"));

            _lastResponse = _handlers.Transmit(new SetRequest(sender, dest, id, fp.RawBytes));

            if (!_lastResponse.IsValid())
            {
                throw new Exception("Send factory password failed.");
            }
        }

        private void SendUserSettings(Address sender, Address dest)
        {
            NmsId id = (NmsId)"1.3072";
            // As BOOLEAN, RawBytes sends only the first parsed byte of the key found for Yes.
            ValueBuffer fp = new ValueBuffer(ParameterValue.DataKind.BOOLEAN, "1.3072", _model.GetById(id).Choices.FindKey("Yes"));
            
            _lastResponse = _handlers.Transmit(new SetRequest(sender, dest, id, fp.RawBytes));

            if( !_lastResponse.IsValid()) {
                throw new Exception("Send user settings failed.");
            }
        }
        
        public void SyncAll(Address sender, Address dest, ChangeTracker vm)
        {
            // An exception from any step ends the sequence before ClearChanges, leaving the change
            // marks in place.
            SendFactoryPassword(sender, dest, vm);
            
            // write each changed value to the device
            foreach (NmsId pid in vm.ChangedView)
            {
                _reqVID = pid;

                WriteParameter(sender, dest, vm, pid);
            }
            
            SendUserSettings(sender, dest);
            
            vm.ClearChanges();
        }

        public void WriteParameter(Address sender, Address dest, ChangeTracker vm, NmsId id)
        {
            _vm = vm;
            _reqVID = id;

            _handlers.SubscribeProtocol(new NmsProtocol.ResponseReceivedHandler(OnResponseReceived));
            try
            {
                // Sends the record's model value bytes; the reply arrives in OnResponseReceived
                // under this id.
                _lastResponse = _handlers.Transmit(new SetRequest(sender, dest, _reqVID, vm.GetValue(_reqVID).ModelValue.ToBytes()));
            }
            finally
            {
                _handlers.UnsubscribeProtocol(new NmsProtocol.ResponseReceivedHandler(OnResponseReceived));
            }
        }

        public void ReadParameter(Address sender, Address dest, ChangeTracker vm, NmsId id)
        {
            // Subscribes before _reqVID and _vm are set, unlike WriteParameter; both are set
            // before Transmit.
            _handlers.SubscribeProtocol(new NmsProtocol.ResponseReceivedHandler(OnResponseReceived));
            
            _reqVID = id;
            _vm = vm;

            try
            {
                _lastResponse = _handlers.Transmit(new GetRequest(sender, dest, _reqVID));
            }
            finally
            {
                _handlers.UnsubscribeProtocol(new NmsProtocol.ResponseReceivedHandler(OnResponseReceived));
            }
        }

    }
}
