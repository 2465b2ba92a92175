/*
 * Runs the command-line flasher. Main applies the user check and hands the arguments to Run, which
 * registers the switches, parses them into settings, sets up tracing and runs one job. RunJob
 * picks one of four jobs: writing a package attachment to a file, flashing in recovery mode,
 * flashing each matching product of a .pff package, or flashing a single firmware file in normal
 * mode. Each job reports an ExitCode and an error message, which Run prints before optionally
 * waiting for Enter. The log is closed on every exit from Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calendar;
using Core;

namespace CommandLine
{
    /// <summary>
    /// The start: the user check, then the switches, the settings, logging and the chosen job.
    /// </summary>
    public static class Program
    {
        public const string CMD_FLASH = "flash";
        public const string CMD_RECOVERY = "recovery";
        public const string CMD_GET = "get";

        /// <summary>
        /// Keeps RegisterSwitches from adding the same switches twice when Run is called more than
        /// once.
        /// </summary>
        private static bool _switchesRegistered = false;

        public static int Main(string[] args)
        {
            // A refused user gets the note text and EC_COMPATIBILITY, and the arguments are never
            // parsed.
            if (!DomainChecker.IsNorviniaUser())
            {
                Console.WriteLine(UserTexts.GetUserText("DrmNote"));
                return (int)ExitCode.EC_COMPATIBILITY;
            }
            return Run(args);
        }

        /// <summary>
        /// Everything behind the user check: parses the arguments, runs the job and returns its
        /// exit code.
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                RegisterSwitches();
                Argumentlist info;
                try
                {
                    // A false result returns EC_HELP. Parse errors arrive as ArgumentException,
                    // whose message is printed before EC_WRONG_ARGUMENTS is returned.
                    if (!ArgumentParser.TryParseArguments(args, out info))
                        return (int)ExitCode.EC_HELP;
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine(ex.Message);
                    return (int)ExitCode.EC_WRONG_ARGUMENTS;
                }
                SettingsLoader settings = new SettingsLoader();
                settings.LoadFromCollection(info.GetArguments());

                // Setting falls back to the registered default, so the filter is "all" when the
                // switch is absent.
                string filter = Setting(settings, ArgumentNames.TRACE_FILTER);
                // Trace mode appends "C!" after the filter letters before they go to Log.
                if (settings.GetBool(ArgumentNames.TRACE_MODE, false))
                    filter += "C!";
                Log.SetTraceTarget(filter, "Flasher", Setting(settings, ArgumentNames.LOG_FILE));

                string errorMessage;
                // RunJob assigns errorMessage on every path; an empty message prints nothing.
                ExitCode result = RunJob(settings, out errorMessage);
                if (!string.IsNullOrEmpty(errorMessage))
                    Console.WriteLine(errorMessage);
                Log.Info("Exit code " + (int)result + " " + result);

                // Unless the quit switch is given, the console waits for Enter, so an unattended
                // run must pass it to finish.
                if (!settings.GetBool(ArgumentNames.EXIT_APP_IMMEDIATELY, false))
                {
                    Console.WriteLine("Press Enter to exit");
                    Console.ReadLine();
                }
                return (int)result;
            }
            finally
            {
                // Runs on every return, including the early ones for the help and bad-argument
                // results, and when an exception escapes.
                Log.Close();
            }
        }

        private static void RegisterSwitches()
        {
            if (_switchesRegistered)
                return;
            _switchesRegistered = true;
            // The arguments are the long name, the one-letter short form, a flag set only for the
            // firmware file, a list of allowed values (given only for the job switch), the default
            // that Setting falls back to, and the help text.
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.FW_FILE_NAME, "f", true, null, "", "Firmware file, or firmware package (.pff)"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.CONNECTION, "c", false, null, "", "Modem connection, e.g. serial:port=COM3,baud=38400 or sockettcp:ip=127.0.0.1,port=5555,baud=38400"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.CMD, "m", false, new List<string> { CMD_FLASH, CMD_RECOVERY, CMD_GET }, CMD_FLASH, "Job: flash, flash in recovery mode, or get an attachment from a package"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.SELECTOR, "s", false, null, "", "Flash only the package's products that have this selector"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.FORCE_FLASHING, "o", false, null, "false", "Flash without the compatibility checks (not recommended)"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.OEM_FLASH_SPEED, "b", false, null, "115200", "Baud rate for writing the flash"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.EXTRACT_FILE_ID, "i", false, null, "", "Attachment id to get from the package"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.EXTRACT_DIR, "d", false, null, ".", "Folder for the attachment"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.EXTRACT_FILENAME, "n", false, null, "original", "Attachment file name: original, id, or a name"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.LOG_FILE, "l", false, null, "", "Write the trace to this file"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.TRACE_MODE, "t", false, null, "false", "Trace to the console"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.TRACE_FILTER, "r", false, null, "all", "Trace filter letters (see Log)"));
            ArgumentParser.RegisterSwitch(new SwitchDefinition(ArgumentNames.EXIT_APP_IMMEDIATELY, "q", false, null, "false", "Exit without waiting for Enter"));
        }

        private static string Setting(SettingsLoader settings, string name)
        {
            // A value missing from the settings falls back to the switch's registered default, so
            // EXTRACT_DIR gives "." when it is not passed.
            return settings.GetValue(name, ArgumentParser.GetDefaultValue(name));
        }

        private static ExitCode RunJob(SettingsLoader settings, out string errorMessage)
        {
            string fwFile = Setting(settings, ArgumentNames.FW_FILE_NAME);
            string cmd = Setting(settings, ArgumentNames.CMD);
            // The get job needs no modem, so it returns before a FirmwareFlasher is built.
            if (cmd == CMD_GET)
                return GetFromPackage(settings, fwFile, out errorMessage);

            FirmwareFlasher flasher = new FirmwareFlasher(Setting(settings, ArgumentNames.CONNECTION),
                settings.GetBool(ArgumentNames.FORCE_FLASHING, false), Setting(settings, ArgumentNames.OEM_FLASH_SPEED));
            // Recovery mode takes the firmware file as is, whatever its extension.
            if (cmd == CMD_RECOVERY)
                return flasher.FlashFromRecoveryMode(fwFile, out errorMessage);
            // The extension check ignores case, so "FW.PFF" is flashed as a package; any other
            // file goes to normal-mode flashing.
            if (Path.GetExtension(fwFile).ToLower() == ".pff")
                return FlashPackage(flasher, fwFile, Setting(settings, ArgumentNames.SELECTOR), out errorMessage);
            return flasher.FlashFromNormalMode(fwFile, out errorMessage);
        }

        /// <summary>
        /// Loads the package and checks its checksum and version.
        /// </summary>
        private static ExitCode LoadPackage(PackageFile package, string fwFile, out string errorMessage)
        {
            errorMessage = "";
            // A missing file fails early with its own exit code, before any parsing.
            if (!File.Exists(fwFile))
            {
                errorMessage = fwFile + " can't be found";
                return ExitCode.EC_FW_FILE_MISSING;
            }
            bool validChecksum;
            // A load exception and a wrong checksum both give EC_INVALID_FW_FILE, each with its
            // own message.
            try
            {
                package.LoadAndVerify(fwFile, out validChecksum);
            }
            catch (Exception ex)
            {
                errorMessage = "Invalid PFF file: " + ex.Message;
                return ExitCode.EC_INVALID_FW_FILE;
            }
            if (!validChecksum)
            {
                errorMessage = "Invalid PFF file: wrong checksum";
                return ExitCode.EC_INVALID_FW_FILE;
            }
            return ExitCode.EC_OK;
        }

        /// <summary>
        /// Writes one attachment of a package to a file.
        /// </summary>
        private static ExitCode GetFromPackage(SettingsLoader settings, string fwFile, out string errorMessage)
        {
            PackageFile package = new PackageFile();
            ExitCode result = LoadPackage(package, fwFile, out errorMessage);
            if (result != ExitCode.EC_OK)
                return result;
            string id = Setting(settings, ArgumentNames.EXTRACT_FILE_ID);
            try
            {
                // Each product returned for the id is printed with its attachment; then the result
                // of DecryptAttachment for the same id is printed.
                foreach (ProductDescriptor product in package.ReadProductsFiltered(id, true, Setting(settings, ArgumentNames.EXTRACT_DIR), Setting(settings, ArgumentNames.EXTRACT_FILENAME), "original"))
                    Console.WriteLine("Written " + product.attachment);
                Console.WriteLine("File id: " + package.DecryptAttachment(id));
            }
            catch (Exception ex)
            {
                // Any failure while writing or decrypting is reported as an invalid package,
                // carrying the exception message.
                errorMessage = ex.Message;
                return ExitCode.EC_INVALID_FW_FILE;
            }
            return ExitCode.EC_OK;
        }

        /// <summary>
        /// Flashes each product of the package that the modem identifies as, with its pre-run and
        /// post-run steps.
        /// </summary>
        private static ExitCode FlashPackage(FirmwareFlasher flasher, string fwFile, string selector, out string errorMessage)
        {
            PackageFile package = new PackageFile();
            ExitCode result = LoadPackage(package, fwFile, out errorMessage);
            if (result != ExitCode.EC_OK)
                return result;
            // A new folder name on each run keeps separate runs apart; the finally block deletes
            // the folder and everything written into it.
            string tempDir = Path.Combine(Path.GetTempPath(), "flasher_" + Guid.NewGuid().ToString("N"));
            try
            {
                List<ProductDescriptor> products;
                try
                {
                    // An unknown selector is refused before any product is read.
                    if (selector != "" && !package.GetAvailableSelectors().Contains(selector))
                    {
                        errorMessage = "Unknown selector " + selector;
                        return ExitCode.EC_WRONG_ARGUMENTS;
                    }
                    // Products are read with tempDir as their target folder, which the finally
                    // block later removes.
                    products = package.ReadProducts(true, tempDir);
                }
                catch (Exception ex)
                {
                    errorMessage = "Invalid PFF file: " + ex.Message;
                    return ExitCode.EC_INVALID_FW_FILE;
                }
                bool identified = false;
                foreach (ProductDescriptor product in products)
                {
                    // selectors is split on commas and matched exactly, so "a" does not match
                    // "ab", and a space after a comma becomes part of the entry.
                    if (selector != "" && !new List<string>(product.selectors.Split(',')).Contains(selector))
                        continue;
                    Console.WriteLine("--Identifying " + product.productName + "...");
                    result = flasher.IdentifyDevices(product.identificationMethods, product.expression, out errorMessage);
                    // A failure to open the serial port ends the whole job at once; any other
                    // identification failure moves on to the next product.
                    if (result == ExitCode.EC_SERIAL_PORT_OPEN)
                        return result;
                    if (result != ExitCode.EC_OK)
                        continue;
                    identified = true;
                    // Pre-run steps, the firmware write and post-run steps run in that order, each
                    // only if the previous one returned EC_OK. The first failure ends the job, and
                    // any later products are not flashed.
                    result = RunSteps(flasher, product.prerun, product.productName, out errorMessage);
                    if (result == ExitCode.EC_OK)
                        result = flasher.FlashFirmwareFile(product.attachment, product.inittransfer, out errorMessage, product.productName);
                    if (result == ExitCode.EC_OK)
                        result = RunSteps(flasher, product.postrun, product.productName, out errorMessage);
                    if (result != ExitCode.EC_OK)
                        return result;
                }
                // If every product was skipped, by selector or by failed identification, the job
                // fails with EC_COMPATIBILITY.
                if (!identified)
                {
                    errorMessage = "No product of the package was identified on the device";
                    return ExitCode.EC_COMPATIBILITY;
                }
                // Clears any message left by a failed identification of a product that was
                // skipped.
                errorMessage = "";
                return ExitCode.EC_OK;
            }
            finally
            {
                // Runs on every return, including early errors; the folder may not exist if
                // nothing was written to it.
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
        }

        private static ExitCode RunSteps(FirmwareFlasher flasher, List<IdentificationStep> steps, string productName, out string errorMessage)
        {
            errorMessage = "";
            foreach (IdentificationStep step in steps)
            {
                bool success;
                // Only the exit code decides whether the next step runs. An empty list returns
                // EC_OK with an empty message.
                ExitCode result = flasher.ExecuteProtocolRequest(step, out errorMessage, out success, productName);
                if (result != ExitCode.EC_OK)
                    return result;
            }
            return ExitCode.EC_OK;
        }
    }
}
