/*
 * Tests the program's entry points and support classes by checking exit codes, console text,
 * setting lookups, trace output and version comparison. Start swaps Console.Out for a StringWriter
 * around one call and hands back what was written. Console.Out, environment variables and the
 * static Log listeners are shared by the whole process, which is why the assembly attribute turns
 * off parallel test runs.
 */
using System.Collections.Specialized;
using Calendar;
using CommandLine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flasher.Tests
{
    /// <summary>
    /// Runs the start with the console captured.
    /// </summary>
    public static class Start
    {
        /// <summary>
        /// Runs Program.Run with the given arguments and returns its exit code, with everything it
        /// printed in output.
        /// </summary>
        public static int Run(out string output, params string[] args)
        {
            return Capture(() => Program.Run(args), out output);
        }

        public static int Capture(Func<int> action, out string output)
        {
            // Kept so the real console can be put back after the call.
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return action();
            }
            finally
            {
                // Restoring in finally keeps later tests writing to the real console even when the
                // action throws.
                Console.SetOut(original);
                output = writer.ToString();
            }
        }
    }

    public class StartTests
    {
        [Fact]
        public void UserCheckRefusesHereWithTheNote()
        {
            string output;
            int code = Start.Capture(() => Program.Main(new[] { "-h" }), out output);
            // Main with -h must return 10 and print the refusal note instead of help, while Run
            // with -h returns 9 in the next test.
            Assert.Equal(10, code);
            Assert.Contains("Use of this software is not allowed", output);
            Assert.DoesNotContain("Help:", output);
        }

        [Fact]
        public void HelpListsEverySwitch()
        {
            string output;
            Assert.Equal(9, Start.Run(out output, "-h"));
            // GetValue(null) reads each field's static value, so every name in Core.ArgumentNames
            // must appear in the help as "--name or -".
            foreach (var field in typeof(Core.ArgumentNames).GetFields())
                Assert.Contains("--" + field.GetValue(null) + " or -", output);
        }

        [Fact]
        public void BadArgumentsEndWithCode8()
        {
            string output;
            Assert.Equal(8, Start.Run(out output, "--cmd", "bogus", "--fwfile", "x.bin", "---exit"));
            Assert.Contains("Illegal value for cmd", output);
            // Dropping only fwfile still ends with code 8, and the message names the missing
            // parameter.
            Assert.Equal(8, Start.Run(out output, "--cmd", "get", "---exit"));
            Assert.Contains("Required parameter fwfile is missing", output);
        }

        [Fact]
        public void EnvironmentVariableOverridesTheCommandLine()
        {
            SettingsLoader settings = new SettingsLoader();
            settings.LoadFromCollection(new NameValueCollection { { "outdir", "cli" } });
            Assert.Equal("cli", settings.GetValue("outdir", "default"));
            // With env_outdir set, the same lookup returns "env" instead of the loaded "cli", so
            // the variable wins.
            Environment.SetEnvironmentVariable("env_outdir", "env");
            try
            {
                Assert.Equal("env", settings.GetValue("outdir", "default"));
            }
            finally
            {
                // Cleared in finally so the variable cannot leak into other tests in this process.
                Environment.SetEnvironmentVariable("env_outdir", null);
            }
        }

        [Fact]
        public void TheTraceReachesItsFileAndWritersUpToClose()
        {
            string dir = Path.Combine(Path.GetTempPath(), "flasher-log-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                // the job's log file, with a lowercase o (default file) in the filter
                string log = Path.Combine(dir, "run.log"), output;
                // The job itself fails with code 1, and the assertion below shows that code was
                // also written to the log file.
                Assert.Equal(1, Start.Run(out output, "--cmd", "get", "--fwfile", Path.Combine(dir, "x.pff"), "--id", "x", "--logfile", log, "--tracefilter", "allo", "---exit"));
                Assert.Contains("Exit code 1", File.ReadAllText(log));

                // a listener on a writer, and one on a file with a listener name
                var text = new StringWriter();
                Log.AddTraceListener(new FileTraceListener(text));
                Log.AddTraceListener(new FileTraceListener(Path.Combine(dir, "named.log"), "named"));
                Log.Enable("all!");
                Log.Info("queued just before Close");
                // The assertions run after Close, so they check that a message logged just before
                // Close has reached both listeners by the time Close returns.
                Log.Close();
                Assert.Contains("queued just before Close", text.ToString());
                Assert.Contains("queued just before Close", File.ReadAllText(Path.Combine(dir, "named.log")));
            }
            finally
            {
                // Recursive delete also removes run.log and named.log.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void VersionsCompareByValue()
        {
            bool firstIsBigger;
            // "02" and "2" count as the same part, so the parts compare as numbers rather than
            // text; firstIsBigger is not checked.
            Assert.Equal(VersionDiffKind.IDENTICAL, SoftwareVersion.CompareVersions("1.02.3", "1.2.3", out firstIsBigger));
        }

        [Fact]
        public void ConfigFileChainIsReadAfreshOnEachLoad()
        {
            string file = Path.Combine(Path.GetTempPath(), "flasher_chain_" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, "{\"outdir\": \"fromfile\"}");
            try
            {
                SettingsLoader settings = new SettingsLoader();
                // Names the JSON file as the next source to load, so outdir is found there and
                // GetLocation reports the file's path.
                settings.LoadFromCollection(new NameValueCollection { { "__FlexSettingsNextLocation", file } });
                settings.TakeFirstOccurrence = false; // the next lookup reloads the chain
                Assert.Equal(file, settings.GetLocation("outdir"));
                Assert.Equal("fromfile", settings.GetValue("outdir", ""));
                // Loading a collection without the chain key leaves outdir undefined, so values
                // from the earlier load do not carry over.
                settings.LoadFromCollection(new NameValueCollection { { "cmd", "get" } });
                Assert.False(settings.IsSettingDefined("outdir"));
                // a redirect to a file that isn't there loads nothing
                settings.LoadFromCollection(new NameValueCollection { { "__FlexSettingsRedirect", file + ".missing" } });
                // The earlier "cmd" value is gone as well, so the lookup falls back to "default".
                Assert.Equal("default", settings.GetValue("cmd", "default"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
