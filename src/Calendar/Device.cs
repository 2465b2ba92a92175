using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

using Core;
using Messages;
using Commands;


namespace Calendar
{
	/// <summary>
    /// Class implements functionalities for the device
    /// using the generic net connector class
	/// </summary>
	public class Device
    {

        private string _protocolString = "norvinia_nmsg1p2:bufreset=1";
        private NetConnector _netConnection = null;
        private Address _from = (Address)(ushort)0;
        private Address _to = (Address)(ushort)0;
        private string _ackOKTime = "00:00:00.0000";
    
        public Device()
        {
        }

        public string ProtocolString
        {
            get { return _protocolString; }
            set { _protocolString = value; }
        }
    
        public string AckOkTime
        {
            get { return _ackOKTime; }
        }
    
        public NetConnector NetConnection
        {
            get { return _netConnection; }
            set { _netConnection = value; }
        }
    
        public Address From
        {
            get { return _from; }
            set { _from = value; }
        }
    
        public Address To
        {
            get { return _to; }
            set { _to = value; }
        }

		/// <summary>
		/// Sends a text transaction to the peer and returns its response
		/// </summary>
		/// <param name="requestLine">Transaction line of the request</param>
        public Response SendRequest(string requestLine) {

			// Sends the request to the peer system
			Core.TransactionItem request = null;

		    TextTransaction transaction = new TextTransaction();
            transaction.ParseTrnLine(requestLine);
            request = _netConnection.Request(transaction)[0];

			// Closes the request transaction
            _netConnection.CloseRequest( request );

            return (Response)request.GetOtherItem();

        }


		/// <param name="nmsId">NMS instance ID</param>
		/// <param name="nmsArrayIndex">Row index in the array</param>
		public List<byte> ReadData( ushort nmsId, ushort nmsArrayIndex ) {
            return ReadData(nmsId, nmsArrayIndex, false);
        }


		/// <param name="nmsIdString">NMS instance ID and row index separated by a dot</param>
		/// <param name="useErrorResponses">When false, an error response raises an exception</param>
		public List<byte> ReadDataByAddress( string nmsIdString, bool useErrorResponses ) {
			string errMsg = "";
            return ReadDataByAddress( nmsIdString, useErrorResponses, true, out errMsg);
        }


		/// <param name="nmsIdString">NMS instance ID and row index separated by a dot</param>
		/// <param name="useErrorResponses">When false, an error response raises an exception</param>
        /// <param name="printOnlyResults">Print the error response instead of collecting it</param>
        /// <param name="errorMessage">If exception is handled, this string contains all the error messages</param>
		public List<byte> ReadDataByAddress( string nmsIdString, bool useErrorResponses,
                                  bool printOnlyResults, out string errorMessage) {
            ushort id = 0;
            ushort index = 0;
			// Parsed the nms Id string -> id and index 
			NmsId.SplitParts(nmsIdString, out id, out index);
			// And call real function with id and index
            return ReadData( id, index, useErrorResponses, printOnlyResults, out errorMessage);
        }


		/// <param name="nmsId">NMS instance ID</param>
		/// <param name="nmsArrayIndex">Row index in the array</param>
		/// <param name="useErrorResponses">When false, an error response raises an exception</param>
		public List<byte> ReadData( ushort nmsId, ushort nmsArrayIndex,
                               bool     useErrorResponses) {
			string errorMessage = "";
			return ReadData(nmsId, nmsArrayIndex, useErrorResponses, true, out errorMessage);
        }


