/*
 * Holds the in-memory model of an NMS ID definition set. NmsRegistry maps each NmsId to an
 * NmsDescriptor, and it also keeps a list of NmsError code and description pairs plus one
 * NmsFileInfo with a version and two dates. Each descriptor carries read and write flags, a data
 * kind, a DYNAMIC or STATIC value kind and a Choices table. Choices maps the HexText of a
 * ValueBuffer to a readable description and supports lookup in both directions. Descriptors,
 * errors and file info are fixed once they are built; the registry grows through its Add and
 * AddError calls and through its FileInfo setter.
 */
namespace Calendar
{

    /// <summary>
    /// An immutable code and description pair, fixed by the constructor and exposed read-only.
    /// </summary>
    public class NmsError
    {
        public string Description
        {
            get
            {
                return this._errorDescription;
            }
        }

        public int Code
        {
            get
            {
                return this._errorCode;
            }
        }

        public NmsError(int code, string description)
        {
            this._errorDescription = description;
            this._errorCode = code;
        }

        private string _errorDescription;

        private int _errorCode;
    }

    public class NmsDescriptor
    {
        public Choices Choices
        {
            get
            {
                return this._choises;
            }
        }

        public Kind ValueKind
        {
            get
            {
                return this._valueType;
            }
        }

        public ParameterValue.DataKind NmsType
        {
            get
            {
                return this._type;
            }
        }

        public bool Readable
        {
            get
            {
                return this._readable;
            }
        }

        public bool Writable
        {
            get
            {
                return this._writable;
            }
        }

        /// <summary>
        /// The id is stored as an NmsId and rendered through FormatDotted on every read.
        /// NmsRegistry.Add(NmsDescriptor) and ToJson cast this text back to NmsId, so that text
        /// form has to convert back to the same id.
        /// </summary>
        public string IdText
        {
            get
            {
                return this._nmsId.FormatDotted();
            }
        }

        public string Description
        {
            get
            {
                return this._description;
            }
        }

        /// <summary>
        /// No argument is checked here. Choices may be null, as it is for the registry's unknown
        /// descriptor, so code that reads Choices from an arbitrary descriptor has to allow for
        /// that.
        /// </summary>
        public NmsDescriptor(NmsId id, ParameterValue.DataKind nmsType, Kind valueKind, string description, bool readable, bool writable, Choices choices)
        {
            this._nmsId = id;
            this._readable = readable;
            this._writable = writable;
            this._type = nmsType;
            this._description = description;
            this._valueType = valueKind;
            this._choises = choices;
        }

        private Choices _choises;

        private Kind _valueType;

        private ParameterValue.DataKind _type;

        private bool _readable;

        private bool _writable;

        private NmsId _nmsId;

        private string _description;

        /// <summary>
        /// The parser fills Choices only for STATIC ids; DYNAMIC descriptors get an empty Choices
        /// table.
        /// </summary>
        public enum Kind
        {
            DYNAMIC,
            STATIC
        }
    }

    /// <summary>
    /// The table of allowed values for an id, keyed by ValueBuffer.HexText with the description as
    /// the value. Keys are unique because the backing Dictionary rejects duplicates.
    /// </summary>
    public class Choices
    {
        public int Count
        {
            get
            {
                return this._choiseContainer.Count;
            }
        }

        public System.Collections.Generic.Dictionary<string, string>.KeyCollection Keys
        {
            get
            {
                return this._choiseContainer.Keys;
            }
        }

        /// <summary>
        /// Copies the dictionary values into a new array on every call, so indexing this property
        /// inside a loop rebuilds the array each time. The order follows the dictionary's
        /// enumeration, which lines up with Keys as long as the table is not changed in between.
        /// </summary>
        public string[] Values
        {
            get
            {
                System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
                values.AddRange(this._choiseContainer.Values);
                return values.ToArray();
            }
        }

        public System.Collections.Generic.List<string> KeyList()
        {
            return new System.Collections.Generic.List<string>(this._choiseContainer.Keys);
        }

        /// <summary>
        /// Does a reverse lookup from description to key. The first pass takes the first exact
        /// match. The second pass retries case-insensitively through ToLower, so "Off" finds a
        /// stored "OFF" only when no exact "Off" exists. With duplicate descriptions the first key
        /// in enumeration order wins. No match throws IndexOutOfRangeException instead of returning
        /// null.
        /// </summary>
        public string FindKey(string description)
        {
            foreach (string key in this._choiseContainer.Keys)
            {
                if (this._choiseContainer[key] == description)
                {
                    return key;
                }
            }
            foreach (string key in this._choiseContainer.Keys)
            {
                if (this._choiseContainer[key].ToLower() == description.ToLower())
                {
                    return key;
                }
            }
            throw new System.IndexOutOfRangeException("description does not exists on choises");
        }

        /// <summary>
        /// Keyed by the buffer's HexText, so two buffers with equal HexText collide, and
        /// Dictionary.Add then throws ArgumentException.
        /// </summary>
        public void Add(ValueBuffer value, string description)
        {
            this._choiseContainer.Add(value.HexText, description);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the value is not one of the choices; call Contains
        /// first if that can happen.
        /// </summary>
        public string Lookup(ValueBuffer value)
        {
            return this._choiseContainer[value.HexText];
        }

        /// <summary>
        /// Works like Lookup but takes a key already in HexText form, such as one taken from Keys
        /// or returned by FindKey.
        /// </summary>
        public string LookupKey(string key)
        {
            return this._choiseContainer[key];
        }

        public bool Contains(ValueBuffer value)
        {
            return this._choiseContainer.ContainsKey(value.HexText);
        }

        private System.Collections.Generic.Dictionary<string, string> _choiseContainer = new System.Collections.Generic.Dictionary<string, string>();
    }

