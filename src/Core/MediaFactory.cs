/*
 * Turns a free-form connection string into a MediaConnection. CreateMedia first rewrites shorthand
 * (localhost, dotted IPv4 with an optional port, ip=, COM ports, /dev/tty paths, bare host:port)
 * into the form "kind:name=value,...". It then splits that form with mediaTypeRegExp into the
 * media kind and its parameter text, and ParseParameters turns the parameter text into a
 * dictionary. The dictionary goes to the matching SerialMedia, TcpSocketClient or LoopbackMedia
 * constructor, and shared settings such as the connection timeout and prefix are applied
 * afterwards. ToCanonicalString and GetAvailableInterfaces work from the same media kind names.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Calendar;
using CommandLine;
using Messages;

namespace Core
{
    public static class MediaFactory
    {
        /// <summary>
        /// Pipe-separated so it can be spliced into mediaTypeRegExp as an alternation; the error
        /// messages show it with |loopback removed.
        /// </summary>
        private static string mediaList = "serial|sockettcp|loopback";
        /// <summary>
        /// Anchored match of "kind:rest", e.g. "serial:port=COM3,baud=9600" gives media "serial"
        /// and mediaparams "port=COM3,baud=9600"; a kind outside mediaList fails the match.
        /// </summary>
        private static Regex mediaTypeRegExp = new Regex("^(?<media>" + mediaList + "):(?<mediaparams>.*)$");
        /// <summary>
        /// Matches one name=value pair with an optional trailing comma; values may hold letters,
        /// digits, colon, dash, dot and slash, so host names, IPv4 addresses and /dev paths pass,
        /// and a value stops at the first other character.
        /// </summary>
        private static Regex parametersRegExp = new Regex("(?<name>[a-z|A-Z]+)=(?<value>[a-z|A-Z|0-9|:|\\-|\\.|\\/]+),?");


        /// <summary>
        /// Returns the named group of the first match, or an empty string when the regex does not
        /// match.
        /// </summary>
        private static string RegExpGetValue(string Config, string RegexpValue, Regex RegExp)
        {
            string ReturnValue = string.Empty;
            var match = RegExp.Match(Config);
            if (match.Success)
                ReturnValue = match.Groups[RegexpValue].Value;
            return ReturnValue;
        }
        public static string GetMediaType(string Config)
        {
            return RegExpGetValue(Config, "media", mediaTypeRegExp);
        }

        public static string GetMediaParams(string Config)
        {
            return RegExpGetValue(Config, "mediaparams", mediaTypeRegExp);
        }

        /// <summary>
        /// Walks every pair match in order; a repeated name keeps its last value, e.g.
        /// "baud=300,baud=9600" yields baud=9600. Input with no pairs gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> ParseParameters(string Config)
        {
            Dictionary<string, string> ReturnValue = new Dictionary<string, string>();
            for (Match match = MediaFactory.parametersRegExp.Match(Config); match.Success; match = match.NextMatch())
            {
                string name = match.Groups["name"].Value;
                if (ReturnValue.ContainsKey(name))
                    ReturnValue[name] = match.Groups["value"].Value;
                else
                    ReturnValue.Add(name, match.Groups["value"].Value);
            }
            return ReturnValue;
        }

        private static int CountString(string in_string, string part)
        {
            return in_string.Length - in_string.Replace(part, "").Length;
        }

        public static MediaConnection CreateMedia(string Config)
        {
            
                string Media = Config;
                int PortPos = -1;
                // Null is treated as empty; an empty string falls through to the host branch below
                // and becomes "sockettcp:ip=".
                if (Media == null)
                    Media = "";
                if (Media.ToLower().IndexOf("localhost") == 0)
                    Media = Media.Replace(Media.Substring(0, 9), "127.0.0.1");
                if (Media.IndexOf(".") == 1 || Media.IndexOf(".") == 2 || Media.IndexOf(".") == 3)
                {
                    if (CountString(Media, ".") == 3)
                    {
                        PortPos = Media.IndexOf(":");
                        if (PortPos > 0)
                            Media = Media.Substring(0, PortPos) + ",port=" + Media.Substring(PortPos + 1);
                        Media = "sockettcp:ip=" + Media;
                    }
                }
                // Prefix-only shorthands get their media kind: "ip=..." becomes sockettcp, "COM3"
                // and "/dev/ttyUSB0" become "serial:port=...", and "port=COM3" becomes
                // "serial:port=COM3".
                if (Media.IndexOf("ip=") == 0)
                    Media = "sockettcp:" + Media;
                else if (Media.IndexOf("port=COM") == 0)
                    Media = "serial:" + Media;
                else if (Media.IndexOf("COM") == 0)
                    Media = "serial:port=" + Media;
                else if (Media.IndexOf("/dev/tty") == 0)
                    Media = "serial:port=" + Media;
                // Anything still lacking a sockettcp or serial prefix is tried as host[:port]:
                // "myhost:4000" becomes "sockettcp:ip=myhost,port=4000" and "myhost" becomes
                // "sockettcp:ip=myhost". "loopback:id=a" stays as it is, because TryParse of
                // "id=a" fails and leaves portnumber 0, which fails the range check. A host part
                // with spaces, commas, '=' or three or more dots is also left unchanged.
                if (Media.IndexOf("sockettcp:") < 0 && Media.IndexOf("serial:") < 0)
                {
                    string ip = Media;
                    int portnumberpos = Media.IndexOf(":");
                    // Used only in the range check when no port is given; it is never written into
                    // the string.
                    int portnumber = 55555;
                    if (portnumberpos > 0)
                    {
                        ip = Media.Substring(0, portnumberpos);
                        int.TryParse(Media.Substring(portnumberpos + 1), out portnumber);
                    }
                    if ((CountString(ip, ".") < 3 && CountString(ip, " ") == 0 && (CountString(ip, ",") == 0 && CountString(ip, "=") == 0)) && portnumber > 0 && portnumber <= 65535)
                    {
                        Media = "sockettcp:ip=" + ip;
                        if (portnumberpos > 0)
                            Media = Media + ",port=" + portnumber.ToString();
                    }
                }
                Match match = MediaFactory.mediaTypeRegExp.Match(Media);
                if (match.Success)
                {
                    Dictionary<string, string> mediaparams = ParseParameters(match.Groups["mediaparams"].Value);
                  
                    MediaConnection imedia = null;
                    // Shared options are read from the same dictionary before the switch and
                    // applied to whichever connection is built; missing ones default to 0, empty
                    // strings and "crlf".
                    int ConnTimeout = SettingsLoader.GetIntOrDefault(mediaparams, MediaConnection.cCONNTMO_NAME, 0);
                    string RedValveCID = SettingsLoader.GetOrDefault(mediaparams, MediaConnection.cRVCID_NAME, "");
                    string ConnectionPrefix = SettingsLoader.GetOrDefault(mediaparams, MediaConnection.cCONNPREFIX_NAME, "");
                    string ConnectionPrefixFormat = SettingsLoader.GetOrDefault(mediaparams, MediaConnection.cCONNPREFIXTYPE_NAME, "crlf");


                    switch (match.Groups["media"].Value)
                    {
                        case "serial":
                            imedia = new SerialMedia(mediaparams);
                            break;
                        case "sockettcp":
                            imedia = new TcpSocketClient(mediaparams);
                            break;
                        case "loopback":
                            imedia = new LoopbackMedia(mediaparams);
                            break;
                        default:
                            throw new Exception("Not supported media:" + match.Groups["media"].Value);
                    }
                    
                    // The rewritten string, not the raw Config, is stored on the connection.
                    imedia.SetConnectionString(Media);
                    imedia.RVCID = RedValveCID;
                    imedia.CONNPREFIX = ConnectionPrefix;
                    imedia.CONNTYPE = ConnectionPrefixFormat;

                    imedia.SetConnectionTimeout(ConnTimeout);

                    return imedia;
                }
                // Reached when the rewritten string has no known media kind; the error is logged
                // and then thrown.
                Log.Error("IMedia.GetMedia( ): Invalid media connection string " + Config + ". Media-part must be one of: " + MediaFactory.mediaList.Replace("|loopback", ""));
                throw new Exception("IMedia.GetMedia( ): Invalid media connection string " + Config + ". Media-part must be one of " + MediaFactory.mediaList.Replace("|loopback", ""));
            
        }

        /// <summary>
        /// Reduces a connection string to the short form each media class builds from its
        /// parameters; only a bare COM prefix is expanded here, e.g. "COM4,baud=9600" becomes
        /// "serial:port=COM4", and a string whose kind does not match is returned unchanged.
        /// </summary>
        public static string ToCanonicalString(string inputMedia)
        {
            string str = inputMedia;
            string Media = inputMedia;
            if (Media.IndexOf("COM") == 0)
                Media = "serial:port=" + Media;
            Match match = MediaFactory.mediaTypeRegExp.Match(Media);
            if (match.Success)
            {
                Dictionary<string, string> parameters = ParseParameters(match.Groups["mediaparams"].Value);
                switch (match.Groups["media"].Value)
                {
                    case "serial":
                        str = SerialMedia.BuildConnectionString(parameters);
                        break;
                    case "sockettcp":
                        str = TcpSocketClient.BuildConnId(parameters);
                        break;
                    case "loopback":
                        str = LoopbackMedia.BuildConnectionString(parameters);
                        break;
                    default:
                        throw new Exception("Not supported media:" + match.Groups["media"].Value);
                }
            }
            return str;
        }

        /// <summary>
        /// Appends names to list without clearing it; only serial adds anything, other known kinds
        /// leave the list unchanged, and an unknown kind is logged.
        /// </summary>
        public static void GetAvailableInterfaces(string media, ref List<string> list)
        {
            switch (media)
            {
                case "serial":
                    SerialMedia.GetAvailablePorts(ref list);
                    break;
                case "sockettcp":
                    break;
                case "loopback":
                    break;
                default:
                    Log.Error("IMedia.GetAvailableInterfaces: Not supported media:" + media);
                    break;
            }
        }
    }
}
