/*
 * Parses version strings of the form major.minor[.revision][.extension] and compares them. A
 * leading product word is removed first, and a number of leading dot-separated parts can be
 * skipped. Both constructors and CompareVersions share one pipeline: StripLeadingNonVersion
 * removes the word, trimToNum skips parts, and split extracts the numbers with a regex, throwing
 * FormatException on failure. CompareVersions reports the first differing part and which side is
 * larger, and CheckCompatibility turns that into a verdict. RunSelfTests prints the results on
 * sample inputs.
 */
using System;
using System.Text.RegularExpressions;

namespace CommandLine
{
    public enum VersionDiffKind
    {
        IDENTICAL = 0,
        MAJOR_DIFFER = 1,
        MINOR_DIFFER = 2,
        REVISION_DIFFER = 3,
        EXT_DIFFER = 4,
        ERROR = 5
    }

    public enum CompatibilityResult
    {
        COMPATIBLE,     // all equal - no message
        NOT_COMP_MAJOR, // 1.*.*.* - major differ - ERROR MSG
        FIRST_IS_NEWER, // 1.2.*.* - minor differ
        FIRST_IS_OLDER, // -1.-2.*.* - minor differ
        ERROR
    }

    public class SoftwareVersion
    {
        /// <summary>
        /// Filled by split in each constructor; they stay 0 and empty when the revision or
        /// extension is absent.
        /// </summary>
        uint _major;
        uint _minor;
        uint _revision;
        string _extension;
        public SoftwareVersion(string version)
        {
            // A string with no digits-dot-digits run, such as "34" or "33,44,55", throws
            // FormatException.
            split(StripLeadingNonVersion(version), out _major, out _minor, out _revision, out _extension);
        }
        public SoftwareVersion(string version, uint skipatstart)
        {
            // Skips the first skipatstart dot-separated parts before parsing, so "1.3.2.169.3"
            // with 2 becomes major 2, minor 169 and revision 3.
            split(trimToNum(StripLeadingNonVersion(version), skipatstart), out _major, out _minor, out _revision, out _extension);
        }
        public uint Major
        {
            get
            {
                return _major;
            }
            set
            {
                _major = value;
            }
        }
        public uint Minor
        {
            get
            {
                return _minor;
            }
            set
            {
                _minor = value;
            }
        }

        public uint Revision
        {
            get
            {
                return _revision;
            }
            set
            {
                _revision = value;
            }
        }
        public string Extension
        {
            get
            {
                return _extension;
            }
            set
            {
                _extension = value;
            }
        }

        private static void split(string version, out uint major, out uint minor, out uint revision, out string extension)
        {
            // The pattern is unanchored, so it takes the first digits-dot-digits run anywhere.
            // Everything after the revision's following dot becomes the extension: "7.20.1.0.7.10"
            // gives 7, 20, 1 and "0.7.10", and "1.2.a" gives revision 0 and extension "a".
            Match m = new Regex(@"(\d+)\.(\d+)\.?(\d+)?\.?(.+)?").Match(version);

            major = 0;
            minor = 0;
            revision = 0;
            extension = string.Empty;

            // Parse failures inside, such as a number too large for UInt32, are rethrown with the
            // same message, so callers only see FormatException.
            try
            {
                if (m.Success && m.Groups.Count > 2)
                {
                    GroupCollection groups = m.Groups;
                    major= UInt32.Parse(groups[1].Value);
                    minor = UInt32.Parse(groups[2].Value);
                    if (m.Groups.Count > 3 && !string.IsNullOrEmpty(groups[3].Value))
                        revision = UInt32.Parse(groups[3].Value);
                    if (m.Groups.Count > 4 && !string.IsNullOrEmpty(groups[4].Value))
                        extension = groups[4].Value;
                }
                else
                    throw new FormatException("" + version + " - incorrect format");
            }
            catch (Exception)
            {
                throw new FormatException("" + version + " - incorrect format");
            }

        }

