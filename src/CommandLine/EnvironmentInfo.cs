/*
 * Answers questions about the running environment from Environment.OSVersion, the current
 * directory and assembly reflection. Platform detection in IsUnix and GetPlatformName drives the
 * separator helpers, which NormalizePath and ResolvePath use to turn a relative path into an
 * absolute one rooted at the current directory. GetWindowsVersionName maps a version string to a
 * name through knownVersionList, and the directory helpers locate the executing or entry assembly
 * folder for GetConfigFilePath.
 */
using System;
using System.Reflection;
using System.IO;

namespace CommandLine
{
    public static class EnvironmentInfo
    {
        /// <summary>
        /// Each entry is "name,versionPrefix". GetWindowsVersionName scans every entry and the last
        /// match wins, so the order matters.
        /// </summary>
        static string[] knownVersionList = new string[]
        {
            "Windows 2000,5.0.2195",
            "Windows XP,5.1.2600",
            "Windows XP,5.2.3790",
            "Windows Vista,6.0.6000",
            "Windows Vista,6.6002",
            "Windows Vista,6.0.6002",
            "Windows 7,6.1.",
            "Windows 7,6.1.7600",
            "Windows 7,6.1.7601",
            "Windows 8,6.2",
            "Windows 8.1,6.3",
            "Windows 10,10.0"
        };

        public static string GetOsDescription()  // full version
        {
            OperatingSystem osInfo = Environment.OSVersion;
            return osInfo.ToString();
        }
        /// <summary>
        /// Returns only "Major.Minor", e.g. "6.1" on a 6.1.7601 build.
        /// </summary>
        public static string GetOsVersionNumber()  // just 2 numbers major and minor
        {
            System.OperatingSystem osInfo = Environment.OSVersion;
            return osInfo.Version.Major.ToString() + "." + osInfo.Version.Minor.ToString();
        }
        /// <summary>
        /// Returns the same Major.Minor string as GetOsVersionNumber.
        /// </summary>
        public static string GetShortOsVersion() // just 2 numbers major and minor
        {
            System.OperatingSystem osInfo = Environment.OSVersion;
            return osInfo.Version.Major.ToString() + "." + osInfo.Version.Minor.ToString();
        }

        /// <summary>
        /// Treats PlatformID.Unix and the raw value 128 as Unix; every other value, MacOSX
        /// included, returns false.
        /// </summary>
        public static bool IsUnix()
        {
            OperatingSystem os = Environment.OSVersion;
            int i = (int)os.Platform;
            int unix = (int)PlatformID.Unix;
            int linuxmono = 128;
            if (i == unix || i == linuxmono)
                return true;
            else
                return false;
        }
        public static string GetPlatformName()
        {
            OperatingSystem os = Environment.OSVersion;
            int i = (int)os.Platform;
            int unix = (int)PlatformID.Unix;
            int linuxmono = 128;
            int mac = (int)PlatformID.MacOSX;
            // The Unix test runs before the MacOSX one, so a Mac that reports PlatformID.Unix is
            // named Linux; any remaining value is named Windows.
            if (i == unix || i == linuxmono)
                return "Linux";
            if (i == mac)
                return "MAC";
            return "Windows";
        }

