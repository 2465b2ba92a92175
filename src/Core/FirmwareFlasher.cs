/*
 * Drives a device firmware update over a connection described by one connection string. It
 * identifies the device by running scripted protocol steps, checks that a firmware package matches
 * the device, unpacks and validates that package, then switches the device into a flash mode,
 * erases flash and streams the image in fixed-size blocks, waiting for a one-byte acknowledgement
 * after each command. The three public flash entry points share the same tail: LoadFirmwareFile
 * fills _dataStream, CheckFirmwareChecksum validates it, a new _media connection is opened, then
 * EnterOemMode, EraseFlashMemory and WriteFirmwareBlocks run in that order. High-level reads and
 * writes go through _device, while raw byte traffic uses _media, so _media must exist before
 * SendBytes, WaitForAck or SetBaudRate run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Data;
using Calendar;

namespace Core
{
    /// <summary>
    /// Each flash entry point replaces _media and _dataStream, so calls on one instance must not
    /// overlap.
    /// </summary>
    public class FirmwareFlasher
    {
        /// <summary>
        /// Used both to connect _device and to build _media through MediaFactory; SetBaudRate
        /// derives modified copies from it but never changes this field.
        /// </summary>
        private string _mediaConnectionString;
        /// <summary>
        /// When true, identification is skipped and compatibility failures are reported but do not
        /// stop flashing; checksum, mode-entry, erase and write failures still abort.
        /// </summary>
        private bool _forceFlashing;
        /// <summary>
        /// Size of one firmware data block; the unpacked image must be a whole number of these
        /// blocks followed by two checksum bytes, and each sent packet is this plus a header byte
        /// and a trailing checksum byte.
        /// </summary>
        private const int ONE_SEND_BLOCK_LEN = 132;
        /// <summary>
        /// Kept for the object's lifetime and reconnected per operation through ConnectMedia and
        /// CloseConnection.
        /// </summary>
        private Device _device = new Device();
        /// <summary>
        /// Replaced by each flash call or Raw step; SendBytes, WaitForAck and SetBaudRate use
        /// whichever instance is current.
        /// </summary>
        private MediaConnection _media;
        /// <summary>
        /// Unpacked firmware image set by LoadFirmwareFile and read by the checksum, erase and
        /// write steps.
        /// </summary>
        private MemoryStream _dataStream;
        /// <summary>
        /// Baud rate that EnterOemMode switches to after the device accepts OEM mode;
        /// FlashFromRecoveryMode overwrites it with the rate read from the device.
        /// </summary>
        private int _oem_flash_speed;


        /// <summary>
        /// int.Parse throws on a non-numeric speed, so a bad value fails construction rather than a
        /// later flash.
        /// </summary>
        public FirmwareFlasher(string mediaConnectionString, bool forceFlashing, string oemFlashSpeed)
        {
            _mediaConnectionString = mediaConnectionString;
            _forceFlashing = forceFlashing;
            _oem_flash_speed = int.Parse(oemFlashSpeed);
        }

        /// <summary>
        /// Reads the value at address nmsId through _device, turns the bytes into a string and
        /// checks it against expectedResponse with PackageFile.MatchesAnyPattern; the reply is
        /// returned through response whether or not it matches. Read exceptions are not caught
        /// here, so callers decide whether to retry.
        /// </summary>
        private bool VerifyNmsResponse(string nmsId, string expectedResponse, out string errorMessage, out string response)
        {
            Log.Write(Log.LogSymbol.Info, "Verifying NMSID " + nmsId);
            errorMessage = "";
            response = "";
            // ReadDataByAddress writes errorMessage itself, so on a successful match the message
            // it left is what the caller sees.
            string reply = HexCodec.BytesToString(_device.ReadDataByAddress(nmsId, false, false, out errorMessage).ToArray());
            Log.Write(Log.LogSymbol.Info, "Response: '" + reply + "'. Expected response: '" + expectedResponse + "'");
            response = reply;
            if (!PackageFile.MatchesAnyPattern(reply, expectedResponse))
            {
                errorMessage = "Invalid response from device: " + reply + ". Expected response: " + expectedResponse;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Evaluates a boolean formula over step results, where | means or, * means and, ! means
        /// not and parentheses group; step ids are swapped for true or false and the text is handed
        /// to DataTable.Compute. Example: "A*(B|!C)" with A, B and C all true becomes roughly "
        /// true And ( true Or Not true ) ", which computes true. Any non-boolean result gives
        /// false.
        /// </summary>
        private bool EvaluateCondition(string condition, Dictionary<string, bool> results)
        {
            string expression;
            object value;
            // Padding with spaces, together with the spaces added around each operator, lets every
            // id be matched as a whole space-bounded token, so an id "A" is not replaced inside
            // "AB".
            expression = " " + condition + " ";
            expression = expression.Replace("(", " ( ");
            expression = expression.Replace(")", " ) ");
            expression = expression.Replace("|", " Or ");
            expression = expression.Replace("*", " And ");
            expression = expression.Replace("!", " Not ");
            foreach (KeyValuePair<string, bool> item in results)
            {
                string text;
                text = item.Value ? "true" : "false";
                // Replace is case-sensitive and matches only whole space-bounded tokens; an id
                // absent from results is left as text in the expression.
                expression = expression.Replace(" " + item.Key + " ", " " + text + " ");
            }
            value = new DataTable().Compute(expression, "");
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Runs one identification step chosen by step.protocol: NorviniaNMS performs GET, SET or
        /// POLL against an address on _device, Raw sends hex bytes over a fresh _media and requires
        /// an exact byte-for-byte reply, and Sleep pauses for step.request.data seconds. The return
        /// code reports transport or file-format problems, while success reports whether the device
        /// answered as expected; a GET with a mismatching reply returns EC_OK with success false.
        /// </summary>
        public ExitCode ExecuteProtocolRequest(IdentificationStep step, out string errorMessage, out bool success, string fileName)
        {
            int maxRetries;
            int retry;
            byte[] rawRequest;
            List<byte> rawResponse;
            byte[] expectedRaw;
            bool responseMatches;
            errorMessage = "";
            success = false;
            // Only exceptions count against this limit; a readable but wrong reply ends the loop
            // at once.
            maxRetries = 3;
            retry = 0;

            #region NorviniaNMS
            if (step.protocol == "NorviniaNMS")
            {
                // A subunit of "3" targets address "0.3"; an empty subunit targets "0.0".
                if (step.subunit != "")
                {
                    _device.To = new Address("0." + step.subunit);
                }
                else
                {
                    _device.To = new Address("0.0");
                }
                if (step.request.type == "GET")
                {
                    string reply;
                    try
                    {
                        _device.ConnectMedia(_mediaConnectionString);
                        Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                        return ExitCode.EC_SERIAL_PORT_OPEN;
                    }
                    reply = "";
                    while (retry < maxRetries)
                    {
                        try
                        {
                            // Setting retry to maxRetries ends the loop after one read that did
                            // not throw, whatever its result.
                            success = VerifyNmsResponse(step.request.id, step.response, out errorMessage, out reply);
                            retry = maxRetries;
                        }
                        catch (Exception ex)
                        {
                            // The connection stays open between attempts; only the read is
                            // repeated.
                            retry++;
                            if (retry >= maxRetries)
                            {
                                errorMessage = ex.Message;
                                _device.CloseConnection();
                                return ExitCode.EC_COMPATIBILITY;
                            }
                            Log.Write(Log.LogSymbol.Info, "Retry number " + retry);
                        }
                    }
                }
                else if (step.request.type == "SET")
                {
                    try
                    {
                        _device.ConnectMedia(_mediaConnectionString);
                        Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                        return ExitCode.EC_SERIAL_PORT_OPEN;
                    }
                    try
                    {
                        // The text in request.data is encoded as UTF-8 and passed as hex; a
                        // throwing write closes the connection and reports EC_COMPATIBILITY.
                        _device.WriteDataByAddress(step.request.id, HexCodec.Utf8ToHex(step.request.data), false);
                        retry = maxRetries;
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                        _device.CloseConnection();
                        return ExitCode.EC_COMPATIBILITY;
                    }
                }
                else if (step.request.type == "POLL")
                {
                    bool ready;
                    string pollReply;
                    int lastProgress;
                    int pollInterval;
                    int pollTimeout;
                    DateTime startTime;
                    ready = false;
                    Log.Write(Log.LogSymbol.Info, "NMS poll");
                    Console.WriteLine("--Waiting for device to be ready...");
                    pollReply = "";
                    lastProgress = -1;
                    // Defaults: poll every 3000 ms and, with a timeout of 0, wait without limit.
                    pollInterval = 3000;
                    pollTimeout = 0;
                    if (step.request.data != "")
                    {
                        Dictionary<string, string> parameters;
                        // The step data carries "interval" in seconds, multiplied to milliseconds,
                        // and "timeout" in seconds; a missing or non-numeric key throws, the
                        // exception is swallowed and the default stays, while interval=5 gives
                        // 5000 ms.
                        parameters = MediaFactory.ParseParameters(step.request.data);
                        try
                        {
                            pollInterval = 1000 * int.Parse(parameters["interval"]);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            pollTimeout = int.Parse(parameters["timeout"]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    startTime = DateTime.Now;
                    // Each pass reconnects, reads, and on a wrong reply closes and waits
                    // pollInterval, so the device may drop and reappear between polls without
                    // ending the loop; connection and read errors are swallowed and count as not
                    // ready.
                    while (ready == false)
                    {
                        pollReply = "";
                        try
                        {
                            try
                            {
                                _device.ConnectMedia(_mediaConnectionString);
                                Thread.Sleep(100);
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                ready = VerifyNmsResponse(step.request.id, step.response, out errorMessage, out pollReply);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        catch (Exception)
                        {
                            Log.Write(Log.LogSymbol.Info, "Poll exception");
                        }
                        if (ready == false)
                        {
                            Log.Write(Log.LogSymbol.Info, "Poll wrong reply");
                            if (pollReply != "")
                            {
                                byte progress;
                                // The first character of a non-matching reply is read as a
                                // progress percentage, and a summary line is printed only when it
                                // differs from the previous poll.
                                progress = Convert.ToByte(pollReply[0]);
                                if (progress != lastProgress)
                                {
                                    lastProgress = progress;
                                    Log.Summary("--Flashing " + fileName + " phase 2... " + progress.ToString() + "%");
                                }
                            }
                            _device.CloseConnection();
                            Thread.Sleep(pollInterval);
                        }
                        Log.Write(Log.LogSymbol.Debug, "Poll elapsed: " + DateTime.Now.Subtract(startTime).ToString());
                        // The timeout is checked only after the sleep, so with interval 5 and
                        // timeout 60 the loop can run up to about one interval past 60 seconds
                        // before giving up with EC_WRITE_FW.
                        if (pollTimeout > 0 && ready == false)
                        {
                            if (DateTime.Now.Subtract(startTime).TotalSeconds > pollTimeout)
                            {
                                errorMessage = "NMS Poll timeout";
                                return ExitCode.EC_WRITE_FW;
                            }
                        }
                    }
                    Log.Write(Log.LogSymbol.Info, "Poll done");
                    success = true;
                }
                else
                {
                    errorMessage = "Invalid PFF file: Unknown request type: " + step.request.type;
                    _device.CloseConnection();
                    return ExitCode.EC_INVALID_FW_FILE;
                }
                // Closes the _device connection for every NMS branch that reaches the end
                // normally.
                _device.CloseConnection();
            }
            #endregion
            #region Raw
            else if (step.protocol == "Raw")
            {
                // A new _media is created and opened for every Raw step, independent of _device.
                _media = MediaFactory.CreateMedia(_mediaConnectionString);
                _media.OpenConnection();
                rawRequest = HexCodec.HexToBytes(step.request.data);
                _media.WriteData(rawRequest, 0, Buffer.ByteLength(rawRequest));
                // The reply is whatever has arrived 100 ms after the write; bytes arriving later
                // are not collected and make the length differ from the expected one.
                Thread.Sleep(100);
                rawResponse = new List<byte>();
                while (_media.HasPendingInput())
                {
                    List<byte> chunk = new List<byte>();
                    _media.ReadBytes(chunk);
                    rawResponse.AddRange(chunk);
                }
                expectedRaw = HexCodec.HexToBytes(step.response);
                responseMatches = false;
                // Lengths must be equal and every byte must match, so an expected two-byte value
                // rejects a three-byte reply even when its first two bytes agree.
                if (rawResponse.Count == expectedRaw.Length)
                {
                    responseMatches = true;
                    for (int index = 0; index < rawResponse.Count; index++)
                    {
                        if (rawResponse[index] != expectedRaw[index])
                        {
                            responseMatches = false;
                        }
                    }
                }
                _media.CloseConnection();
                if (responseMatches == false)
                {
                    errorMessage = "Invalid response to Raw write";
                    return ExitCode.EC_COMPATIBILITY;
                }
                Log.Write(Log.LogSymbol.Info, "Correct response to raw write");
                success = true;
            }
            #endregion
            #region Sleep
            else if (step.protocol == "Sleep")
            {
                Log.Write(Log.LogSymbol.Info, "Sleeping for " + step.request.data + " seconds");
                // Seconds are converted to milliseconds; a non-numeric value throws out of this
                // method.
                Thread.Sleep(int.Parse(step.request.data) * 1000);
                success = true;
            }
            #endregion
            #region Undefined
            else
            {
                errorMessage = "Invalid PFF file: Unsupported protocol: " + step.protocol;
                return ExitCode.EC_INVALID_FW_FILE;
            }
            #endregion
            return ExitCode.EC_OK;
        }

        /// <summary>
        /// Runs every step in order, records each step's success under its id, then requires the
        /// condition formula over those results to be true. Force mode skips everything and returns
        /// EC_OK. A port-open failure aborts at once; any other non-OK code is recorded as false
        /// rather than stopping the run.
        /// </summary>
        public ExitCode IdentifyDevices(List<IdentificationStep> steps, string condition, out string errorMessage)
        {
            Dictionary<string, bool> results;
            errorMessage = "";
            if (_forceFlashing)
            {
                Console.WriteLine("NOTE: Force flashing mode is switched on!");
                Console.WriteLine("Usage of this mode is not recommended, since verification of compatibility of device's HW and FW file is not performed.");
                Console.WriteLine();
                return ExitCode.EC_OK;
            }
            results = new Dictionary<string, bool>();
            try
            {
                foreach (IdentificationStep step in steps)
                {
                    bool success;
                    ExitCode result;
                    // Each step overwrites errorMessage, so only the last step's message survives
                    // unless an exit below sets its own.
                    result = ExecuteProtocolRequest(step, out errorMessage, out success, "");
                    if (result == ExitCode.EC_SERIAL_PORT_OPEN)
                    {
                        return result;
                    }
                    if (result != ExitCode.EC_OK)
                    {
                        // Duplicate step ids make Dictionary.Add throw, which the catch below
                        // turns into EC_COMPATIBILITY.
                        results.Add(step.id, false);
                    }
                    else
                    {
                        results.Add(step.id, success);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Identification failed!");
                Console.WriteLine();
                if (!_forceFlashing)
                {
                    Console.WriteLine(ex.Message);
                    return ExitCode.EC_COMPATIBILITY;
                }
            }
            if (!EvaluateCondition(condition, results))
            {
                errorMessage = "Identification failed";
                return ExitCode.EC_COMPATIBILITY;
            }
            return ExitCode.EC_OK;
        }

        /// <summary>
        /// Flashes a device that _device cannot connect to: a successful ConnectMedia means the
        /// device is running normally, and the method refuses with EC_RECOVERY_NOT_NEEDED. It then
        /// reads the modem id and baud rate from the recovery interface, accepts the package only
        /// if the modem is SPL0020 and the package id is in a fixed list (unless forced), and runs
        /// the shared validate, OEM, erase and write sequence at the recovered speed.
        /// </summary>
        public ExitCode FlashFromRecoveryMode(string filePath, out string errorMessage)
        {
            ExitCode result = ExitCode.EC_OK;
            errorMessage = "";
            Console.WriteLine("--Trying to connect...");
            if (!File.Exists(filePath))
            {
                errorMessage = filePath + " can't be found";
                return ExitCode.EC_FW_FILE_MISSING;
            }
            // A failure to connect is the signal for recovery mode here, so the exception is
            // expected and swallowed.
            bool portFailed = false;
            try
            {
                _device.ConnectMedia(_mediaConnectionString);
                Thread.Sleep(100);
            }
            catch (Exception)
            {
                portFailed = true;
            }
            // Closed in both cases so the connection is released before TryReadRecoveryData uses
            // the same connection string.
            _device.CloseConnection();
            Thread.Sleep(100);
            if (!portFailed)
            {
                errorMessage = "Your device is not in recovery mode. Connect to the device first and run normal flashing process";
                return ExitCode.EC_RECOVERY_NOT_NEEDED;
            }
            string modemId;
            int flashSpeed;
            if (!_device.TryReadRecoveryData(_mediaConnectionString, out errorMessage, out modemId, out flashSpeed))
            {
                return ExitCode.EC_SERIAL_PORT_OPEN;
            }
            // EnterOemMode later switches to _oem_flash_speed, so the recovered rate replaces the
            // constructor's value for this call and later calls on the instance.
            _oem_flash_speed = flashSpeed;
            //открытие файла
            Log.Write(Log.LogSymbol.Info, "Loading file");
            string fileId;
            result = this.LoadFirmwareFile(filePath, out fileId);
            if (result != ExitCode.EC_OK)
            {
                errorMessage = "Failed to read file " + filePath;
                _dataStream.Close();
                return result;
            }

            bool compatible = false;
            // Any other modem id leaves compatible false, so only force mode lets it through.
            if (modemId == "SPL0020")
            {
                switch (fileId)
                {
                    case "FirmwarePkg:0_0_1":
                    case "FirmwarePkg:1_0_0":
                    case "FirmwarePkg:0_0_5":
                    case "FirmwarePkg:0_0_6":
                    case "FirmwarePkg:1_0_1":
                    case "FirmwarePkg:1_0_5":
                    case "FirmwarePkg:1_0_6":
                    case "FirmwarePkg:2_0_0":
                    case "FirmwarePkg:2_0_1":
                    case "FirmwarePkg:2_0_2":
                    case "FirmwarePkg:2_0_3":
                    case "FirmwarePkg:2_0_4":
                    case "FirmwarePkg:2_0_5":
                    case "FirmwarePkg:2_0_7":
                    case "FirmwarePkg:2_0_8":
                    case "FirmwarePkg:2_0_9":
                    case "FirmwarePkg:2_0_10":
                    case "FirmwarePkg:2_0_11":
                    case "FirmwarePkg:2_0_12":
                    case "FirmwarePkg:2_0_13":
                    case "FirmwarePkg:2_0_14":
                    case "FirmwarePkg:2_0_15":
                    case "FirmwarePkg:2_0_16":
                    case "FirmwarePkg:2_0_17":
                    case "FirmwarePkg:2_0_18":
                    case "FirmwarePkg:2_0_19":
                    case "FirmwarePkg:2_0_20":
                    case "FirmwarePkg:2_0_21":
                    case "FirmwarePkg:2_0_22":
                    case "FirmwarePkg:2_0_23":
                    case "FirmwarePkg:2_0_24":
                    case "FirmwarePkg:2_0_25":
                    case "FirmwarePkg:2_0_26":
                    case "FirmwarePkg:2_0_27":
                    case "FirmwarePkg:2_0_28":
                        compatible = true;
                        break;
                }
            }
            if (!compatible)
            {
                Log.Info("FWUpdater: Compatibility failed. Modem: " + modemId + ", FW file: " + fileId);

                Console.WriteLine("Firmware file is not compatible with this device!");
                Console.WriteLine("Modem: " + modemId + ", FW file: " + fileId);
                // In force mode the mismatch is only printed and flashing continues.
                if (!_forceFlashing)
                {
                    _dataStream.Close();
                    errorMessage = "Firmware file is not compatible with this device!";
                    return ExitCode.EC_COMPATIBILITY;
                }
            }

            result = this.CheckFirmwareChecksum();
            if (result != ExitCode.EC_OK)
            {
                errorMessage = "Invalid firmware file!";
                //если пакет неверный, закроем файл и выйдем
                _dataStream.Close();
                return result;
            }
            Log.Write(Log.LogSymbol.Info, "File is OK");
            //соединение по порту
            _media = MediaFactory.CreateMedia(_mediaConnectionString);
            // The port is set to the recovered speed before it opens, instead of the rate in the
            // connection string; SetBaudRate throws ArgumentException if the string has no
            // baud=digits part, and that exception is not caught here.
            SetBaudRate(flashSpeed);
            _media.OpenConnection();
            // The single OEM step sends the literal SLFLOEM and accepts any reply matching the
            // pattern "*H8_*".
            List<IdentificationStep> oemSteps = new List<IdentificationStep>();
            IdentificationStep oemStep;
            oemStep = default(IdentificationStep);
            oemStep.protocol = "NorviniaSLFlash";
            oemStep.request = new Request() { type = "SLFLOEM" };
            oemStep.response = "*H8_*";
            oemSteps.Add(oemStep);
            result = EnterOemMode(oemSteps, out errorMessage);
            if (result != ExitCode.EC_OK)
            {
                _dataStream.Close();
                _media.CloseConnection();
                return result;
            }
            // Erase and write rely on _dataStream from LoadFirmwareFile and on the OEM mode just
            // entered.
            if (!this.EraseFlashMemory())
            {
                _media.CloseConnection();
                _dataStream.Close();
                errorMessage = "Eraise failed!";
                return ExitCode.EC_ERASEFLASH;
            }
            // An empty fileName here means the progress lines show no file name.
            result = this.WriteFirmwareBlocks(out errorMessage, "");
            _dataStream.Close();
            _media.CloseConnection();
            return result;
        }

        /// <summary>
        /// Flashes a device reachable in its normal mode: it reads the firmware version string
        /// through _device, loads the package, and accepts it when the package id appears anywhere
        /// in that version string or, for modem SPL0020, when the id is in a short fixed list. The
        /// port is then reopened through _media at the connection string's own baud rate and the
        /// shared OEM, erase and write sequence runs, with EnterOemMode switching to
        /// _oem_flash_speed.
        /// </summary>
        public ExitCode FlashFromNormalMode(string filePath, out string errorMessage)
        {
            ExitCode result;
            ExitCode writeResult;
            result = ExitCode.EC_OK;
            errorMessage = "";
            Console.WriteLine("--Trying to connect...");
            //открытие файла
            if (!File.Exists(filePath))
            {
                errorMessage = filePath + " can't be found";
                return ExitCode.EC_FW_FILE_MISSING;
            }
            string modemVersion = string.Empty;
            string fileId;
            bool compatible;
            List<IdentificationStep> oemSteps;
            IdentificationStep oemStep;
            try
            {
                _device.ConnectMedia(_mediaConnectionString);
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return ExitCode.EC_SERIAL_PORT_OPEN;
            }
            Log.Info("Programming mode has been set");
            // Force mode is announced here but only takes effect at the version read and
            // compatibility check below.
            if (_forceFlashing)
            {
                Console.WriteLine("NOTE: Force flashing mode is switched on!");
                Console.WriteLine("Usage of this mode is not recommended, since verification of compatibility of device's HW and FW file is not performed.");
                Console.WriteLine();
            }
            Console.WriteLine("--Verifying the device...");
            try
            {
                modemVersion = _device.ReadVersionStringSafe();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Request of FW version ID failed!");
                Console.WriteLine();
                // In force mode modemVersion stays empty, so the compatibility check below fails
                // and is then overridden.
                if (!_forceFlashing)
                {
                    errorMessage = ex.Message;
                    return ExitCode.EC_COMPATIBILITY;
                }
            }
            finally
            {
                // The _device connection is released before _media opens the same port below.
                _device.CloseConnection();
            }
            Log.Write(Log.LogSymbol.Info, "Loading file");
            result = this.LoadFirmwareFile(filePath, out fileId);
            if (result != ExitCode.EC_OK)
            {
                errorMessage = "Failed to read file " + filePath;
                _dataStream.Close();
                return result;
            }

            compatible = false;
            // Substring test: a version string "XYZ FirmwarePkg:1_0_0 build" accepts package id
            // "FirmwarePkg:1_0_0"; an empty id never matches this way.
            if (!string.IsNullOrEmpty(fileId) && modemVersion.IndexOf(fileId) >= 0)
            {
                compatible = true;
            }
            else if (modemVersion == "SPL0020")
            {
                switch (fileId)
                {
                    case "SPL0020":
                    case "FirmwarePkg:0_0_1":
                    case "FirmwarePkg:1_0_0":
                    case "FirmwarePkg:1_0_1":
                        compatible = true;
                        break;
                }
            }
            if (!compatible)
            {
                Log.Info("FWUpdater: Compatibility failed. Modem: " + modemVersion + ", FW file: " + fileId);

                Console.WriteLine("Firmware file is not compatible with this device!");
                Console.WriteLine("Modem: " + modemVersion + ", FW file: " + fileId);
                if (!_forceFlashing)
                {
                    _dataStream.Close();
                    errorMessage = "Firmware file is not compatible with this device!";
                    return ExitCode.EC_COMPATIBILITY;
                }
            }
            result = this.CheckFirmwareChecksum();
            if (result != ExitCode.EC_OK)
            {
                errorMessage = "Invalid firmware file!";
                //если пакет неверный, закроем файл и выйдем
                _dataStream.Close();
                return result;
            }
            Log.Write(Log.LogSymbol.Info, "File is OK");
            //соединение по порту
            _media = MediaFactory.CreateMedia(_mediaConnectionString);
            // Unlike recovery mode, no SetBaudRate runs before opening, so the link starts at the
            // connection string's rate.
            _media.OpenConnection();
            oemSteps = new List<IdentificationStep>();
            oemStep = default(IdentificationStep);
            oemStep.protocol = "NorviniaSLFlash";
            oemStep.request = new Request() { type = "SLFLOEM" };
            oemStep.response = "*H8_*";
            oemSteps.Add(oemStep);
            result = EnterOemMode(oemSteps, out errorMessage);
            if (result != ExitCode.EC_OK)
            {
                _dataStream.Close();
                _media.CloseConnection();
                return result;
            }
            if (!this.EraseFlashMemory())
            {
                _media.CloseConnection();
                _dataStream.Close();
                errorMessage = "Eraise failed!";
                return ExitCode.EC_ERASEFLASH;
            }
            writeResult = this.WriteFirmwareBlocks(out errorMessage, "");
            _dataStream.Close();
            _media.CloseConnection();
            return writeResult;
        }

        /// <summary>
        /// Flashes using caller-supplied OEM steps and performs no compatibility check: it loads
        /// and validates the package, opens _media, puts the device into programming mode, then
        /// runs the steps through EnterOemMode before erasing and writing. An empty steps list
        /// returns EC_OK without touching the file or the device.
        /// </summary>
        public ExitCode FlashFirmwareFile(string filePath, List<IdentificationStep> steps, out string errorMessage, string fileName)
        {
            ExitCode result = ExitCode.EC_OK;
            errorMessage = "";
            if (steps.Count == 0)
            {
                return result;
            }
            //открытие файла
            if (!File.Exists(filePath))
            {
                errorMessage = filePath + " can't be found";
                return ExitCode.EC_FW_FILE_MISSING;
            }
            Log.Write(Log.LogSymbol.Info, "Loading file");
            string fileId;
            result = this.LoadFirmwareFile(filePath, out fileId);
            if (result != ExitCode.EC_OK)
            {
                errorMessage = "Failed to read file " + filePath;
                // LoadFirmwareFile has already closed _dataStream on failure.
                return result;
            }
            result = this.CheckFirmwareChecksum();
            if (result != ExitCode.EC_OK)
            {
                errorMessage = "Invalid firmware file!";
                //если пакет неверный, закроем файл и выйдем
                _dataStream.Close();
                return result;
            }
            Log.Write(Log.LogSymbol.Info, "File is OK");
            //соединение по порту
            _media = MediaFactory.CreateMedia(_mediaConnectionString);
            _media.OpenConnection();
            //попытка установки режима
            bool modeSet = _device.TrySetProgrammingMode(_media);
            if (modeSet == false)
            {
                _device.SendEscapeSequence(_media, 300);
                Thread.Sleep(1000);
                modeSet = _device.TrySetProgrammingMode(_media);
            }
            // The 2000 ms pause follows both outcomes, before the result is checked.
            Thread.Sleep(2000);
            //если режим не установлен, закроем порт и файл и выйдем
            if (modeSet == false)
            {
                errorMessage = "Can't set programming mode at " + _mediaConnectionString;
                _dataStream.Close();
                _media.CloseConnection();
                return ExitCode.EC_SERIAL_PORT_OPEN;
            }
            result = this.EnterOemMode(steps, out errorMessage);
            if (result != ExitCode.EC_OK)
            {
                _dataStream.Close();
                _media.CloseConnection();
                return result;
            }
            if (!this.EraseFlashMemory())
            {
                _media.CloseConnection();
                _dataStream.Close();
                errorMessage = "Eraise failed!";
                return ExitCode.EC_ERASEFLASH;
            }
            result = this.WriteFirmwareBlocks(out errorMessage, fileName);
            _dataStream.Close();
            _media.CloseConnection();
            return result;
        }

        /// <summary>
        /// Unpacks the protected, compressed package at filePath into a new MemoryStream held in
        /// _dataStream and returns its embedded file id. Any exception prints the message, closes
        /// the stream and gives EC_FILE_READ, so callers must not read _dataStream after a failure.
        /// </summary>
        private ExitCode LoadFirmwareFile(string filePath, out string fileId)
        {
            fileId = string.Empty;
            ExitCode result;
            FileProtector protector = new FileProtector();
            protector.SetUseFileId(true);
            protector.SetDataCompressed(true);
            protector.SetPassiveFileId(true);
            protector.SetCryptKey(HexCodec.HexToBytes(""));
            try
            {
                // A fresh stream per load; the previous one is not reused.
                _dataStream = new MemoryStream();
                protector.UnprotectToStream(filePath, ref _dataStream, true);
                fileId = protector.GetFileId();
                result = ExitCode.EC_OK;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                _dataStream.Close();
                return ExitCode.EC_FILE_READ;
            }
            return result;
        }
        /// <summary>
        /// Validates the unpacked image layout: the data before the last two bytes must be a whole
        /// number of 132-byte blocks, and those two bytes, read high byte first, must equal
        /// Checksum.Compute over the data. A 266-byte image has 264 data bytes, two blocks, and its
        /// checksum at offsets 264 and 265; a 200-byte image leaves 198 bytes, which is not a
        /// multiple of 132, and fails with EC_BLOCK_COUNT.
        /// </summary>
        private ExitCode CheckFirmwareChecksum()
        {
            ExitCode result;
            long length;
            ushort checksum;
            length = _dataStream.Length;
            //проверяем длину до CRC
            if (length < 2)
            {
                return ExitCode.EC_BLOCK_COUNT;
            }
            if ((length - 2) % ONE_SEND_BLOCK_LEN != 0)
            {
                return ExitCode.EC_BLOCK_COUNT;
            }
            //расчет CRC файла
            checksum = Checksum.Compute(_dataStream, 0, length - 2);
            // Position is set explicitly rather than relying on where Checksum.Compute left it;
            // afterwards the stream sits at its end, and WriteFirmwareBlocks rewinds it.
            _dataStream.Position = length - 2;
            // The two reads give the high and low bytes in that order; the ushort cast keeps 16
            // bits.
            if ((ushort)(_dataStream.ReadByte() << 8 | _dataStream.ReadByte()) != checksum)
            {
                return ExitCode.EC_FW_FILE_CRC;
            }
            result = ExitCode.EC_OK;
            return result;
        }

        /// <summary>
        /// Rewrites every baud=digits part of the stored connection string to the given rate and
        /// applies the result to the current _media, so baud=9600 with a rate of 115200 becomes
        /// baud=115200. A string without a baud part throws ArgumentException. The stored
        /// _mediaConnectionString is not changed, so later CreateMedia calls start at the original
        /// rate.
        /// </summary>
        private void SetBaudRate(int baudRate)
        {
            System.Text.RegularExpressions.Regex baudPattern;
            baudPattern = new System.Text.RegularExpressions.Regex("baud=\\d+");
            if (baudPattern.Match(_mediaConnectionString).Success)
            {
                string connectionString;
                connectionString = baudPattern.Replace(_mediaConnectionString, "baud=" + baudRate.ToString());
                _media.ApplyMediaConnectionString(connectionString);
            }
            else
            {
                throw new ArgumentException("Error in media connection string parameter");
            }
        }

        /// <summary>
        /// Sends each step's request text and checks the device's reply, then moves the link to
        /// _oem_flash_speed and confirms the new mode with two single-byte commands, each of which
        /// must be acknowledged within 300 ms. Every step must use protocol NorviniaSLFlash and a
        /// request type starting with SLFLOEM; the first bad step stops with EC_PREPARE_UPGRADE. An
        /// empty list skips straight to the speed change.
        /// </summary>
        private ExitCode EnterOemMode(List<IdentificationStep> steps, out string errorMessage)
        {
            ExitCode result;
            errorMessage = "";
            Log.Write(Log.LogSymbol.Info, "Go into OEM mode");
            foreach (IdentificationStep item in steps)
            {
                IdentificationStep step = item;
                Log.Write(Log.LogSymbol.Info, "Preparing...");
                string response;
                if (step.protocol == "NorviniaSLFlash" && step.request.type.StartsWith("SLFLOEM"))
                {
                    string request = step.request.type;
                    Log.Write(Log.LogSymbol.Info, "Sending " + request);
                    // The request type text itself is what is sent, as UTF-8.
                    SendText(request);
                }
                else
                {
                    Log.Write(Log.LogSymbol.Error, "Wrong parameters! Protocol=" + step.protocol + "  type=" + step.request.type);
                    errorMessage = "Prepare upgrade failed. Wrong parameters: Protocol=" + step.protocol + "  type=" + step.request.type;
                    return ExitCode.EC_PREPARE_UPGRADE;
                }
                Log.Write(Log.LogSymbol.Info, "Waiting for response...");
                response = string.Empty;
                // The reply is read only after a fixed 3000 ms wait, and collection stops as soon
                // as no more input is pending.
                Thread.Sleep(3000);
                while (_media.HasPendingInput())
                {
                    List<byte> chunk = new List<byte>();
                    _media.ReadBytes(chunk);
                    response += HexCodec.BytesToString(chunk.ToArray());
                }
                Log.Write(Log.LogSymbol.Info, "Response received: " + response + ". Expected response: " + step.response);
                if (!PackageFile.MatchesAnyPattern(response, step.response))
                {
                    Log.Write(Log.LogSymbol.Error, "Invalid response from device: " + response + ". Expected response: " + step.response);
                    errorMessage = "Invalid response from device: " + response + ". Expected response: " + step.response;
                    return ExitCode.EC_PREPARE_UPGRADE_START_RESP;
                }
                Log.Write(Log.LogSymbol.Info, "OEM mode has been set");
            }
            // The speed changes between two 150 ms pauses, and the probe bytes below are sent only
            // at the new speed.
            Thread.Sleep(150);
            Log.Write(Log.LogSymbol.Info, "Set boudrate to OEM flash speed and wait for 150ms");
            SetBaudRate(_oem_flash_speed);
            Thread.Sleep(150);
            Log.Write(Log.LogSymbol.Info, "Checking mode...");
            // Each stage failure has its own exit code, so callers can tell which byte went
            // unacknowledged.
            SendBytes(new byte[] { 0x05 }, 1);
            if (!WaitForAck(300))
            {
                errorMessage = "Checking of flash mode failed";
                return ExitCode.EC_PREPARE_UPGRADE_0x05_RESP;
            }
            Log.Write(Log.LogSymbol.Info, "Preparing for erase...");
            SendBytes(new byte[] { 0x48 }, 1);
            if (!WaitForAck(300))
            {
                errorMessage = "Preparing for erase failed";
                return ExitCode.EC_PREPARE_UPGRADE_0x48_RESP;
            }
            result = ExitCode.EC_OK;
            return result;
        }
        /// <summary>
        /// Erases flash region by region using the fixed table of region sizes, stopping once the
        /// running total covers the image length, then sends a final command and waits for its
        /// acknowledgement. Each region command is 4 bytes: two fixed bytes, the region index, and
        /// 0xA7 minus the index. For a 0x5000-byte image, regions 0 to 4 are erased, five of
        /// 0x1000, because the total reaches 0x5000 after the fifth; region 2 sends index 2 and
        /// 0xA5.
        /// </summary>
        public bool EraseFlashMemory()
        {
            uint[] blockSizes;
            byte[] command;
            uint erasedSize;
            blockSizes = new uint[]
                        {
                                0x1000,
                                0x1000,
                                0x1000,
                                0x1000,
                                0x1000,
                                0x1000,
                                0x1000,
                                0x1000,
                                0x8000,
                                0x10000,
                                0x10000,
                                0x10000,
                                0x10000,
                                0x10000,
                                0x10000,
                                0x10000,
                        };
            command = new byte[4];
            command[0x00] = 0x58;
            command[0x01] = 0x01;
            erasedSize = 0;
            Log.Write(Log.LogSymbol.Info, "Erasing...");
            // The loop also ends after the 16th entry, so an image larger than the table's
            // 0x80000-byte total erases all 16 regions and the final command is still sent.
            for (int block = 0; block < blockSizes.Length && erasedSize < _dataStream.Length; block++)
            {
                erasedSize += blockSizes[block];
                command[0x02] = (byte)block;
                command[0x03] = (byte)(0xA7 - block);
                SendBytes(command, 4);
                // Each region gets up to 3000 ms; the first missing acknowledgement returns false
                // without sending the final command.
                if (!WaitForAck(3000))
                {
                    return false;
                }
            }
            // The closing command reuses bytes 0 and 1 with index 0xFF and 0xA8.
            command[0x02] = 0xff;
            command[0x03] = 0xA8;
            SendBytes(command, 4);
            return WaitForAck(3000);
        }

        /// <summary>
        /// Opens _device, writes a fixed value to a fixed address and closes again; a connect
        /// failure gives EC_SERIAL_PORT_OPEN and a write failure EC_COMPATIBILITY. Nothing is read
        /// back, so EC_OK means only that the write did not throw.
        /// </summary>
        public ExitCode VerifyDeviceConnection()
        {
            try
            {
                _device.ConnectMedia(_mediaConnectionString);
                Thread.Sleep(100);
            }
            catch (Exception)
            {
                return ExitCode.EC_SERIAL_PORT_OPEN;
            }
            try
            {
                _device.WriteDataByAddress("1.3090", "\\01", false);
            }
            catch (Exception)
            {
                _device.CloseConnection();
                return ExitCode.EC_COMPATIBILITY;
            }
            _device.CloseConnection();
            return ExitCode.EC_OK;
        }

        /// <summary>
        /// Sends a one-byte start command, then every 132-byte block of _dataStream as a 134-byte
        /// packet, then a six-byte end command, requiring an acknowledgement within 3000 ms after
        /// each. The two trailing checksum bytes of the image are never sent; after the loop
        /// exactly two bytes must remain, which holds when CheckFirmwareChecksum passed first.
        /// Progress is printed as a percentage of the whole stream, only when the integer value
        /// changes.
        /// </summary>
        public ExitCode WriteFirmwareBlocks(out string errorMessage, string fileName)
        {
            byte[] startCommand;
            byte[] block;
            byte[] packet;
            byte[] endCommand;
            byte checksum = 80;
            startCommand = new byte[5];
            block = new byte[ONE_SEND_BLOCK_LEN];
            packet = new byte[ONE_SEND_BLOCK_LEN + 2];
            endCommand = new byte[] { 0x50, 0x55, 0xaa, 0x55, 0xaa, 0xb2 };
            startCommand[0] = (byte)'C';
            errorMessage = "";
            Log.Write(Log.LogSymbol.Info, "Flashing...");
            SendBytes(startCommand, 1);
            //ожидаем подтверждение начала записи
            if (!WaitForAck(3000))
            {
                errorMessage = "Write firmware failed";
                return ExitCode.EC_WRITE_SEQ_RESP;
            }
            // Rewinds because CheckFirmwareChecksum leaves the position at the end of the stream.
            _dataStream.Position = 0L;
            long dataLength = _dataStream.Length;
            long sentLength = 0;
            int percprev = -1;
            while (dataLength - sentLength >= ONE_SEND_BLOCK_LEN)
            {
                // With a 266-byte stream this prints 0% before the first block and 49% before the
                // second (132 of 266); 100% is never printed.
                int perc = (int)(100f * ((float)sentLength / (float)dataLength));
                if (perc != percprev)
                {
                    percprev = perc;
                    Log.Summary("--Flashing " + fileName + "... " + perc + "%");
                }
                // получаем блок данных из потока файла
                _dataStream.Read(block, 0, ONE_SEND_BLOCK_LEN);
                sentLength += ONE_SEND_BLOCK_LEN;
                //добавляем к блоку данных загловок
                packet[0] = 0x50;
                checksum = packet[0];
                int index = 1;
                foreach (byte value in block)
                {
                    packet[index] = value;
                    index++;
                    checksum += value;
                }
                // Inverting and adding one negates the byte sum, so all 134 packet bytes add up to
                // 0 modulo 256; header 0x50 with a block summing to 0x30 gives a sum of 0x80 and a
                // checksum of 0x80.
                checksum = (byte)(checksum ^ 0xFF);
                checksum++;
                packet[133] = checksum;
                //передаем блок в порт
                SendBytes(packet, ONE_SEND_BLOCK_LEN + 2);
                //ожидаем подтверждения блока
                if (!WaitForAck(3000))
                {
                    errorMessage = "Write firmware failed";
                    return ExitCode.EC_BLOCK_WRITE_RESP;
                }
            }
            // Any remainder other than the two checksum bytes returns EC_BLOCK_COUNT before the
            // end command is sent.
            if (dataLength - sentLength != 2)
            {
                errorMessage = "Write firmware failed. Invalid block count";
                return ExitCode.EC_BLOCK_COUNT;
            }
            Log.Write(Log.LogSymbol.Info, "End command sending...");
            SendBytes(endCommand, 6);
            if (!WaitForAck(3000))
            {
                errorMessage = "Write firmware failed. Invalid end response";
                return ExitCode.EC_END_RESP;
            }
            // Pauses 2000 ms after the acknowledged end command before returning.
            Thread.Sleep(2000);
            return ExitCode.EC_OK;
        }
        /// <summary>
        /// Polls _media one byte at a time until a byte of value 6 arrives or timeout milliseconds
        /// pass; any other byte is read and discarded, and the loop sleeps 1 ms when nothing is
        /// pending. The timeout counts from the call, so a stream of other bytes does not extend
        /// it.
        /// </summary>
        private bool WaitForAck(int timeout)
        {
            DateTime startTime;
            bool acknowledged;
            byte[] buffer;
            TimeSpan elapsed;
            startTime = DateTime.Now;
            acknowledged = false;
            buffer = new byte[1];
            do
            {
                if (_media.HasPendingInput())
                {
                    int num = _media.ReadData(buffer, 0, buffer.Length);
                    if (num == 1 && buffer[0] == 6)
                    {
                        acknowledged = true;
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
                if (acknowledged)
                {
                    break;
                }
                elapsed = DateTime.Now.Subtract(startTime);
            }
            while (elapsed.TotalMilliseconds < timeout);
            return acknowledged;
        }

        /// <summary>
        /// Writes the first count bytes of data to the current _media.
        /// </summary>
        private void SendBytes(byte[] data, int count)
        {
            _media.WriteData(data, 0, count);
        }

        /// <summary>
        /// Encodes text as UTF-8 and sends all of its bytes.
        /// </summary>
        private void SendText(string text)
        {
            byte[] data = HexCodec.GetUtf8Bytes(text);
            SendBytes(data, data.Length);
        }

    }
}
