/*
 * Turns command-line arguments into a name-value collection and then into an Argumentlist,
 * checking them against switches registered in shared static lists. ParseArgumentList does the
 * tokenising. TryParseArgumentsWithName then renames registered short names to long names, prints
 * help or version or calls the info callback, and returns false in those cases. After that it
 * throws when a required switch is missing or a value is not in its allowed list. Switches must be
 * registered before TryParseArguments runs, because validation reads only what is in
 * switchCollection when it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace CommandLine
{
    using Calendar;

    public class ArgumentParser
    {
        /// <summary>
        /// Process-wide registry shared by every caller. Entries are never removed, and their order
        /// is the order used by help output.
        /// </summary>
        private static List<SwitchDefinition> switchCollection = new List<SwitchDefinition>();
        private static List<string> shortNames = new List<string>();
        private static StatusCallback _infoCallBack = null;
        /// <summary>
        /// Used only by ParseKeyValues. \w allows one word character after a single dash, or
        /// several after a double dash.
        /// </summary>
        static Regex keyShort = new Regex(@"^-(?<key>\w)$");
        static Regex keyLong = new Regex(@"^--(?<key>\w+)$");

        //
        // Init default help
        //
        static ArgumentParser()
        {
            // Registering these first reserves the short names h and v, so a later switch using
            // either one throws.
            RegisterSwitch(new SwitchDefinition("help", "h", false, null, "", "Shows this help"));
            RegisterSwitch(new SwitchDefinition("version", "v", false, null, "", "Displays version number"));
        }

		/// <summary>
		/// Builds the list without renaming short names, printing help or validating.
		/// </summary>
		public static Argumentlist ParseArguments(string[] args)
		{
			Argumentlist info = new Argumentlist();
			NameValueCollection arguments = ParseArgumentArray(args);
			info.ConvertFrom(arguments);
			return info;
		}

		public static Argumentlist ParseArgumentsWithName(string programArguments, string[] args)
		{
			Argumentlist info = new Argumentlist(programArguments);
			NameValueCollection arguments = ParseArgumentArray(args);
			info.ConvertFrom(arguments);
			return info;
		}

		public static Argumentlist CreateArguments()
		{
			Argumentlist info = new Argumentlist();
			NameValueCollection arguments = new NameValueCollection();
			info.ConvertFrom(arguments);
			return info;
		}

		public static void SetInfoCallback(StatusCallback cb)
		{
			_infoCallBack = cb;
		}

		//
		// Arguments
		//
		public static void RegisterSwitch(SwitchDefinition arg)
		{
			// Short names may have at most one character, and each must be unique. An empty short
			// name is allowed once.
			if (arg.ShortName.Length > 1) { throw new ArgumentException("ArgumentHandler: Short name should contain one letter only!"); }
			if (shortNames.Contains(arg.ShortName))
			{
				throw new ArgumentException("ArgumentHandler: Parameter with short name " + arg.ShortName + " already exists");
			}
			shortNames.Add(arg.ShortName);
			switchCollection.Add(arg);
		}

		public static string GetDefaultValue(string name)
		{
			foreach (SwitchDefinition arg in switchCollection)
            {
                // The match is exact and case-sensitive. An unknown name returns an empty string.
                if (string.Compare(arg.LongName, name) == 0)
                {
                    return arg.DefaultValue;
                }
            }
            return String.Empty;
        }
		//
		// Parse args and verify it
		//
		public static bool TryParseArguments(string[] args, out Argumentlist info)
		{
			return TryParseArgumentsWithName(null, args, out info);
		}

		public static bool TryParseArgumentsWithName(string programArguments, string[] args, out Argumentlist info)
        {
            NameValueCollection nvc = ParseArgumentArray(args);
            // A key equal to a registered short name is added again under its long name and then
            // removed. For example, with a switch named port and p, "p=80" becomes "port=80".
            foreach (string argkey in nvc.AllKeys)
            {
                foreach (SwitchDefinition arg in switchCollection)
                {
                    if (string.Compare(argkey, arg.ShortName) == 0)
                    {
                        string val = nvc[argkey];
                        nvc.Add(arg.LongName, val);
                        nvc.Remove(arg.ShortName);
                        break;
                    }
                }
            }
            info = new Argumentlist(programArguments);
            info.ConvertFrom(nvc);
            nvc = info.GetArguments();
            // Help, version and info end parsing with false before validation, so required
            // switches are not enforced when one of them is given.
            if (nvc["help"] != null)
            {
                PrintHelp(false);
                return false;
            }
            // This key prints help with hidden switches included.
            if (nvc["help123satel"] != null)
            {
                PrintHelp(true);
                return false;
            }
			if (nvc["version"] != null)
            {
                PrintVersion();
                return false;
            }

			// The info value goes to the callback only if one was set with SetInfoCallback.
			// Without a callback, parsing continues normally.
			if (nvc["info"] != null && _infoCallBack != null)
			{
				_infoCallBack(nvc["info"]);
				return false;
			}

			// verify validity of attributes
			foreach (SwitchDefinition arg in switchCollection)
			{
				// if required is set make sure it is present
				if (arg.Required == true && nvc[arg.LongName] == null)
				{
					throw new ArgumentException("Required parameter " + arg.LongName + " is missing");
				}

				// check to see if a switch is part of the value option
				string cur = String.Empty;
				// A null values list accepts any value, and so does an empty or absent value.
				if (arg.values != null)
				{
					if (nvc[arg.LongName] != null) cur = nvc[arg.LongName];
					if (!String.IsNullOrEmpty(cur) && !arg.values.Contains(cur))
					{
						throw new ArgumentException("Illegal value for " + arg.LongName + " !");
					}
				}
            }
            
			return true;
		}

        public static void PrintVersion()
        {
            // Prints the four-part assembly version, such as v.1.2.3.4.
            string versionString = Assembly.GetExecutingAssembly()
                                        .GetName()
                                        .Version
                                        .ToString(4);
            Console.WriteLine("v." + versionString);
        }

        public static void PrintHelp(bool showHidden)
        {
            Console.WriteLine("Help:");
            foreach (SwitchDefinition arg in switchCollection)
            {
                // Hidden switches are listed only when showHidden is true.
                if (showHidden == true || (showHidden == false && arg.Hidden == false))
                {
                    Console.Write("--{0} or -{1} ", arg.LongName, arg.ShortName);
                    if (arg.values != null)
                    {
                        int m = 0;
                        // Allowed values are printed inside angle brackets and separated by bars,
                        // so the values x and y give <"x"|"y">.
                        foreach (string s in arg.values)
                        {
                            if (m == 0) Console.Write("<");
                            Console.Write("\"{0}\"", s);
                            m++;
                            if (m == arg.values.Count)
                            {
                                Console.Write(">");
                            }
                            else
                            {
                                Console.Write("|");
                            }
                        }
                    }
                    if (arg.Required == true)
                    {
                        Console.WriteLine("");
                        Console.Write("\tRequired parameter");
                    }
                    Console.WriteLine("");
                    Console.WriteLine("\t" + arg.Description);
                    if (String.IsNullOrEmpty(arg.DefaultValue) == false)
                    {
                        Console.WriteLine("\tThe default is \"{0}\"", arg.DefaultValue);
                    }
                    Console.WriteLine("");
                }
            }
        }


        //
        // Convert string[] to NameValueCollection
        //
        public static NameValueCollection ParseArgumentArray(string[] args)
        {
            return ParseArgumentList(new List<string>(args));
        }

        /// <summary>
        /// Only arguments matching -k or --key become keys. The next argument becomes the value
        /// unless it is also a key, and then the value is empty. Other arguments are skipped. For
        /// example, -p 80 --v gives p=80 and v="".
        /// </summary>
        public static NameValueCollection ParseKeyValues(List<string> args)
        {
            NameValueCollection nvc = new NameValueCollection();
            for (int index = 0; index < args.Count; ++index)
            {
                string key = string.Empty;
                string val = string.Empty;

                Match keyShortMatch = keyShort.Match(args[index]);
                Match keyLongMatch = keyLong.Match(args[index]);

                if (keyShortMatch.Success)
                {
                    key = keyShortMatch.Groups["key"].Value;
                }
                else if (keyLongMatch.Success)
                {
                    key = keyLongMatch.Groups["key"].Value;
                }

                if (!string.IsNullOrEmpty(key))
                {
                    if (index + 1 < args.Count)
                    {
                        keyShortMatch = keyShort.Match(args[index + 1]);
                        keyLongMatch = keyLong.Match(args[index + 1]);

                        if (!keyShortMatch.Success && !keyLongMatch.Success)
                        {
                            val = args[index + 1];
                            index++;
                        }
                    }
                    nvc.Add(key, val);
                }
            }
            return nvc;
        }

		public static void SetOrAddValue(NameValueCollection nvc, string key, string value)
		{
			// Replacing an existing entry stops NameValueCollection.Add from joining repeated keys
			// with commas, so the last value wins.
			if (nvc[key] != null)
			{
				nvc[key] = value;
			}
			else
			{
				nvc.Add(key, value);
			}
		}

        /// <summary>
        /// Values are collected under type as a comma-separated list, e.g. a then b gives "a,b".
        /// </summary>
        public static void AppendValue(NameValueCollection nvc, string key, string type, string value)
        {
            if (nvc[type] != null)
            {
                nvc[type] += "," + value;
            }
            else
            {
                nvc.Add(type, value);
            }
        }
        //
        // Convert string[] to NameValueCollection
        // 
        public static NameValueCollection ParseArgumentList(List<string> args)
        {
            // Each argument is stored as the value of the key before it, read through lastkey, so
            // a key is recorded only when another argument follows it. For example, --Port 80
            // gives port=80. After -k the key is lowercased, after ..k its case is kept, and after
            // --[k each following value is appended. So --[tags a --[tags b gives tags=a,b.
            NameValueCollection nvc = new NameValueCollection();

            string lastkey = "";
            string nextkey = "";
            foreach (string arg in args)
            {
                nextkey = arg;
                if (nextkey == null) { nextkey=""; }
                // -h and -v are rewritten first, so they take the help and version branch and do
                // not swallow the next argument.
                if (nextkey == "-h") nextkey = "--help";
                if (nextkey == "-v") nextkey = "--version";

                if ((nextkey.StartsWith("--help")) || (nextkey.StartsWith("--version")))
                {
                    // The key is whatever follows the two dashes, with value true. Clearing both
                    // keys means the previous key gets no value and the next argument is not read
                    // as a value.
                    SetOrAddValue(nvc, nextkey.Substring(2), "true");
                    nextkey = "";  // consumed, ignore
                    lastkey = "";
                }
                else if (nextkey.StartsWith("---["))
                {
                    // ---[k appends true under the lowercased key k. Clearing lastkey keeps this
                    // flag from being read as a value.
                    AppendValue(nvc, nextkey, nextkey.Substring(4).ToLower(), "true");
                    nextkey = "";  // consumed, ignore
                    lastkey = "";
                }
                else if (nextkey.StartsWith("---"))
                {
                    // ---k sets k to true as a flag with no value, and the case of k is kept.
                    SetOrAddValue(nvc, arg.Substring(3), "true");
                    nextkey = "";  // consumed, ignore
                    lastkey = "";
                }


                if (lastkey.StartsWith("--["))
                {
                    AppendValue(nvc, lastkey, lastkey.Substring(3).ToLower(), arg);
                }
                else if (lastkey.StartsWith("--"))
                {
                    SetOrAddValue(nvc, lastkey.Substring(2).ToLower(), nextkey);
                }
                else if (lastkey.StartsWith("-"))
                {
                    SetOrAddValue(nvc, lastkey.Substring(1).ToLower(), nextkey);
                }
                else if (lastkey.StartsWith(".."))
                {
                    SetOrAddValue(nvc, lastkey.Substring(2), nextkey);
                }
                // A flag sets nextkey to empty, so lastkey becomes empty and the next argument is
                // not taken as a value.
                lastkey = nextkey;
            }
            return nvc;
        }
    }
}

namespace Calendar
{
    using System.Collections.Generic;

    /// <summary>
    /// Describes one switch. Hidden is not set by the constructor, so it stays false unless it is
    /// assigned. A null values list allows any value.
    /// </summary>
    public class SwitchDefinition
    {
        public string LongName;
        public string ShortName;
        public string DefaultValue;
        public bool Required;
        public string Description;
        public List<string> values;
        public bool Hidden;
        public SwitchDefinition(string long_name, string short_name, bool required, List<string> _values, string default_value, string description)
        {
            LongName = long_name;
            ShortName = short_name;
            Required = required;
            DefaultValue = default_value;
            Description = description;
            values = _values;
        }
    }
}