        public static string GetDirectorySeparator()
        {
            if (EnvironmentInfo.IsUnix())
                return "/";
            return "\\";
        }
        public static char GetDirectorySeparatorChar()
        {
            if (EnvironmentInfo.IsUnix())
                return '/';
            return '\\';
        }
        /// <summary>
        /// On Linux backslashes become slashes; on any other platform name slashes become
        /// backslashes, so "a/b" gives "a\b" on Windows.
        /// </summary>
        public static string NormalizePath(string path)
        {
            string from = "/"; string to = "\\";
            if (EnvironmentInfo.GetPlatformName().ToLower().Contains("linux"))
            { from = "\\"; to = "/"; }
            return path.Replace(from, to);
        }
        /// <summary>
        /// Each leading "../" moves the current directory up one level and is removed, then the
        /// rest is appended. For example, current C:\a\b\c with "../../x" gives C:\a\x. A path with
        /// no leading "../" is appended unchanged.
        /// </summary>
        public static string ResolvePath(string path)
        {
            // relative path starts with ../
            string combinedPath = Environment.CurrentDirectory;
            string seg = EnvironmentInfo.NormalizePath(path);
            string upstr = ".." + EnvironmentInfo.GetDirectorySeparator();
            while (seg.StartsWith(upstr))
            {
                int idx = combinedPath.LastIndexOf(EnvironmentInfo.GetDirectorySeparator());
                // With no separator left, the directory stays as is, but the "../" segment is
                // still consumed.
                if (idx >= 0)
                    combinedPath = combinedPath.Substring(0, idx); // up one level
                seg = seg.Substring(upstr.Length);
            }
            if (seg.Length>0)
                combinedPath = combinedPath + EnvironmentInfo.GetDirectorySeparator() + seg; // add following

            return combinedPath;
        }
        /// <summary>
        /// Matches when OS starts with a table prefix or a prefix starts with the trimmed OS, so
        /// "6.0.6002" gives Windows Vista and an unmatched string gives "". An empty or blank OS is
        /// a prefix of every entry, so the last one, Windows 10, is returned.
        /// </summary>
        public static string GetWindowsVersionName(string OS)
        {
            string knownOSName = "";

            string name = "";
            string versionPrefix = "";
            foreach (string entry in knownVersionList)
            {
                string[] parts = entry.Split(new char[] { ',' });
                if (parts.Length == 2)
                {
                    name = parts[0];
                    versionPrefix = parts[1];

                    if (OS.IndexOf(versionPrefix.Trim()) == 0)
                        knownOSName = name;
                    if (versionPrefix.Trim().IndexOf(OS.Trim()) == 0)
                        knownOSName = name;
                }
            }
            
            return knownOSName;
        }
        public static string GetAppDomainFriendlyName()
        {
            return AppDomain.CurrentDomain.FriendlyName;
        }
        /// <summary>
        /// Without configFile the name is the app domain's friendly name plus ".config", with
        /// ".dll" added first when that name has no dot. So "tool" gives "tool.dll.config" and
        /// "tool.exe" gives "tool.exe.config". Either name is placed in the executing directory.
        /// </summary>
        public static string GetConfigFilePath(string configFile = null)
        {
            string assmName = EnvironmentInfo.GetAppDomainFriendlyName();
            if (!assmName.Contains("."))
                assmName = assmName + ".dll";
            string path = GetExecutingDirectory();
            if (!string.IsNullOrEmpty(configFile))
                path = Path.Combine(path, configFile);
            else
                path = Path.Combine(path, assmName + ".config");
            return path;
        }

        public static string GetExecutingDirectory()
        {
            // CodeBase is a file URI, and its directory part keeps the "file:" scheme. The longer
            // "file:\" test runs first so the backslash is removed with the scheme.
            string path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            // map the the C:\AppData\local\sdds_flash\1.1.4\user.config to file:\C:\AppData\local\sdds_flash\1.1.4\user.config
            if (path.StartsWith(@"file:\"))
                path = path.Remove(0, 6);
            if (path.StartsWith(@"file:"))
                path = path.Remove(0, 5);
            return path;
        }
        /// <summary>
        /// Uses the entry assembly's location; a "\.." or "/.." found past the second character
        /// makes GetFullPath collapse it, so C:\app\bin\..\lib becomes C:\app\lib.
        /// </summary>
        public static string GetEntryDirectory()
        {
            string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            int idx = path.IndexOf(@"\..");
            if (idx < 0)
                idx = path.IndexOf(@"/..");
            if (idx > 1)
                path = Path.GetFullPath(path);
            return path;
        }
        /// <summary>
        /// Gives the same four-part string as AssemblyInfoHelper.GetVersionString.
        /// </summary>
        public static string GetAssemblyVersion()
        {
            AssemblyName thisAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            return thisAssemblyName.Version.ToString(4);
        }
    }
}