		/// <param name="nmsId">NMS instance ID</param>
		/// <param name="nmsArrayIndex">Row index in the array</param>
		/// <param name="useErrorResponses">When false, an error response raises an exception</param>
        /// <param name="printOnlyResults">Print the error response instead of collecting it</param>
        /// <param name="errorMessage">Collected error messages</param>
		public List<byte> ReadData( ushort nmsId, ushort nmsArrayIndex,
                               bool     useErrorResponses,
                               bool     printOnlyResults,
                               out string errorMessage) {

			string errorMessageTmp = "";
            errorMessage = "";

            List<byte> val = new List<byte>();

			// Initialize the GET request with NMS ID
            Commands.TransactionItem nmsGetValue = new GetRequest(_from, _to, new NmsId(nmsId, nmsArrayIndex));
			// Sends the GET request to the modem
            _netConnection.Request(nmsGetValue);
            _netConnection.SwitchDuplex(false);

			System.Threading.Thread.Sleep(100);

			TransactionResponse response = (TransactionResponse)nmsGetValue.GetResponse();
            if ( response == null )
            {
				// Wait some more and try again
                Log.Debug("No DATA message, waiting for 3 seconds");
                System.Threading.Thread.Sleep( 3000 );
                response = (TransactionResponse)nmsGetValue.GetResponse();
            }

            if (response != null && response.IsValid() )
            {
                foreach ( Packet item in response.GetResponses())  
                {
                    if (item.Command.GetFrameType() == FrameInfo.FrameType.VALUE)
                    {
                        val.AddRange(((ValueCommand)(item.Command)).GetValue());
                        break;
                    }
                    else if (item.Command.GetFrameType() == FrameInfo.FrameType.ERROR )
                    {
                        string error = "Error: NMS ID=" + nmsId.ToString() + "." + nmsArrayIndex.ToString()
                            + "  Error code=" + ((ErrorMessage)(item.Command)).ErrorCode.ToString();
                        // Let's throw exception in this case
                        if (useErrorResponses == false)
                        {
                            errorMessage = error;
                            throw new DataException( error );
                        }
                        if (printOnlyResults)
                        {
                            Console.WriteLine( error );
                            break;
                        }
                        else {
                            if (errorMessageTmp.Length > 0) {
                                errorMessageTmp += ", ";
                            }
                            errorMessageTmp += error;
                            break;
                        }
                    }
                }
            }
            else
            {
                errorMessageTmp = "No valid response from the modem!";
                errorMessage = errorMessageTmp;
                throw new TimeoutException(errorMessageTmp);
            }
            errorMessage = errorMessageTmp;
            return val;

        }


		/// <param name="nmsId">NMS object ID</param>
		/// <param name="nmsArrayIndex">Row index in the array</param>
		/// <param name="val">Bytes containing a new value</param>
        /// <param name="printOnlyResults">Print the error response instead of throwing an exception</param>
		public void WriteData( ushort nmsId, ushort nmsArrayIndex,
                     byte[]   val, bool     printOnlyResults) {

			// Initialize the SET request with NMS ID and value
            Commands.TransactionItem nmsSetValue = new SetRequest(_from, _to, new NmsId(nmsId, nmsArrayIndex), val);
			// Sends the SET request to the modem
            _netConnection.Request(nmsSetValue);
            Log.Debug("Device.WriteData: sending SETVAL " + FrameUtil.FormatPacket(nmsSetValue.GetPacket()) );
            _netConnection.SwitchDuplex(false);

			System.Threading.Thread.Sleep(100);

			TransactionResponse response = (TransactionResponse)nmsSetValue.GetResponse();
            if ( response == null )
            {
				// Wait some more and try again
                Log.Debug("No DATA message, waiting for 3 seconds");
                System.Threading.Thread.Sleep( 3000 );
                response = (TransactionResponse)nmsSetValue.GetResponse();
            }

            if (response == null || response.IsValid() == false)
            {
                throw new TimeoutException("No response from the modem!");
            }

            foreach (Packet item in response.GetResponses())  
            {
                if (item.Command.GetFrameType() == FrameInfo.FrameType.ERROR )
                {
		            if (printOnlyResults == false)
		            {
			            throw new DataException("Error: NMS ID=" + nmsId.ToString() + "." + nmsArrayIndex.ToString() + "  Error code=" + ((ErrorMessage)(item.Command)).ErrorCode.ToString());
		            }
		            else
		            {
			            Console.WriteLine("Error: NMS ID=" + nmsId.ToString() + "." + nmsArrayIndex.ToString() + "  Error code=" + ((ErrorMessage)(item.Command)).ErrorCode.ToString());
			            break;
		            }
                }
                Log.Debug("Device.WriteData: response " + FrameUtil.FormatPacket( item ) );

            }

        }


