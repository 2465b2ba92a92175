/*
 * Builds a protocol object from a string of the form name:params. The name must be one of the
 * alternatives in NamePattern, matched in any casing, and the text after the colon is parsed into
 * a settings dictionary. Only the NMS names, canonical or alternative, create an instance; every
 * other case throws after logging a warning.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CommandLine;
using Calendar;


namespace Core {
    public static class ProtocolFactory {

        //This RegEx expression is used to parse out an protocol name portion of a string to be
        //used to load the proper NorviniaComm implemenation

        private const string NamePattern = "^(?<protocol>transp|norvinia_nmsg1p2|nmsg1p2|textprotocol):(?<protocolparams>.*)$";


        /// <summary>
        /// Collects every name=value pair found anywhere in the text; text between matches is
        /// skipped. Example: "errmode=1,trntmo=5000" gives errmode "1" and trntmo "5000". A value
        /// with characters outside the value class, such as bufreset=-1, finds no match, so that
        /// key is absent. A repeated name makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, string> ParseSettings( string settings )
        {
            Regex regex = new Regex("(?<name>[!|a-z|A-Z|_]+)=(?<value>[a-z|A-Z|0-9]+),?");
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            for( Match match = regex.Match( settings ); match.Success; match = match.NextMatch() )
            {
                dictionary.Add( match.Groups[ "name" ].Value, match.Groups[ "value" ].Value );
            }
            return dictionary;
        }
        /// <summary>
        /// Returns the name as written in the input, with its casing kept, or null when the string
        /// does not have the name:params form.
        /// </summary>
        public static string ExtractProtocolName( string protocolString )
        {
            Regex regex = new Regex(NamePattern, RegexOptions.IgnoreCase);
            Match match = regex.Match( protocolString );
            string Result;
            if( match.Success )
            {
                Result = match.Groups[ "protocol" ].Value;
            }
            else
            {
                Result = null;
            }
            return Result;
        }
        public static ProtocolBase CreateProtocol( string protocolString )
        {
            Regex regex = new Regex(NamePattern, RegexOptions.IgnoreCase);
            Match match = regex.Match( protocolString );
            if( match.Success )
            {
                Dictionary<string, string> dictionary = ProtocolFactory.ParseSettings( match.Groups[ "protocolparams" ].Value );
                // The short name is mapped to the canonical one so that both names reach the same
                // case, in any casing.
                switch( ( ( match.Groups[ "protocol" ].Value.ToLower() == NmsProtocol.NMSProtocolDeprName ) ? NmsProtocol.NMSProtocolName : match.Groups[ "protocol" ].Value.ToLower() ) )
                {
                    case NmsProtocol.NMSProtocolName:
                        // The parsed settings both configure the constructor and are kept on
                        // ProtocolSettings.
                        return new NmsProtocol( dictionary )
                        {
                            ProtocolSettings = dictionary
                        };
                }
                Log.Warning( "ProtocolFactory.GetProtocol: Unsupported protocol " + match.Groups[ "protocol" ].Value );
                // transp and textprotocol pass the name pattern but have no case here, so they end
                // in this exception.
                throw new Exception( "Not supported protocol:" + match.Groups[ "protocol" ].Value );
            }
            Log.Warning( "ProtocolFactory.GetProtocol: Improper protocol string " + protocolString );
            throw new Exception( "Improper protocol string: '" + protocolString + "'" );
        }
    }
}