        /// <summary>
        /// The anchored pattern cannot cross a dot, so "4.5" is returned unchanged, while "4s44.32"
        /// loses "4s" and becomes "44.32".
        /// </summary>
        public static string StripLeadingNonVersion(string version)
        {
            // Removes one leading run that ends in a letter, dash, underscore or space, e.g.
            // "norvinia-1.3169" becomes "1.3169" and "rt6tt 4.5.334" becomes "4.5.334".
            return new Regex(@"^[A-Za-z0-9\-_\s]*[A-Za-z\-_\s]+").Replace(version, "", 1);
        }

        /// <summary>
        /// Prepares both strings like the constructors do, then compares major, minor and revision
        /// numerically. It returns the first part that differs and sets first_is_bigger when ver1
        /// is larger there.
        /// </summary>
        public static VersionDiffKind CompareVersions(string ver1, string ver2, uint skippedPartsAtStart, out bool first_is_bigger)
        {
            string _ver1 = StripLeadingNonVersion(ver1);
            string _ver2 = StripLeadingNonVersion(ver2);

            string version1 = trimToNum(_ver1, skippedPartsAtStart);
            string version2 = trimToNum(_ver2, skippedPartsAtStart);

            first_is_bigger = false;

            // Equal strings return IDENTICAL before parsing, so two equal unparsable strings still
            // count as identical.
            if (string.Compare(version1, version2) == 0)
                return VersionDiffKind.IDENTICAL;

            try
            {
                uint major1, minor1, revision1;
                uint major2, minor2, revision2;
                string extension1, extension2;

                // A FormatException from either split is caught below and yields ERROR with
                // first_is_bigger left false.
                split(version1, out major1, out minor1, out revision1, out extension1);
                split(version2, out major2, out minor2, out revision2, out extension2);

                if (major1 != major2)
                {
                    first_is_bigger = major1 > major2;
                    return VersionDiffKind.MAJOR_DIFFER;
                }
                if (minor1 != minor2)
                {
                    first_is_bigger = minor1 > minor2;
                    return VersionDiffKind.MINOR_DIFFER;
                }
                if (revision1 != revision2)
                {
                    first_is_bigger = revision1 > revision2;
                    return VersionDiffKind.REVISION_DIFFER;
                }

                // Extension parts are compared pairwise, as integers when both parse and otherwise
                // with string.Compare. So "0.7.10" against "0.6.9" stops at 7 versus 6 with the
                // first bigger, and "7c" against "7b" uses string order.
                string[] ext_elements1 = extension1.Split(new char[] { '.' });
                string[] ext_elements2 = extension2.Split(new char[] { '.' });
                for (int i = 0; i < ext_elements1.Length && i < ext_elements2.Length; i++)
                {
                    // try to convert them *ints* so it skips 1b>1a the correct result is 1b<1c;


                    int diff = 0;

                    try
                    {
                        int ext_int_val1 = Int32.Parse(ext_elements1[i]);
                        int ext_int_val2 = Int32.Parse(ext_elements2[i]);

                        diff = ext_int_val1 - ext_int_val2;
                    }
                    catch (Exception)
                    {
                        diff = string.Compare(ext_elements1[i], ext_elements2[i]);
                    }                   

                    if (diff != 0)
                    {
                        first_is_bigger = diff > 0;
                        return VersionDiffKind.EXT_DIFFER;
                    }
                }
                // If all shared parts match but the counts differ, as with extensions "4" and
                // "4.5", control reaches ERROR with first_is_bigger false. Equal counts, as with
                // "1.2.3" against "1.2.03", give IDENTICAL.
                if (ext_elements1.Length == ext_elements2.Length)
                    return VersionDiffKind.IDENTICAL;
            }
            catch (FormatException )
            {
                return VersionDiffKind.ERROR;
            }

            return VersionDiffKind.ERROR;
        }


        /// <summary>
        /// Finds the dot that ends the requested number of parts and returns what follows, so
        /// "1.3.2.169.3" with 2 stops at index 3 and gives "2.169.3". With too few dots the search
        /// gives -1 and the whole string is kept; zero returns it unchanged.
        /// </summary>
        private static string trimToNum(string version, uint skippedPartsAtStart)
        {
            string result = version;
            if (skippedPartsAtStart == 0)
                return version;
            int idx = 0;
            for (int n = 0; n < skippedPartsAtStart && idx >= 0; n++)
                idx = version.IndexOf('.', idx + 1);
            if (idx > 0)
                result = version.Substring(idx + 1);
            return result;
        }