		/// <param name="nmsIdString">Parse the string of the form nms_id.row_index -> nms_id, row_index</param>
		/// <param name="value">Value as hex string</param>
		/// <param name="printOnlyResults">Print the error response instead of throwing an exception</param>
		public void WriteDataByAddress(string nmsIdString, string value, bool printOnlyResults) {
            ushort nmsId = 0;
            ushort nmsArrayIndex = 0;
            NmsId.SplitParts(nmsIdString, out nmsId, out nmsArrayIndex);

            WriteData(nmsId, nmsArrayIndex, HexCodec.HexToBytes(value), printOnlyResults);
        }

        public void ConnectMedia(string modemMediaString) {
            // Call the prodecure with member variable value for the protocol string
            // Protocol string might have changed if there is a need to speed-up download process
            ConnectToDevice(modemMediaString, _protocolString);
        }
        public void ReconnectWithProtocol(string peerProtocolString, bool printOnlyResults) {
            // Call the prodecure with member variable value for the protocol string
            // Protocol string might have changed if there is a need to speed-up download process

            SetProtocol(_protocolString, peerProtocolString, printOnlyResults);
        }

        public void SetProtocol(string protocolString, string peerProtocolString, bool printOnlyResults) {
            _protocolString = protocolString;

            if (printOnlyResults) {
                ConnectToDevice(peerProtocolString, protocolString);
			    return;
		    }


            // Create peer media connection
            MediaConnection iface = MediaFactory.CreateMedia(peerProtocolString);
		    // Set protocol string to the new network connection
            ProtocolBase peerNetProtocol = ProtocolFactory.CreateProtocol(protocolString);
            _netConnection = new NetConnector(iface, peerNetProtocol);

            _netConnection.Connect();

        }


		/// <param name="modemMediaString">Media connection string of the local port</param>
		/// <param name="protocolString">Protocol string of the network connection</param>
        public void ConnectToDevice(string modemMediaString, string protocolString) {

            // Periphery connection
			// 'modemmedia' is the local port in PC
			MediaConnection periphMedia = MediaFactory.CreateMedia(modemMediaString);
			periphMedia.OpenConnection();
			
			CleanBuffer( periphMedia );

		    // Set protocol string to the new network connection
            ProtocolBase peerNetProtocol = ProtocolFactory.CreateProtocol(protocolString);
			
			_netConnection = new NetConnector(periphMedia, peerNetProtocol);
	
			if (_netConnection.Connect() == false)
			{
				periphMedia.CloseConnection();
				throw new Exception("Can't connect media " + modemMediaString);			
			}
			
			// Try to get response from the device
			bool responded = IsResponding();

            // if there was no response from modem
			if (responded == false)
			{
                // close channel and reopen
                CloseConnection();

				periphMedia = MediaFactory.CreateMedia(modemMediaString);
			

				// Wait 500ms so that we get a response from modem
				System.Threading.Thread.Sleep(500);
				responded = TrySetProgrammingMode( periphMedia );
				
				if (responded == false)
				{
					// Send the escape sequence and try again
					SendEscapeSequence(periphMedia, 300);
					
					System.Threading.Thread.Sleep(1000);
					
					responded = TrySetProgrammingMode( periphMedia );

					if (responded == false)
					{
						periphMedia.CloseConnection();
						throw new Exception("Programming mode can't be set to " + modemMediaString);						
					}
				}
				
				if (responded == true)
				{
                    // reinit net connection
                    _netConnection = new NetConnector(periphMedia, peerNetProtocol);
                    _netConnection.Connect();
				}


			}
		}


