/*
 * Loads application settings into one NameValueCollection and answers typed lookups over it. The
 * settings can come from a command-line collection, a JSON or classic XML configuration file, or a
 * default file found by probing. Each load stores a starting collection. ReadSettings then follows
 * __FlexSettingsRedirect keys to replace that collection, follows __FlexSettingsNextLocation keys
 * to chain up to three more files, and merges them. A parallel collection records where each key
 * came from. Lookups call EnsureLoaded whenever the read-done flag is clear, so changing the merge
 * policy or the section descriptor forces a full reread. Values pass through placeholder
 * expansion, and env_-prefixed environment variables can override them. UserTexts separately holds
 * resource strings that are read once per process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Reflection;
using Calendar;

namespace CommandLine
{
    public class SettingsLoader
    {
        private const string APPSETTINGS_SECTION_NAME = "appSettings";
        private const string REDIRECT_SETTING_NAME = "__FlexSettingsRedirect";
        private const string NEXT_LOCATION_SETTING_NAME = "__FlexSettingsNextLocation";
        private const string TAKE_FIRST_SETTING_NAME = "__FlexSettingsTakeFirstOccurrence";
        /// <summary>
        /// Caps both the redirect hops in ResolveRedirects and the chained files in
        /// ReadNextLocations; each loop counts down from this value.
        /// </summary>
        private const int MAX_DEPTH_OF_REDIRECTION = 3;
        private const string BUILDINFOFILE = "buildinfo.json";

        /// <summary>
        /// When non-empty, this name replaces default probing whenever a load is asked to read an
        /// empty location.
        /// </summary>
        private string _cfgOverrideDefaultConfigName = "";
        /// <summary>
        /// Merge policy: true keeps a key's value from the earliest collection in the chain, false
        /// lets later files overwrite it. A file's __FlexSettingsTakeFirstOccurrence key can change
        /// this field during a read, and the change stays for later loads.
        /// </summary>
        private bool _takeFirstOccurrence = true;

        private string _fileConfigLocation = string.Empty;
        private string _webConfigLocation = string.Empty;
        /// <summary>
        /// The collection the chain starts from: the caller's collection, or the file read by
        /// LoadFromFile. ResolveRedirects copies it, so a reread sees it unchanged.
        /// </summary>
        private NameValueCollection _firstCollection;
        /// <summary>
        /// The merged result of the last read. It is null when the start could not be read or a
        /// redirect pointed to a web location; then every lookup falls back to its default.
        /// </summary>
        private NameValueCollection _settingsCollection;
        /// <summary>
        /// Maps each merged key to where its value came from: "CLI" or the path of the file that
        /// supplied it.
        /// </summary>
        private NameValueCollection _settingsLocations;
        /// <summary>
        /// The caller's collection, kept so that a useprofile key given there picks the profile in
        /// any JSON file read later.
        /// </summary>
        private NameValueCollection _initialCollection;
        /// <summary>
        /// Parallel lists filled by ReadNextLocations: the location collection at index i describes
        /// the settings collection at index i.
        /// </summary>
        private List<NameValueCollection> _listOfNextSettings = new List<NameValueCollection>(MAX_DEPTH_OF_REDIRECTION);
        private List<NameValueCollection> _listOfNextLocations = new List<NameValueCollection>(MAX_DEPTH_OF_REDIRECTION);
        /// <summary>
        /// Cleared by the setters and set at the end of ReadSettings. Every lookup that sees it
        /// false rereads the whole chain first.
        /// </summary>
        private bool _isSettingsReadDone = false;
        /// <summary>
        /// Defaults to Local, so a loader that was never given a source reads the default
        /// configuration file on its first lookup.
        /// </summary>
        private ConfigLocationKind _configLocation = ConfigLocationKind.Local;
        private SectionDescriptor _settingsDescription = new SectionDescriptor();
        /// <summary>
        /// The path last read, or "CLI". Redirect and next-location targets are compared with it,
        /// so a file that points at itself ends the loop.
        /// </summary>
        private string _currentLocation = string.Empty;
        private bool _helpRequested = false;
        private bool _versionRequested = false;


        /// <summary>
        /// Selects what LoadSettingsChain rereads: the stored starting collection or the file.
        /// </summary>
        private enum ConfigLocationKind
        {
            FromCollection = 0,
            Local = 1
        }
        public SettingsLoader()
        {

        }

        /// <summary>
        /// Passing true reads at once from an empty path, which triggers default probing; false
        /// leaves loading to the first lookup.
        /// </summary>
        public SettingsLoader(bool readFromDefaultFile)
        {
            if (readFromDefaultFile)
                LoadFromFile(string.Empty);
        }

        /// <summary>
        /// Only stores the name. The first lookup loads from an empty path, and
        /// getFileNameValueCollection then reads this name instead of probing.
        /// </summary>
        public SettingsLoader(string overrideDefaultConfigName)
        {
            this._cfgOverrideDefaultConfigName = overrideDefaultConfigName;
        }

        public string OverrideConfigName
        {
            get { return _cfgOverrideDefaultConfigName; }
            set { _cfgOverrideDefaultConfigName = value; }
        }

        /// <summary>
        /// The setter clears the read-done flag only when the value actually changes, so the next
        /// lookup rereads the chain under the new policy.
        /// </summary>
        public bool TakeFirstOccurrence
        {
            get { return _takeFirstOccurrence; }
            set
            {
                if (value != _takeFirstOccurrence) {
                    _takeFirstOccurrence = value;
                    _isSettingsReadDone = false;
                }
            }
        }

        /// <summary>
        /// Always clears the read-done flag, even when the same descriptor is assigned again.
        /// </summary>
        public SectionDescriptor SettingsDescriptor
        {
            get { return _settingsDescription; }
            set
            {
                _settingsDescription = value;
                _isSettingsReadDone = false;
            }
        }

        /// <summary>
        /// Returns a fresh copy, so edits to it do not reach the loader. The getter does not load
        /// on its own, so the copy is empty until a load or a lookup has run.
        /// </summary>
        public NameValueCollection Settings
        {
            get
            {
                NameValueCollection nvc = new NameValueCollection();
                if (_settingsCollection != null) { 
                    nvc.Add(_settingsCollection);
                }

                return nvc;
            }
        }

        /// <summary>
        /// Copy of the key-to-source map, with the same rules as Settings: it does not trigger a
        /// load, and an empty copy means nothing was read.
        /// </summary>
        public NameValueCollection Locations
        {
            get
            {
                NameValueCollection nvc = new NameValueCollection();
                if (_settingsLocations != null) { 
                    nvc.Add(_settingsLocations);
                }

                return nvc;
            }
        }

        public bool IsHelpRequested()
        {
            return _helpRequested;
        }

        public bool IsVersionRequested()
        {
            return _versionRequested;
        }

        /// <summary>
        /// Read settings from NameValueCollection
        /// </summary>
        /// <param name="nvc"></param>
        /// <param name="settingsDescr"></param>
        /// <param name="takeFirstOccurrence"></param>
        public void LoadFromCollection(NameValueCollection nvc, SectionDescriptor settingsDescr, bool takeFirstOccurrence)
        {
            _initialCollection = nvc;
            this._takeFirstOccurrence = takeFirstOccurrence;
            this._settingsDescription = settingsDescr;
            _configLocation = ConfigLocationKind.FromCollection;
            _firstCollection = nvc;
            _settingsLocations = new NameValueCollection();
            // A key named help or version raises its flag whatever its value is. Every incoming
            // key is recorded with location "CLI" before the chain is read.
            foreach (string asetting in nvc.AllKeys)
            {
                if (asetting == "help")
                    _helpRequested = true;
                if (asetting == "version")
                    _versionRequested = true;
                _settingsLocations.Add(asetting, "CLI");
            }

            // With no next-location key, ReadSettings still chains the default configuration file.
            // File values therefore fill keys the command line lacks, or override them when
            // take-first is off.
            ReadSettings();
        }

        public void LoadFromCollection(NameValueCollection nvc, bool takeFirstOccurrence)
        {
            LoadFromCollection(nvc, _settingsDescription, takeFirstOccurrence);
        }

        public void LoadFromCollection(NameValueCollection nvc, SectionDescriptor settingsDescr)
        {
            LoadFromCollection(nvc, settingsDescr, _takeFirstOccurrence);
        }

        public void LoadFromCollection(NameValueCollection nvc)
        {
            LoadFromCollection(nvc, _settingsDescription, _takeFirstOccurrence);
        }

        /// <summary>
        /// An empty path means default probing. A missing or unreadable file leaves the starting
        /// collection null, so every lookup then returns its default.
        /// </summary>
        public void LoadFromFile(string fileConfigLocation, SectionDescriptor settingsDescr, bool takeFirstOccurrence)
        {
            this._takeFirstOccurrence = takeFirstOccurrence;
            this._settingsDescription = settingsDescr;
            this._fileConfigLocation = fileConfigLocation;
            _configLocation = ConfigLocationKind.Local;
            this._firstCollection = getFileNameValueCollection(settingsDescr, fileConfigLocation, out _settingsLocations);


            ReadSettings();
        }

        /// <summary>
        /// Read configuration from file.
        /// </summary>
        /// <param name="fileConfigLocation"></param>
        /// <param name="takeFirstOccurrence"></param>
        public void LoadFromFile(string fileConfigLocation, bool takeFirstOccurrence)
        {
            LoadFromFile(fileConfigLocation, _settingsDescription, takeFirstOccurrence);
        }

        public void LoadFromFile(string fileConfigLocation, SectionDescriptor settingsDescr)
        {
            LoadFromFile(fileConfigLocation, settingsDescr, _takeFirstOccurrence);
        }

        public void LoadFromFile(string fileConfigLocation)
        {
            LoadFromFile(fileConfigLocation, _settingsDescription, _takeFirstOccurrence);
        }

        /// <summary>
        /// Checks setting key and value pair exits
        /// </summary>
        /// <param name="setting">setting key for pair</param>
        /// <returns>true if there is setting for setting key</returns>
        public bool IsSettingDefined(string setting)
        {
            return HasSettingKey(setting);
        }

        /// <summary>
        /// Checks if any of given key exists
        /// </summary>
        /// <param name="settings">Comma separated list of settingkeys</param>
        /// <returns></returns>
        public bool HasAnySetting(string settings)
        {
            bool res = false;
            // Splits on commas and trims each name: "cwd, workdir" checks "cwd" and "workdir".
            // Every name is checked, and any single hit makes the result true.
            foreach (string setting in settings.Split(new char[] { ',' }))
            {
                if (HasSettingKey(setting.Trim()))
                    res = true;
            }

            return res;
        }

        /// <summary>
        /// Loads on demand. A key counts as present if an env_-prefixed environment variable of
        /// that name exists, or if the merged collection holds a non-null value. With no merged
        /// collection, even a set environment variable is not counted.
        /// </summary>
        public bool HasSettingKey(string setting)
        {
            if (!_isSettingsReadDone)
                EnsureLoaded();

            // CLI
            if (_settingsCollection != null)
            {
                if (Environment.GetEnvironmentVariable(ENV_VARIABLE_PREFIX + setting) != null)
                    return true;

                if (_settingsCollection[setting] != null)
                    return true;
            }


            return false;
        }

        public string ExpandPlaceholders(string valueOfSetting)
        {


            // Tokens are replaced literally and in this order. "{!cr!}" cannot match inside
            // "{!crlf!}" because "!}" must follow "cr", so each form expands as written.
            valueOfSetting = valueOfSetting.Replace("{!sp!}", " ");
            valueOfSetting = valueOfSetting.Replace("{!spc!}", " ");
            valueOfSetting = valueOfSetting.Replace("{!space!}", " ");
            valueOfSetting = valueOfSetting.Replace("{!q!}", "\"");
            valueOfSetting = valueOfSetting.Replace("{!quot!}", "\"");
            valueOfSetting = valueOfSetting.Replace("{!quote!}", "\"");
            valueOfSetting = valueOfSetting.Replace("{!sq!}", "'");
            valueOfSetting = valueOfSetting.Replace("{!squot!}", "'");
            valueOfSetting = valueOfSetting.Replace("{!squote!}", "'");
            valueOfSetting = valueOfSetting.Replace("{!fws!}", "/");
            valueOfSetting = valueOfSetting.Replace("{!bws!}", "\\");
            valueOfSetting = valueOfSetting.Replace("{!and!}", "&");
            valueOfSetting = valueOfSetting.Replace("{!amp!}", "&");
            valueOfSetting = valueOfSetting.Replace("{!or!}", "|");
            valueOfSetting = valueOfSetting.Replace("{!equ!}", "=");
            valueOfSetting = valueOfSetting.Replace("{!cr!}", "\r");
            valueOfSetting = valueOfSetting.Replace("{!lf!}", "\n");
            valueOfSetting = valueOfSetting.Replace("{!crlf!}", "\r\n");
            valueOfSetting = valueOfSetting.Replace("{!br!}", "<br>");
            valueOfSetting = valueOfSetting.Replace("{!b0!}", "<b>");            
            valueOfSetting = valueOfSetting.Replace("{!b1!}", "</b>");
            valueOfSetting = valueOfSetting.Replace("{les}", "<");
            valueOfSetting = valueOfSetting.Replace("{!les!}", "<");
            valueOfSetting = valueOfSetting.Replace("{!less!}", "<");
            valueOfSetting = valueOfSetting.Replace("{!lt!}", "<");
            valueOfSetting = valueOfSetting.Replace("{!gt!}", ">");
            valueOfSetting = valueOfSetting.Replace("{!grt!}", ">");
            valueOfSetting = valueOfSetting.Replace("{grt}", ">");
            valueOfSetting = valueOfSetting.Replace("{!greater!}", ">");
            // Bracket shorthand: "{(b(}" becomes "<b>".
            valueOfSetting = valueOfSetting.Replace("{(", "<");
            valueOfSetting = valueOfSetting.Replace("(}", ">");
            valueOfSetting = valueOfSetting.Replace("{!tab!}", "\t");
            valueOfSetting = valueOfSetting.Replace("{!vtab!}", "\v");
            valueOfSetting = valueOfSetting.Replace("{!ff!}", "\f");
            valueOfSetting = valueOfSetting.Replace("{!stx!}", "\u0002");
            valueOfSetting = valueOfSetting.Replace("{!etx!}", "\u0003");


            try
            {
                // A failure anywhere in this block skips the rest of the block, but replacements
                // already made to the value are kept.
                string progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string commonProgFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                valueOfSetting = valueOfSetting.Replace("%COMMONPROGRAMFILES%", commonProgFiles);
                valueOfSetting = valueOfSetting.Replace("#COMMONPROGRAMFILES#", commonProgFiles);

                valueOfSetting = valueOfSetting.Replace("%PROGRAMDATA%", progData);
                valueOfSetting = valueOfSetting.Replace("#PROGRAMDATA#", progData);

                valueOfSetting = valueOfSetting.Replace("%PROGRAMFILES%", progFiles);
                valueOfSetting = valueOfSetting.Replace("#PROGRAMFILES#", progFiles);

                // The process name comes from the processname setting, and a non-empty
                // env_processname variable overrides it. GetSetting may itself trigger the first
                // load.
                string pname = this.GetSetting("processname", "");
                string pnameOverride = Environment.GetEnvironmentVariable("env_processname");
                if (pnameOverride != null && pnameOverride.Length > 0)
                    pname = pnameOverride;


                // Looked up only when the token occurs. The looked-up value goes through
                // ResolveSetting and so through this same expansion.
                if (valueOfSetting.IndexOf("{program_data_path}") > -1)
                {
                    string pdp = this.GetValue("program_data_path", ".");
                    valueOfSetting = valueOfSetting.Replace("{program_data_path}", pdp);
                }

                if (pname.Length > 0 && valueOfSetting.IndexOf("{process") >= 0)
                {
                    // Example: for pname "svc_east", {processbasename} becomes "svc",
                    // {processname} becomes "svceast" and {process_name} stays "svc_east". With no
                    // underscore after the first character, {processbasename} is left as it is.
                    if (pname.IndexOf('_') > 0)
                        valueOfSetting = valueOfSetting.Replace("{processbasename}", pname.Split(new char[] { '_' })[0]);

                    valueOfSetting = valueOfSetting.Replace("{processname}", pname.Replace("_", ""));
                    valueOfSetting = valueOfSetting.Replace("{process_name}", pname);
                }

                if (valueOfSetting.IndexOf("%PROCESSNAME%") >= 0 && pname.Length > 0)
                    valueOfSetting = valueOfSetting.Replace("%PROCESSNAME%", pname);



                // Uses the directory of the running process's main module file.
                if (valueOfSetting.IndexOf("%EXEDIR%") >= 0)
                {
                    string exedir     = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    exedir = Path.Combine("", exedir);
                    if (exedir.Length > 0)
                        valueOfSetting = valueOfSetting.Replace("%EXEDIR%", exedir);
                }



                // The working directory is taken from the cwd setting, then workdir, normalized,
                // and finally the process's current directory. After substitution the whole value
                // is normalized as a path.
                if (valueOfSetting.IndexOf("%CWD%") >= 0)
                {
                    string currentWorkingDir = "";
                    currentWorkingDir = GetValue("cwd", "");
                    if (currentWorkingDir.Length == 0)
                    {
                        currentWorkingDir = GetValue("workdir", "");
                    }
                    currentWorkingDir = EnvironmentInfo.NormalizePath(currentWorkingDir);

                    if (currentWorkingDir.Length == 0)
                    {
                        currentWorkingDir = Directory.GetCurrentDirectory();
                    }
                    if (currentWorkingDir.Length > 0)
                    {
                        valueOfSetting = valueOfSetting.Replace("%CWD%", currentWorkingDir);
                        valueOfSetting = EnvironmentInfo.NormalizePath(valueOfSetting);
                    }
                }
            }
            catch (Exception ex)
            { }

            // Kept in its own try, so %APPDATA% is still replaced when the block above failed part
            // way.
            try
            {
                string appDat = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                valueOfSetting = valueOfSetting.Replace("%APPDATA%", appDat);
            }
            catch (Exception ex)
            { }

            return valueOfSetting;


        }

        public bool SetSetting(string setting, string value)
        {
            return TrySetSetting(setting, value);
        }

        /// <summary>
        /// Returns false and stores nothing when no merged collection exists. Values written here
        /// live only in the merged collection and are lost when the chain is reread.
        /// </summary>
        public bool TrySetSetting(string setting, string value)
        {
            if (_settingsCollection != null)
            {
                // Unlike LoadFromCollection, help and version are raised only for the value
                // "true", in any letter case.
                if (setting == "help" && value.ToLower() == "true")
                    _helpRequested = true;
                if (setting == "version" && value.ToLower() == "true")
                    _versionRequested = true;


                // IsSettingDefined may trigger a reload first. A key that counts as defined only
                // through an env_ variable is written through the indexer, which adds it.
                if (!IsSettingDefined(setting))
                {
                    _settingsCollection.Add(setting, value);
                }
                else
                {
                    _settingsCollection[setting] = value;
                }
                return true;
            }
            return false;
        }

        public string GetSetting(string setting, string defaultValue)
        {
            return GetSettingOrDefault(setting, defaultValue);
        }

        /// <summary>
        /// Unlike ResolveSetting, returns the stored string as is, without placeholder expansion
        /// and without taking the env_ value.
        /// </summary>
        public string GetSettingOrDefault(string setting, string defaultValue)
        {
            if (HasSettingKey(setting) && _settingsCollection != null)
                return _settingsCollection[setting];


            return defaultValue;
        }

        public string GetValue(string setting, string defaultValueIfNotSet)
        {
            return ResolveSetting(setting, defaultValueIfNotSet);
        }

        /// <summary>
        /// A name containing "|" lists alternatives tried left to right. For "cwd|workdir", cwd is
        /// used if defined, otherwise workdir if defined.
        /// </summary>
        public string ResolveSetting(string setting, string defaultValueIfNotSet)
        {
            string firstSetting = setting;
            if (!_isSettingsReadDone)
                EnsureLoaded();
            if (firstSetting.IndexOf("|") >= 0)
            {
                bool hit = false;
                string[] choices = firstSetting.Split(new char[] { '|' });

                for (int i = 0; i < choices.Length && !hit; i++)
                {
                    if (IsSettingDefined(choices[i]) && !hit)
                    {
                        hit = true;
                        firstSetting = choices[i];
                    }

                }
                if (!hit)
                    setting = choices[0];
            }

            // Precedence is env_ variable, then stored value, then default. The stored value is
            // expanded, and the final value is expanded again, so defaults and environment values
            // get placeholders replaced as well.
            string value = defaultValueIfNotSet;
            // CLI
            if (_settingsCollection != null)
            {
                string valueFromSettings = _settingsCollection[firstSetting];
                if (valueFromSettings != null)
                {
                    value = ExpandPlaceholders(valueFromSettings);
                }
                string s = Environment.GetEnvironmentVariable(ENV_VARIABLE_PREFIX + firstSetting);
                if (s != null)
                {
                    value = s;
                }
            }
            value = ExpandPlaceholders(value);


            // A value starting with "@@" names a file whose whole text becomes the value;
            // expansion has already run, so "@@%APPDATA%\key.txt" works. If the file does not
            // exist, the value keeps its "@@" prefix.
            if (value.IndexOf("@@") == 0 && File.Exists(value.Substring(2)))
                value = File.ReadAllText(value.Substring(2));

            return value;
        }

        public string GetSettingOrNull(string setting)
        {
            // Returning null lets callers tell an unset key from one set to an empty string.
            if (!IsSettingDefined(setting))
                return null;
            return GetValue(setting, "");
        }

        public List<string> SettingKeys()
        {
            List<string> settingsKeyList = new List<string>();

            // Needs a merged collection to exist; this method neither loads nor checks for null.
            foreach (string k in _settingsCollection)
            {
                settingsKeyList.Add(k);
            }

            return settingsKeyList;
        }

        public bool GetBool(string setting, bool defaultValueIfNotSet)
        {
            return ParseBool(setting, defaultValueIfNotSet);
        }

        public bool ParseBool(string setting, bool defaultValueIfNotSet)
        {

            // The default's text, "True" or "False", is passed through as the fallback, so an
            // unset key parses to the default. If parsing fails, the default is returned directly.
            bool valueAsBool = defaultValueIfNotSet;
            if (HexCodec.ParseBooleanWord(ResolveSetting(setting, defaultValueIfNotSet.ToString()), out valueAsBool))
                return valueAsBool;

            return defaultValueIfNotSet;
        }

        public string ChooseByFlag(string setting, string valueToReturnIfFalse, string valueToReturnIfTrue)
        {

            // A key that is unset or cannot be parsed counts as false.
            if (ParseBool(setting, false)) return valueToReturnIfTrue;
            return valueToReturnIfFalse;

        }

        public int GetInt(string setting, int defaultValueIfNotSet)
        {
            return ParseInt(setting, defaultValueIfNotSet);
        }

        public int ParseInt(string setting, int defaultValueIfNotSet)
        {

            // Same pattern as ParseBool: an unset key parses the default's text, and a parse
            // failure returns the default.
            int valueAsint = defaultValueIfNotSet;
            if (HexCodec.TryParseInt(ResolveSetting(setting, defaultValueIfNotSet.ToString()), out valueAsint))
                return valueAsint;

            return defaultValueIfNotSet;
        }

        public string GetLocation(string setting)
        {
            if (!_isSettingsReadDone)
                EnsureLoaded();
            string result = string.Empty;

            // A missing key gives null from the indexer. If the locations collection is null, the
            // exception is caught and the result stays an empty string.
            try
            {
                result = this._settingsLocations[setting];
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        public void EnsureLoaded()
        {
            this.LoadSettingsChain();
        }

        /// <summary>
        /// For a collection source, this rereads from the stored starting collection without asking
        /// the caller again. For a file source, LoadFromFile reads the file from disk again, using
        /// the current descriptor and policy.
        /// </summary>
        public void LoadSettingsChain()
        {
            switch (_configLocation)
            {
                case ConfigLocationKind.FromCollection:

                    ReadSettings();
                    break;
                case ConfigLocationKind.Local:
                    LoadFromFile(_fileConfigLocation);
                    break;
            }
        }

        #region FlexSettings

        private void ReadSettings()
        {
            // A reload reads the chain again from its start, so the chained collections of an
            // earlier load are dropped first.
            _listOfNextSettings.Clear();
            _listOfNextLocations.Clear();
            // For a collection source, redirect and next-location targets are compared with "CLI".
            // For a file source, the read has already set _currentLocation to the path.
            if (_configLocation == ConfigLocationKind.FromCollection)
                _currentLocation = "CLI";
            // A redirect can replace the locations collection as well, with the one built for the
            // redirect target.
            _settingsCollection = ResolveRedirects(_firstCollection, ref _settingsLocations);
            if (_settingsCollection != null)
            {
                // Applied before merging, so the take-first key is not kept as a setting and its
                // value governs the merge below.
                ApplyTakeFirstSetting(ref _settingsCollection);
                string nextLocation = string.Empty;

                // The next-location key is removed so it does not appear among the settings.
                if (!string.IsNullOrEmpty(_settingsCollection[NEXT_LOCATION_SETTING_NAME]))
                {
                    nextLocation = _settingsCollection[NEXT_LOCATION_SETTING_NAME];
                    _settingsCollection.Remove(NEXT_LOCATION_SETTING_NAME);

                    ReadNextLocations(nextLocation);
                }
                else if (_configLocation == ConfigLocationKind.FromCollection)
                {
                    // Reading on with an empty location, which differs from "CLI", resolves the
                    // default configuration file. A file source with no next-location key chains
                    // nothing.
                    _currentLocation = "CLI";

                    ReadNextLocations(nextLocation);
                }

                // Merge example: the first collection holds port=1, and the next file holds port=2
                // and host=x. host is always added. port stays 1 under take-first; otherwise it
                // becomes 2 and its location switches to that file.
                int nextIndex = 0;
                foreach (NameValueCollection _settings in _listOfNextSettings)
                {
                    foreach (string currentSettingKey in _settings.AllKeys)
                    {
                        if (_settingsCollection[currentSettingKey] != null)
                        {
                            if (!_takeFirstOccurrence)
                            {
                                _settingsCollection.Set(currentSettingKey, _settings[currentSettingKey]);
                                _settingsLocations.Set(currentSettingKey, _listOfNextLocations[nextIndex][currentSettingKey]);
                            }
                        }
                        else
                        {
                            _settingsCollection.Add(currentSettingKey, _settings[currentSettingKey]);
                            _settingsLocations.Set(currentSettingKey, _listOfNextLocations[nextIndex][currentSettingKey]);
                        }

                    }
                    nextIndex++;
                }
            }
            // Set even when nothing could be read, so a failed read is not retried until a setter
            // clears the flag or a load method runs again.
            _isSettingsReadDone = true;
        }

        /// <summary>
        /// Any string starting with "http" counts as a web location, so both the http and https
        /// schemes match.
        /// </summary>
        private static bool IsWebLocation(string str)
        {
            bool res = false;

            if (str.StartsWith("http"))
                res = true;

            return res;
        }

        /// <summary>
        /// Check redirect attribute of settings nvc. If redirection is found, the settings will be read from redirected location
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="defaultSettingLocations"></param>
        /// <returns></returns>
        private NameValueCollection ResolveRedirects(NameValueCollection settings, ref NameValueCollection defaultSettingLocations)
        {
            NameValueCollection returnNVC = null;

            if (settings != null)
            {
                // Works on a copy, so the stored starting collection keeps its redirect key and
                // every reread follows it again.
                returnNVC = new NameValueCollection(settings);
                int depthCounter = MAX_DEPTH_OF_REDIRECTION;
                string currentLocation = string.Empty;
                // After three hops the loop stops, even if the last collection still has a
                // redirect key; that key then stays in the result.
                while (returnNVC != null && !string.IsNullOrEmpty(returnNVC[REDIRECT_SETTING_NAME]) && depthCounter > 0)
                {
                    depthCounter--;
                    currentLocation = returnNVC[REDIRECT_SETTING_NAME];
                    // A redirect naming the location just read counts as settled: its key is
                    // removed and the loop ends. Otherwise the target file replaces the collection
                    // and its locations entirely, and nothing from the redirecting collection
                    // survives.
                    if (string.Compare(currentLocation, _currentLocation) != 0)
                    {
                        // A web target aborts the whole read with a null result.
                        if (IsWebLocation(currentLocation))
                            return null;

                        // A target that cannot be read yields null, which ends the loop with a
                        // null result.
                        returnNVC = getFileNameValueCollection(_settingsDescription, currentLocation, out defaultSettingLocations);
                    }
                    else
                    {
                        returnNVC.Remove(REDIRECT_SETTING_NAME);
                    }

                }

            }

            return returnNVC;
        }

        private void ReadNextLocations(string nextLocation)
        {
            NameValueCollection _settings = new NameValueCollection();
            int depthCounter = MAX_DEPTH_OF_REDIRECTION;
            // Stops after three files, when a file names itself as the next location, or when
            // nextLocation is set to null below.
            while (depthCounter > 0 && nextLocation != null && string.Compare(nextLocation, _currentLocation) != 0)
            {
                depthCounter--;
                NameValueCollection nextLocations;
                // A web target ends the chain, because the null settings lead to the else branch.
                if (IsWebLocation(nextLocation))
                {
                    nextLocations = null;
                    _settings = null;
                }
                else
                {
                    _settings = getFileNameValueCollection(_settingsDescription, nextLocation, out nextLocations);
                }
                if (_settings != null)
                {
                    // Each chained file's own redirects are followed. A null result ends the chain
                    // without adding that file.
                    _settings = ResolveRedirects(_settings, ref nextLocations);
                    if (_settings == null)
                        break;
                    if (_settings != null && !string.IsNullOrEmpty(_settings[NEXT_LOCATION_SETTING_NAME]))
                    {
                        nextLocation = _settings[NEXT_LOCATION_SETTING_NAME];
                        _settings.Remove(NEXT_LOCATION_SETTING_NAME);
                    }
                    else
                    {
                        nextLocation = null;
                    }
                    // This may change the policy field. The merge in ReadSettings runs only after
                    // the whole chain is read, so the last file that sets the key decides the
                    // policy for every merge.
                    ApplyTakeFirstSetting(ref _settings);
                    _listOfNextSettings.Add(_settings);
                    _listOfNextLocations.Add(nextLocations);
                }
                else
                {
                    nextLocation = null;
                }

            }
        }

        /// <summary>
        /// Check take-first attribute of settings nvc. depending on takeFirstOccurrence.
        /// If takeFirstOccurrence is different than set, which setting is used, will be changed
        /// </summary>
        /// <param name="settings"></param>
        private void ApplyTakeFirstSetting(ref NameValueCollection settings)
        {
            // Convert.ToBoolean accepts "true" or "false" in any letter case. Other text throws;
            // the catch leaves the policy unchanged, and the key stays in the collection as an
            // ordinary setting.
            bool settingTakeFirstOccurrence = _takeFirstOccurrence;
            try
            {
                if (!string.IsNullOrEmpty(settings[TAKE_FIRST_SETTING_NAME]))
                {
                    settingTakeFirstOccurrence = Convert.ToBoolean(settings[TAKE_FIRST_SETTING_NAME]);
                    if (settingTakeFirstOccurrence != _takeFirstOccurrence)
                    {
                        _takeFirstOccurrence = settingTakeFirstOccurrence;
                    }

                    settings.Remove(TAKE_FIRST_SETTING_NAME);
                }
            }
            catch (Exception ex)
            {
            }
        }



        private void Log2(string str2log)
        {
        }


        private NameValueCollection getFileNameValueCollection(SectionDescriptor settingsDescr, string fileConfigLocation, out NameValueCollection locations)
        {
            NameValueCollection settings = null;
            locations = null;
            // Records the requested path, which is empty when probing. The recursive call below
            // overwrites it with the path actually read.
            _currentLocation = fileConfigLocation;
            bool locationIsEmpty = string.IsNullOrEmpty(fileConfigLocation);


            // An empty request with an override name reads that name directly and skips probing.
            if (locationIsEmpty && !string.IsNullOrEmpty(_cfgOverrideDefaultConfigName))
            {
                locationIsEmpty = false;
                fileConfigLocation = _cfgOverrideDefaultConfigName;
            }

            if (locationIsEmpty)
            {
                // Example: for "C:\app\tool.exe.config", optJsonConfig is
                // "C:\app\tool.exe.config.json". optCwdJsonConfig is the bare
                // "tool.exe.config.json", which is resolved against the current directory.
                string optConfigFileForReading = EnvironmentInfo.GetConfigFilePath(null);

                string plainConfigPath = optConfigFileForReading;
                string optJsonConfig = optConfigFileForReading.Replace(Path.GetFileName(optConfigFileForReading), Path.GetFileName(optConfigFileForReading).Replace(".config", ".config.json"));
                string optCwdJsonConfig = Path.GetFileName(optConfigFileForReading).Replace(".config", ".config.json");

                Log2("Config file resolving while in directory CWD/PWD: " + Directory.GetCurrentDirectory());
                Log2("Config file resolving:  optJsonConfig  ?   " + optJsonConfig);
                Log2("Config file resolving:  optCwdJsonConfig ? " + optCwdJsonConfig);

                // Probe order: JSON beside the current directory, then "dotnet.config.json" in the
                // current directory, then the JSON beside the base config, then
                // GetConfigFilePath("dotnet.config.json"). If none exists, the plain config path
                // is kept.
                if (File.Exists(optCwdJsonConfig))
                {
                    Log2("Config file resolving:  USING optCwdJsonConfig; " + optCwdJsonConfig);
                    optConfigFileForReading = optCwdJsonConfig;
                }
                else if (File.Exists("dotnet.config.json"))
                {
                    Log2("Config file resolving:  USING dotnet_config.json ");
                    optConfigFileForReading = "dotnet.config.json";
                }
                else if (File.Exists(optJsonConfig))
                {
                    Log2("Config file resolving:  USING optJsonConfig; " + optJsonConfig);
                    optConfigFileForReading = optJsonConfig;
                }
                else
                {
                    string optJsonConfigPlain = EnvironmentInfo.GetConfigFilePath("dotnet.config.json");
                    if ( File.Exists(optJsonConfigPlain) )
                    {
                        Log2("Config file resolving:  USING optJsonConfigPlain; " + optJsonConfigPlain);
                        optConfigFileForReading = optJsonConfigPlain;
                    }
                }


                Log2("Config file resolving: going to read file " + optConfigFileForReading);
                Log2("settingsDescr is null? " + ((settingsDescr == null)?"yes":"no"  ));
                Log2("locations is null? " + ((locations == null) ? "yes" : "no")  );


                // Only a file named exactly config.json matches, because a separator must come
                // right before the name. If that file holds installed_version, lkey and
                // program_path keys, the plain config path is read instead.
                if (optConfigFileForReading.IndexOf(@"\config.json")>0 || optConfigFileForReading.IndexOf(@"//config.json") > 0)
                {
                    string str = File.ReadAllText(optConfigFileForReading);
                    if ( 
                        str.IndexOf("\"installed_version\"")>-1 &&
                        str.IndexOf("\"lkey\"") > -1 &&
                        str.IndexOf("\"program_path\"") > -1 
                     ) 
                    {
                        optConfigFileForReading = plainConfigPath;
                        Log2("Config file resolving: selected json was package metainfo -> using " + optConfigFileForReading);
                    }
                    


                }

                // The recursive call gets a concrete path, so it takes the else branch below.
                settings = getFileNameValueCollection(settingsDescr, optConfigFileForReading, out locations);
                

            }
            else
            {
                Log2("Readings settings from specific file " + fileConfigLocation);
                bool readed = false;
                // ".json" must occur after index 3. "conf.json" (index 4) is read as JSON, while
                // "app.json" (index 3) goes to the XML branch.
                if (fileConfigLocation.IndexOf(".json") > 3)
                {
                    Log2("Readings setting from .json -file");
                    if (File.Exists(fileConfigLocation))
                    {
                        Log2("Config file reading. Reading actually from " + fileConfigLocation);
                        {
                            try
                            {
                                Hashtable profile = null;
                                Hashtable htable = (Hashtable)JSON.JsonDecode(File.ReadAllText(fileConfigLocation));
                                try
                                {
                                    // The profile name defaults to "defaults". The file's
                                    // useprofile key overrides it, the initial collection's
                                    // useprofile overrides that, and a non-empty env_useprofile
                                    // variable wins over all.
                                    string profile_name = "defaults";
                                    if (htable["useprofile"] != null)
                                    {
                                        profile_name = (string)htable["useprofile"];
                                    }
                                    Log2("Config file reading from " + fileConfigLocation + " found useprofile=" + profile_name);

                                    if (_initialCollection != null && _initialCollection["useprofile"] != null)
                                    {
                                        profile_name = _initialCollection["useprofile"];
                                    }
                                    string profileOverride = Environment.GetEnvironmentVariable("env_useprofile");
                                    if (!string.IsNullOrEmpty(profileOverride))
                                        profile_name = profileOverride;

                                    // The defaults object is kept apart, so its values can fill
                                    // keys the chosen profile lacks.
                                    if (htable["defaults"] != null)
                                    {
                                        profile = (Hashtable)htable["defaults"];
                                    }
                                    // If the named profile object is absent, the top-level entries
                                    // are read instead, including useprofile and the string form
                                    // of nested objects.
                                    if (htable[profile_name] != null)
                                    {
                                        Hashtable conf_hashtable = (Hashtable)htable[profile_name];
                                        if (null != conf_hashtable)
                                        {
                                            htable = conf_hashtable;
                                        }
                                    }


                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("ERROR: Config file reading. Reading actually from " + fileConfigLocation + " -> " + ex.Message);
                                }

                                if (settings == null)
                                    settings = new NameValueCollection();
                                // Example: for
                                // {"useprofile":"prod","defaults":{"host":"a","port":"80"},"prod":{"host":"b"}},
                                // host=b is read here and port=80 is added from defaults below.
                                // Non-string values are stored as their ToString() text.
                                foreach (DictionaryEntry part in htable)
                                {
                                    try
                                    {
                                        string part_key = (string)part.Key;
                                        string part_val = part.Value.ToString();
                                        Log2("Config file reading  " + fileConfigLocation + ":  " + part_key + " = " + part_val);
                                        if (settings[part_key] == null)
                                        {
                                            readed = true;
                                            settings.Add(part_key, part_val);
                                        }
                                        else
                                        { 
                                            settings[part_key] = part_val;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("ERROR: Config file reading failed in the middle of procesing keys and values: " + ex.Message);
                                    }
                                }



                                //profile
                                if (profile != null)
                                {
                                    // Defaults only fill missing keys. A non-string default fails
                                    // its cast and is skipped.
                                    foreach (DictionaryEntry part in profile)
                                    {
                                        try
                                        {
                                            string part_key = (string)part.Key;
                                            string part_val = (string)part.Value;
                                            if (settings[part_key] == null)
                                            {
                                                Log2("Config file reading  " + fileConfigLocation + " adding default val for : " + part_key + " = " + part_val);
                                                readed = true;
                                                settings.Add(part_key, part_val);
                                            }
                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                    }

                }
                 else
                 {
                     // It's classic .NET xml !!
                     Log2("Checking reading setting from classic .NET xml-config-file " + fileConfigLocation);
                     try
                     {
                         XmlDocument xmlDocument = new XmlDocument();
                         // External resources referenced by the document are not resolved while it
                         // loads.
                         xmlDocument.XmlResolver = null;
                         if (File.Exists(fileConfigLocation))
                         {
                             Log2("Actually reading settings from classic .NET xml-config");


                             // readed is set before Load, so a load exception reaches the catch,
                             // which resets it together with settings and locations.
                             readed = true;
                             xmlDocument.Load(fileConfigLocation);
                             settings = getNameValueCollection(xmlDocument, settingsDescr);
                             
                         }
                     }
                     catch (Exception ex)
                     {
                         Log2("ERROR: Readings setting from classic .NET xml : " + ex.Message);
                         settings = null;
                         locations = null;
                         readed = false;
                     }
                 }

                Log2("Determining buildinfo location..");

                // buildinfo.json beside the executing directory is read whenever the loaded file
                // exists and is not a JSON file skipped above; its listed keys override or add to
                // the file's settings.
                string bi = Path.Combine(EnvironmentInfo.GetExecutingDirectory(), BUILDINFOFILE);
                Log2("Determined buildinfo location to be " + bi);
                if (File.Exists(bi))
                {
                    try
                    {
                        Log2("Reading buildinfo from " + bi);
                        Hashtable ht_buildinfo = (Hashtable)JSON.JsonDecode(File.ReadAllText(bi));
                        foreach (string k in "buildstarted,buildproduct,buildflavor,buildtargetos,buildvariant,buildconfig,buildstackversion,buildnumber,products,features".Split(new char[] { ',' }))
                        {
                            try
                            { 
                                string val = (string)ht_buildinfo[k];
                                if (val != null)
                                {
                                    // When settings is null this throws, and the per-key catch
                                    // skips that key.
                                    if (settings[k] == null)
                                
                                    {
                                        readed = true;
                                        Log2("Adding key " + k);
                                        settings.Add(k, val);
                                    }
                                    else
                                    {
                                        Log2("Setting key " + k);
                                        settings[k] = val;
                                    }
                                } 
                            }
                            catch (Exception ex)
                            {
                            }

                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }

                Log2("Checking locations... ");
                // Locations are built only when something was added. Every key, including
                // buildinfo keys, is attributed to the requested file path.
                if ( readed && settings!=null )
                {
                    Log2("Starting adding locations... ");
                    locations = new NameValueCollection();
                    if (locations == null)
                        Log2("locations = null !!");
                    if (settings == null)
                        Log2("settings = null !!");
                    if (settings.AllKeys == null)
                        Log2("settings.AllKeys = null(!)");

                    foreach (string k in settings.AllKeys)
                    {
                        Log2(" ...adding location for " + k);
                        locations.Add(k, fileConfigLocation);
                    }
                }

                Log2("Stopped checking locations... ");

            }
            return settings;
        }

        private static NameValueCollection getNameValueCollection(XmlDocument xmlDoc, SectionDescriptor settingsDescr)
        {
            NameValueCollection settingsAndValues = new NameValueCollection();

            try
            {
                // XPath finds the first element with the section name anywhere in the document. If
                // there is none, the null node throws and the method returns null.
                XmlNode appSection = xmlDoc.SelectSingleNode("//" + settingsDescr.section);
                // The file attribute is removed so the attribute loop below does not store it as a
                // setting.
                XmlAttribute fileLocationAttribute = appSection.Attributes.RemoveNamedItem("file") as XmlAttribute;

                NameValueCollection fileSettings = null;
                if (fileLocationAttribute != null && fileLocationAttribute.Value != null && fileLocationAttribute.Value.Length > 0)
                {
                    string tpath = fileLocationAttribute.Value;
                    XmlDocument configFromFileDocument = new XmlDocument();
                    configFromFileDocument.XmlResolver = null;
                    {
                        // Load the file.
                        try
                        {
                            configFromFileDocument.Load(tpath);
                            // Settings from the referenced file are added first.
                            // NameValueCollection.Add joins a repeated key's values with a comma,
                            // so "a" from the file and "b" inline read as "a,b".
                            fileSettings = getNameValueCollection(configFromFileDocument, settingsDescr);
                            if (fileSettings != null)
                            {
                                settingsAndValues.Add(fileSettings);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A referenced file that fails to load is reported on the console, and
                            // the inline settings are still read.
                            System.Console.WriteLine(ex.Message);
                        }
                    }
                }

                foreach (XmlNode keyValueCollection in xmlDoc.GetElementsByTagName(settingsDescr.section))
                {
                    foreach (XmlNode node in keyValueCollection.ChildNodes)
                    {
                        // Nodes without attributes, such as comments and text, are skipped. A
                        // child that lacks the key or value attribute throws, and the whole result
                        // becomes null.
                        if (node.Attributes != null)
                            settingsAndValues.Add(node.Attributes[settingsDescr.keyName].Value, node.Attributes[settingsDescr.valueName].Value);
                    }
                }
                // Any attributes left on the section element are themselves stored as settings,
                // keyed by attribute name.
                foreach (XmlAttribute node in appSection.Attributes)
                {
                    settingsAndValues.Add(node.Name, node.Value);
                }
            }
            catch (Exception ex)
            {
                settingsAndValues = null;
            }

            return settingsAndValues;
        }



        #endregion

        #region Encoding
        private const string ENV_VARIABLE_PREFIX = "env_";

        #endregion

        public static ushort ParseUShort(string str2convert, ushort defaultValue)
        {
            ushort toIntRVal = defaultValue;
            try
            {
                // Convert.ToUInt16 returns 0 for null and throws for non-numbers or values outside
                // 0 to 65535. For example, "70000" falls back to the default.
                toIntRVal = Convert.ToUInt16(str2convert);
            }
            catch (Exception ex)
            {
            }
            return toIntRVal;
        }

        public static bool ContainsKey(Dictionary<string, string> __dictionary, string __key)
        {
            string _valPlaceholder;

            return __dictionary.TryGetValue(__key, out _valPlaceholder);
        }

        // Gets the value of the specified key.  If the key does not exist the defaultValueIfNotSet is returned
        public static string GetOrDefault(Dictionary<string, string> __dictionary, string __key, string defaultValueIfNotSet)
        {
            string __val;

            if (!__dictionary.TryGetValue(__key, out __val))
                return defaultValueIfNotSet;

            return __val;
        }

        // Gets the value of the specified key.  If the key does not exist the defaultValueIfNotSet is returned
        public static bool GetBoolOrDefault(Dictionary<string, string> __dictionary, string __key, bool defaultValueIfNotSet)
        {
            string __val;
            if (__dictionary.TryGetValue(__key, out __val))
            {
                return HexCodec.ParseBoolean(__val);
            }

            return defaultValueIfNotSet;
        }

        // Gets the value of the specified key.  If the key does not exist the defaultValueIfNotSet is returned
        public static int GetIntOrDefault(Dictionary<string, string> __dictionary, string __key, int defaultValueIfNotSet)
        {
            int __val = defaultValueIfNotSet;
            string strval;
            if (__dictionary.TryGetValue(__key, out strval))
            {
                // The trimmed text goes to HexCodec.TryParseInt, and whatever it writes to the out
                // parameter is returned, so the default survives only when the key is absent.
                HexCodec.TryParseInt(strval.Trim(), out __val);
            }

            return __val;
        }

        public static string GetRequired(Dictionary<string, string> __dictionary, string __key)
        {
            string __val;

            // Unlike the other helpers, an absent key throws an exception naming the key.
            if (!__dictionary.TryGetValue(__key, out __val))
                throw new Exception("FlxSettings: Required parameter missing ('" + __key + "')");

            return __val;
        }

        /// <summary>
        /// Names the XML element that holds settings and the attributes that carry each key and
        /// value. The parameterless form uses appSettings with key and value.
        /// </summary>
        public class SectionDescriptor
        {
            public string section;
            public string keyName;
            public string valueName;

            public SectionDescriptor()
            {
                section = SettingsLoader.APPSETTINGS_SECTION_NAME;
                keyName = "key";
                valueName = "value";
            }

            public SectionDescriptor(string sect, string keyname, string valuename)
            {
                this.section = sect;
                this.keyName = keyname;
                this.valueName = valuename;
            }

            public SectionDescriptor(string sect)
            {
                this.section = sect;
                keyName = "key";
                valueName = "value";
            }
        }
    }

    public class UserTexts
    {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards.
        /// </summary>
        private static System.Collections.Specialized.NameValueCollection _userTexts = new System.Collections.Specialized.NameValueCollection();

        static UserTexts()
        {
            copyUserTexts();
        }

        static void copyUserTexts()
        {
            try
            {
                // The resource file name comes from the calling assembly's code base file name
                // without extension, plus ".UserText.resources". It is opened as a relative path,
                // so it resolves against the current directory.
                System.Resources.IResourceReader reader = new System.Resources.ResourceReader(System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetCallingAssembly().CodeBase) + ".UserText.resources");
                IDictionaryEnumerator enumerator = reader.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    _userTexts.Add((string)enumerator.Key, (string)enumerator.Value);
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                // Any failure while reading leaves a single fallback entry under the DrmNote key.
                // Entries already read before the failure stay.
                _userTexts.Add("DrmNote", "Use of this software is not allowed outside of Example Vendor Oy. Please contact Example Vendor www.vendor.example");
            }

        }

        public static string GetUserText(string txtname)
        {
            // An unknown name yields an empty string rather than null.
            if (_userTexts[txtname] == null)
                return string.Empty;
            return _userTexts[txtname];
        }
    }
}