        public static VersionDiffKind CompareVersions(string newversion, string curversion, out bool first_is_bigger)
        {
            return CompareVersions(newversion, curversion, 0, out first_is_bigger);
        }

        /// <summary>
        /// Revision and extension differences count as COMPATIBLE and only major differences are
        /// incompatible. Minor differences report a direction, so "1.3.0" against "1.2.9" gives
        /// FIRST_IS_NEWER.
        /// </summary>
        public static CompatibilityResult CheckCompatibility(string newversion, string curversion)
        {
            bool first_is_bigger;
            VersionDiffKind result = CompareVersions(newversion, curversion, out first_is_bigger);

            if (result == VersionDiffKind.IDENTICAL ||
                result == VersionDiffKind.EXT_DIFFER ||
                result == VersionDiffKind.REVISION_DIFFER)
                return CompatibilityResult.COMPATIBLE;
            if (result == VersionDiffKind.MAJOR_DIFFER)
                return CompatibilityResult.NOT_COMP_MAJOR;
            if (result == VersionDiffKind.MINOR_DIFFER)
                return first_is_bigger ? CompatibilityResult.FIRST_IS_NEWER : CompatibilityResult.FIRST_IS_OLDER;
            return CompatibilityResult.ERROR;
        }

        /// <summary>
        /// Prints stripped strings, parsed parts and PASS or FAIL lines to the console;
        /// FormatException messages from parsing are printed rather than thrown.
        /// </summary>
        public static void RunSelfTests()
        {

            bool first_is_bigger;

            string[] candidates = new string[]
            {
                "norvinia-1.3169",
                "sdds-7.20.1s",
                "rt6tt 4.5.334",
                "4s44.32"
            };
            foreach (string s in candidates)
            {
                try
                {
                    string ss = StripLeadingNonVersion(s);
                    Console.WriteLine(s + "   trimmed=" + ss);
                }
                catch (FormatException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            foreach (string s in new string[] { "norvinia-1.3169", "sdds-7.20.1", "34", "4f44.32", "33,44,55", "1.2.4.5.6.7.8.2", "4s.2.3.4" })
            {
                try
                {
                    SoftwareVersion v = new SoftwareVersion(s);
                    Console.WriteLine(s + "   major=" + v.Major.ToString() + "  minor=" + v.Minor.ToString() + "   rev=" + v.Revision.ToString() + "  ext=" + v.Extension);
                }
                catch (FormatException e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            // The revisions are 1 against 2, so first_is_bigger stays false for a pass.
            CompareVersions("7.20.1", "7.20.2.1a", out first_is_bigger);
            if (first_is_bigger == false)
                Console.WriteLine("PASS1");
            else
                Console.WriteLine("FAIL1");

            CompareVersions("7.20.1.0.7.10", "7.20.1.0.6.9", out first_is_bigger);
            if (first_is_bigger)
                Console.WriteLine("PASS2");
            else
                Console.WriteLine("FAIL2");
            // The minor parts, 20 against 2, decide before the non-numeric "a" is reached.
            CompareVersions("7.20.1.0.7.a", "7.2.1.0.7.9", out first_is_bigger);
            if (first_is_bigger)
                Console.WriteLine("PASS3");
            else
                Console.WriteLine("FAIL3");
            CompareVersions("7.20.1.0.7c", "7.20.1.0.7b", out first_is_bigger);
            if (first_is_bigger)
                Console.WriteLine("PASS4");
            else
                Console.WriteLine("FAIL4");

            CompareVersions("norvinia-1.3169", "norvinia-1.3168", out first_is_bigger);
            if (first_is_bigger)
                Console.WriteLine("PASS5");
            else
                Console.WriteLine("FAIL5");

            // Skipping two parts compares "2.169.3" with "2.168.4", a minor difference of 169
            // against 168.
            CompareVersions("norvinia-1.3.2.169.3", "norvinia-1.3.2.168.4", 2, out first_is_bigger);
            if (first_is_bigger)
                Console.WriteLine("PASS6");
            else
                Console.WriteLine("FAIL6");
        }

    }
}