		/// <param name="modemMediaString">Media connection string of the local port</param>
		/// <param name="message">Error message when the device can't be read</param>
		/// <param name="deviceId">Device identification read in recovery mode</param>
		/// <param name="baudRate">Baud rate used for the connection</param>
        public bool TryReadRecoveryData(string modemMediaString,  out string message, out string deviceId, out int baudRate) {

			// Initialize baud rate
            message = "";
            deviceId = "";
			baudRate = 38400;

			// Communicate with device first at the speed of 38400
			string modemMediaString_ = UpdateBaudRate(modemMediaString, baudRate);
			
            // Periphery connection
			// 'modemmedia' is the local port in PC
			MediaConnection periphMedia = MediaFactory.CreateMedia(modemMediaString_);

			if (TrySetProgrammingMode(periphMedia) == false)
            {
				// Communicate with device first at the speed of 115200
                baudRate = 115200;
                // Change modem media connection string
                modemMediaString_ = UpdateBaudRate(modemMediaString, baudRate);

                periphMedia.ApplyMediaConnectionString( modemMediaString_ );

                // Try again to communicate at that rate
                if (TrySetProgrammingMode(periphMedia) == false)
                {
                    message = "Can't connect to device";
                    periphMedia.CloseConnection();
				    return false;
                }
			}

			byte[] syncWord = HexCodec.HexToBytes("");
	
            periphMedia.OpenConnection();
			
			CleanBuffer( periphMedia );
			
			periphMedia.WriteData(syncWord, 0, syncWord.Length);

            DateTime sendTime = DateTime.Now;

            int readBytes = 0;
			bool gotResponse = false;
			byte[] read = new byte[255];			
            int currentSize = 0;


            //Check that the device is in recovery mode
            do
			{
			    if(periphMedia.HasPendingInput())
			    {
					readBytes += periphMedia.ReadData(read, currentSize, read.Length - currentSize);
                    currentSize = readBytes;
                    if (readBytes >= 34)
                    {
                        string receivedHeader = HexCodec.BytesToHexWithSeparatorMode(read, 16, "\\", true);
            		    string openResponse = "\\02\\00\\0B\\00\\00\\2D\\00\\00\\00\\00\\00\\22\\3A\\01\\E6\\18";
            		    if (receivedHeader == openResponse)
            		    {
                            int responseDataLength = read[28]-2;
                            if (readBytes == 33 + responseDataLength) {
                                deviceId = HexCodec.AsciiSubstring(read, 31, responseDataLength);
                                gotResponse = true;
                            }
            		    }
                        else if (receivedHeader.StartsWith("\\02\\00\\0B\\00\\00"))
            		    {
                            message = "Your device is not in recovery mode. Connect to the device first and run normal flashing process";
                            periphMedia.CloseConnection();
                            return false;
            		    }
                    }
			    }
			    else {
				    System.Threading.Thread.Sleep(1);
			    }
			    if (gotResponse == true) 
				    break;
			    DateTime now = DateTime.Now;
				TimeSpan diff = now.Subtract(sendTime);
				if (diff.TotalMilliseconds >= 4000)
				    break;
            }
            while(true);
            periphMedia.CloseConnection();

			return gotResponse;

		}


		/// <param name="modemMediaString">Media connection string</param>
		/// <param name="baud">New baud rate</param>
		private string UpdateBaudRate(string modemMediaString, int baud) {

            System.Text.RegularExpressions.Regex expression = new System.Text.RegularExpressions.Regex("baud=\\d+");
			if (expression.Match(modemMediaString).Success) {
				return expression.Replace(modemMediaString, "baud=" + baud.ToString());
			}
			else {
				throw new ArgumentException("UpdateBaudRate: Error in media connection string parameter");
			}
		}
		
        public void CloseConnection() {
            if ( _netConnection != null)
            {
                _netConnection.Disconnect();
            }
        }

		public bool IsResponding() {

			bool res = false;

            if (_netConnection != null)
            {
				try {
    				if (ReadDataByAddress("0.3", false).Count > 0) {
	    		        res = true;
                    }
				} catch (Exception) {
					res = false;
				}
            }
			return res;
		}

		/// <summary>
		/// Reads and discards the data waiting in the input buffer
		/// </summary>
		private void CleanBuffer( MediaConnection aPeriphMedia ) {

			System.Threading.Thread.Sleep(10);
			while(aPeriphMedia.HasPendingInput()) {
				List<byte> result = new List<byte>();
				aPeriphMedia.ReadBytes(result);
				Log.Debug("Device:  Clean buffer: " + result.Count.ToString() + " bytes read");
				System.Threading.Thread.Sleep(10);
			}
		}
				
