/*
 * Holds the raw program argument text and the parsed arguments as a name-value collection.
 */
using System.Collections.Specialized;

namespace CommandLine
{
    /// <summary>
    /// The parsed command-line arguments, keyed by the switch's long name.
    /// </summary>
    public class Argumentlist
    {
        private NameValueCollection _arguments = new NameValueCollection();

        public string ProgramArguments;

        public Argumentlist()
        {
        }

        public Argumentlist(string programArguments)
        {
            ProgramArguments = programArguments;
        }

        public void ConvertFrom(NameValueCollection arguments)
        {
            // Copies the given collection, so later changes to the source do not reach this list.
            _arguments = new NameValueCollection(arguments);
        }

        public NameValueCollection GetArguments()
        {
            return _arguments;
        }
    }
}