    // <FILE_INFO>
    //   <CREATION_DATE>04.12.2008</CREATION_DATE> 
    //   <MODIFICATION_DATE>27.01.2014</MODIFICATION_DATE> 
    //   <VERSION>1.0.0.26491</VERSION> 
    // </FILE_INFO>
    public class NmsFileInfo
    {
        public string Version
        {
            get
            {
                return this._version;
            }
        }

        public System.DateTime CreationDate
        {
            get
            {
                return this._creation;
            }
        }

        public System.DateTime ModificationDate
        {
            get
            {
                return this._modification;
            }
        }

        /// <summary>
        /// Reads the day, the month and a four-digit year, where the day and month may have one or
        /// two digits. The unescaped '.' in the pattern accepts any single separator character.
        /// Text that matches but holds an impossible value, such as month 13, reaches the DateTime
        /// constructor, which throws ArgumentOutOfRangeException. Text that does not match at all
        /// throws a plain Exception that quotes the input.
        /// </summary>
        private System.DateTime ParseDate(string text)
        {
            System.Text.RegularExpressions.Match match = dateMatch.Match(text);
            if (match.Success)
            {
                return new System.DateTime(int.Parse(match.Groups["year"].Value), int.Parse(match.Groups["month"].Value), int.Parse(match.Groups["day"].Value));
            }
            throw new System.Exception("Given date was not in correct format. Input was : " + text);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this regex is ready when the
        /// constructor calls ParseDate.
        /// </summary>
        private System.Text.RegularExpressions.Regex dateMatch = new System.Text.RegularExpressions.Regex("^(?<day>[0-9]?[0-9]).(?<month>[0-9]?[0-9]).(?<year>[0-9][0-9][0-9][0-9])$");

        /// <summary>
        /// Both dates are parsed here, so a malformed date makes construction throw and no
        /// NmsFileInfo is produced.
        /// </summary>
        public NmsFileInfo(string creationDate, string modificationDate, string version)
        {
            this._creation = this.ParseDate(creationDate);
            this._modification = this.ParseDate(modificationDate);
            this._version = version;
        }

        private string _version;

        private System.DateTime _creation;

        private System.DateTime _modification;
    }

    public class NmsRegistry
    {
        /// <summary>
        /// A placeholder descriptor with id 0, kind NONE, no access and null Choices. This class
        /// never puts it into the id table, so Values, FindById and FindByText do not return it.
        /// </summary>
        public NmsDescriptor UnknownDescriptor
        {
            get
            {
                return this._unknownDesc;
            }
        }

        public NmsFileInfo FileInfo
        {
            get
            {
                return this._fileInfo;
            }
            set
            {
                this._fileInfo = value;
            }
        }

        /// <summary>
        /// Wraps the live error list in a new ReadOnlyCollection on each call. The wrapper does not
        /// copy the list, so errors added later through AddError also appear in a collection
        /// obtained earlier.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<NmsError> Errors
        {
            get
            {
                return new System.Collections.ObjectModel.ReadOnlyCollection<NmsError>(this._errors);
            }
        }

        public void AddError(int code, string description)
        {
            this._errors.Add(new NmsError(code, description));
        }

        public System.Collections.Generic.Dictionary<NmsId, NmsDescriptor>.ValueCollection Values
        {
            get
            {
                return this._idList.Values;
            }
        }

        /// <summary>
        /// Keys the entry by converting IdText back to an NmsId instead of using the descriptor's
        /// stored id. A duplicate id makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void Add(NmsDescriptor descriptor)
        {
            this._idList.Add((NmsId)descriptor.IdText, descriptor);
        }

        public void Add(NmsId id, ParameterValue.DataKind nmsType, NmsDescriptor.Kind valueKind, string description, bool readable, bool writable, Choices choices)
        {
            this._idList.Add(id, new NmsDescriptor(id, nmsType, valueKind, description, readable, writable, choices));
        }

        /// <summary>
        /// Returns null for an unknown id, whereas GetById throws KeyNotFoundException in that
        /// case.
        /// </summary>
        public NmsDescriptor FindById(NmsId id)
        {
            if (!this._idList.ContainsKey(id))
            {
                return null;
            }
            return this._idList[id];
        }

        /// <summary>
        /// Builds an NmsId from the text and looks it up, returning null when no descriptor has
        /// that id.
        /// </summary>
        public NmsDescriptor FindByText(string text)
        {
            NmsId id = new NmsId(text);
            if (!this._idList.ContainsKey(id))
            {
                return null;
            }
            return this._idList[id];
        }

        public NmsDescriptor GetById(NmsId id)
        {
            return this._idList[id];
        }

        private NmsFileInfo _fileInfo;

        private NmsDescriptor _unknownDesc = new NmsDescriptor(new NmsId(0), ParameterValue.DataKind.NONE, NmsDescriptor.Kind.DYNAMIC, "Unknown value type.", false, false, null);

        private System.Collections.Generic.List<NmsError> _errors = new System.Collections.Generic.List<NmsError>();

        private System.Collections.Generic.Dictionary<NmsId, NmsDescriptor> _idList = new System.Collections.Generic.Dictionary<NmsId, NmsDescriptor>();
    }
}