		public bool TrySetProgrammingMode(MediaConnection aPeriphMedia) {
			
			// Input media connection is validated through.
			if (aPeriphMedia == null)
			{
				return false;
			}
						
			// Confirm media connection is open, else open the connection
			if (aPeriphMedia.IsOpen() == false) {
				aPeriphMedia.OpenConnection();
			}
						
			// Send ascii message "SL%P=1\r"
			aPeriphMedia.WriteData(HexCodec.GetUtf8Bytes("SL%P=1\r"), 0, "SL%P=1\r".Length);

            DateTime sendTime = DateTime.Now;
			
            int all_read_bytes = 0;
			bool responded = false;
			byte[] readBuf = new byte[255];			
			string totalResponse = "";
			DateTime now;
			TimeSpan diff;
            do
			{
			    if(aPeriphMedia.HasPendingInput())
			    {
				    // Reads all the data and store to the defined buffer
				    all_read_bytes = aPeriphMedia.ReadData(readBuf, 0,  readBuf.Length );
				
				    if (all_read_bytes > 0)
				    {
				        string readBytes = HexCodec.AsciiSubstring(readBuf, 0, all_read_bytes);
				        totalResponse += readBytes;
				        Log.Debug("Text received: " + readBytes );
				        if (totalResponse.IndexOf("Enter selection >") >= 0 ||
				            totalResponse.IndexOf("Enter selection or ESC to previous menu >") >= 0)
				        {
                            responded = true;
                        }
				    }
			    }
			    else
                {
				    System.Threading.Thread.Sleep(100);
			    }
			    if (responded == true) 
				    break;
			
			    // Calculate the time periode used and compare it to 3 sec
				now = DateTime.Now;
				diff = now.Subtract(sendTime);
            }
            while(diff.TotalMilliseconds < 3000);

			now = DateTime.Now;
			diff = now.Subtract(sendTime);
			Log.Debug("Exit from loop " + diff.TotalMilliseconds.ToString());

			return responded;			
		}
		
		
		/// <summary>
		/// Sends three '+' characters with the given delay after each
		/// </summary>
		public void SendEscapeSequence(MediaConnection aPeriphMedia, int stablizationTime) {

			// Confirm media connection is open, else open the connection
			if (aPeriphMedia.IsOpen() == false)
			{
				aPeriphMedia.OpenConnection();
			}
			
			for (int i = 0; i < 3; i++)
			{				
				byte[] writeBuf = {(byte)'+' };
		
				aPeriphMedia.WriteData(writeBuf, 0, 1);
				System.Threading.Thread.Sleep(stablizationTime);
			}
		}
		
		public List<byte> ReadVersionBytes() {
			return ReadData(9, 671);
		}

		public string ReadVersionString() {
			return HexCodec.BytesToString(ReadData(9, 671).ToArray());
		}

		public string ReadVersionStringSafe() {
			try {
			    return HexCodec.BytesToString(ReadDataByAddress("9.1223", false).ToArray());
			}
			catch (Exception) {
    			return ReadVersionString();
			}
		}

		public string ReadBuildString() {
			return HexCodec.BytesToString(ReadData(1, 650).ToArray());
		}

		public List<byte> ReadBuildBytes() {
			return ReadData(1, 650);
		}

		public string GetExpectedVersion() {
			return "9.671";
		}

		public string GetExpectedBuild() {
			return "1.650";
		}


		public Dictionary<string, List<byte>> ReadNamedValues() {
			Dictionary<string, List<byte>>  values = new Dictionary<string, List<byte>>();

			Commands.TransactionItem nmsGetManyValues = new GetAllRequest(_from, _to);
			_netConnection.Request(nmsGetManyValues);
			_netConnection.SwitchDuplex(false);

            TransactionResponse response = (TransactionResponse)nmsGetManyValues.GetResponse();
            if (response == null || response.IsValid() == false)
            {
                throw new TimeoutException("No response from the modem!");
            }
            foreach (Packet item in response.GetResponses())
            {
                if (item.Command.GetFrameType() == FrameInfo.FrameType.VALUE)
                {
                    ValueCommand value = (ValueCommand)item.Command;
                    var nmsId = value.GetNmsId().FormatDotted();
                    var data = new List<byte>(value.GetValue());
                    values.Add(nmsId, data);
                }
            }
			return values;
		}

	}
}
