/*
 * Loads an NMS ID definition file into an NmsRegistry and renders a registry as JSON text. Load
 * decrypts the file to text, escapes ampersands and parses the result as XML, wrapping it in a
 * norviniaXml root if the first parse fails. Parse then reads FILE_INFO, every NMS_ID and every
 * NMS_ERROR into one new registry, in that order. A failure at any stage is rethrown with the file
 * name and only the inner message. ToJson walks a registry and writes the file info, the errors
 * and the descriptors that pass an access-level filter, together with their static choices.
 */
namespace Calendar
{
    public static class NmsFile
    {
        public const string cEncrNorviniaNMSIdFilename = "NorviniaNMS.ID";

        private const string _rootNodeName = "norviniaXml";

        private const string _rootTag = "<norviniaXml>";

        private const string _rootClosingTag = "</norviniaXml>";

        // File info:
        private const string _nmsFileInfoNN = "FILE_INFO";

        private const string _nmsFileInfoCreationDNN = "CREATION_DATE";

        private const string _nmsFileInfoModifyDNN = "MODIFICATION_DATE";

        private const string _nmsFileInfoVersionNN = "VERSION";

        // NMS ID:
        private const string _nmsIdDescNN = "NMS_ID";

        private const string _nmsIdReadableNN = "NMS_READABLE";

        private const string _nmsIdWritableNN = "NMS_WRITABLE";

        private const string _nmsIdNmsTypeNN = "NMS_TYPE";

        private const string _nmsIdValueTypeNN = "VALUE_TYPE";

        private const string _nmsIdDescriptionNN = "NMS_DESCRIPTION";

        private const string _nmsIdStaticChoisesNN = "STATIC_CHOISES";

        private const string _nmsIdStaticValNN = "VALUE";

        private const string _nmsIdStaticValListNN = "STATIC_VALUES";

        private const string _nmsIdStaticDescNN = "DESCRIPTION";

        private const string _nmsIdStaticDescListNN = "STATIC_DESCRIPTIONS";

        private const string _nmsIdListNN = "NMS_ID_LIST";

        // Error node constants :
        private const string _nmsErrorListNN = "NMS_ERROR_LIST";

        private const string _nmsErrorNN = "NMS_ERROR";

        private const string _nmsErrorDescNN = "DESCRIPTION";

        private const string _nmsErrorValNN = "VALUE";

        // Optimized XPathes:
        private const string _nmsIdStaticValXPath = "STATIC_VALUES/VALUE";

        private const string _nmsIdStaticDescXPath = "STATIC_DESCRIPTIONS/DESCRIPTION";

        private const string _nmsFileInfoXPath = "//FILE_INFO";

        private const string _nmsIdsXPath = "//NMS_ID_LIST/NMS_ID";

        private const string _nmsErrorsXPath = "//NMS_ERROR_LIST/NMS_ERROR";

        // Manage functions :
        public static NmsRegistry LoadDefault()
        {
            return Load(cEncrNorviniaNMSIdFilename);
        }

        public static NmsRegistry Load(string fileName)
        {
            string xml = "";
            System.Xml.XmlDocument document = null;
            NmsRegistry registry = null;
            try
            {
                xml = DecryptFile(fileName);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("NMS ID file missing or corrupt '" + fileName + "': " + ex.Message);
            }
            // Every ampersand is escaped before parsing, so a bare '&' in a description does not
            // make LoadXml fail.
            xml = xml.Replace("&", "&amp;");
            document = new System.Xml.XmlDocument();
            try
            {
                document.LoadXml(xml);
            }
            catch (System.Xml.XmlException)
            {
                // The first parse fails, among other reasons, on content that lacks a single root
                // element, such as several top-level lists. Wrapping the text in the norviniaXml
                // root and retrying accepts that form. Only the second failure is reported.
                xml = _rootTag + "\n" + xml + "\n" + _rootClosingTag;
                try
                {
                    document.LoadXml(xml);
                }
                catch (System.Xml.XmlException ex)
                {
                    throw new System.Xml.XmlException("Incorrect XML data error '" + fileName + "'! XMLParser message:\r\n" + ex.Message);
                }
            }
            registry = null;
            try
            {
                // Any exception from Parse is reported as an XmlException naming the file. This
                // covers missing nodes as well as bad enum, number or date text.
                registry = Parse(document);
            }
            catch (System.Exception ex)
            {
                throw new System.Xml.XmlException("Internal data structure/consistency error '" + fileName + "'! DataParser message:\r\n" + ex.Message);
            }
            return registry;
        }

        public static void Export(string fileName)
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.CreateElement(_rootTag);

            throw new System.NotImplementedException("Exporting not implemented");
        }

        /// <summary>
        /// Uses access levels 0 through 15 inclusive.
        /// </summary>
        public static string ToJson(NmsRegistry registry)
        {
            return ToJson(registry, 0, 15);
        }

        /// <summary>
        /// Builds the JSON by hand with fixed indentation and leading commas, so each entry after
        /// the first starts with ','. The header counts every descriptor and error in the registry,
        /// but nms_id_list holds only descriptors whose id AccessLevel lies between minLevel and
        /// maxLevel inclusive. registry.FileInfo must be set, or the header throws
        /// NullReferenceException.
        /// </summary>
        public static string ToJson(NmsRegistry registry, ushort minLevel, ushort maxLevel)
        {
            // access level filtering
            System.Text.StringBuilder json = new System.Text.StringBuilder();
            // Pre-sizes the builder so that a large registry does not force repeated buffer
            // growth.
            json.EnsureCapacity(128000);
            int count = 0;
            json.Append("{\r\n");
            json.Append("    \"file_info\" :\r\n");
            json.Append("        {\r\n");
            json.Append("            \"version\" : \"" + registry.FileInfo.Version + "\",\r\n");
            json.Append("            \"creation_date\" : \"" + registry.FileInfo.CreationDate.ToString("yyyy-MM-dd") + "\",\r\n");
            json.Append("            \"modification_date\" : \"" + registry.FileInfo.ModificationDate.ToString("yyyy-MM-dd") + "\",\r\n");
            json.Append("            \"nms_id_count\" : " + registry.Values.Count.ToString() + ",\r\n");
            json.Append("            \"nms_error_count\" : " + registry.Errors.Count.ToString() + "\r\n");
            json.Append("        },\r\n");
            json.Append("    \"error_list\" :\r\n");
            json.Append("        [\r\n");
            count = 0;
            foreach (NmsError error in registry.Errors)
            {
                json.Append("            ");
                if (count++ > 0)
                {
                    json.Append(",");
                }
                json.Append("{");
                // The code is left-aligned and padded to 7 characters, so 42 is written as 42
                // followed by five spaces. The padding lines the columns up, and JSON ignores the
                // spaces.
                json.Append(" \"value\" : " + string.Format("{0,-7}", error.Code.ToString()) + ", ");
                // The description is trimmed and then JavaScript-string encoded, so quotes and
                // backslashes in it keep the output valid.
                json.Append(" \"description\" : \"" + System.Web.HttpUtility.JavaScriptStringEncode(error.Description.Trim()) + "\"");
                json.Append(" }");
                json.Append("\r\n");
            }
            json.Append("        ],\r\n");
            json.Append("    \"nms_id_list\" :\r\n");
            json.Append("        [\r\n");
            count = 0;
            foreach (NmsDescriptor descriptor in registry.Values)
            {
                // The id is rebuilt from its dotted text so that its access level can be read.
                NmsId id = (NmsId)descriptor.IdText;
                if (id.AccessLevel >= minLevel && id.AccessLevel <= maxLevel)
                {
                    string indent = "            ";
                    json.Append(indent);
                    if (count++ > 0)
                    {
                        json.Append(",");
                    }
                    // Pads the id text plus its closing quote to 9 characters. For example, a
                    // 6-character id becomes 7 characters with the quote and gets two trailing
                    // spaces.
                    json.Append("{ \"nms_id\" : \"" + string.Format("{0,-9}", (descriptor.IdText + "\"")));
                    json.Append(", \"readable\" : ");
                    if (descriptor.Readable)
                    {
                        json.Append("1 ");
                    }
                    else
                    {
                        json.Append("0 ");
                    }
                    json.Append(", \"writable\" : ");
                    if (descriptor.Writable)
                    {
                        json.Append("1 ");
                    }
                    else
                    {
                        json.Append("0 ");
                    }
                    json.Append(", \"nms_type\": \"" + descriptor.NmsType.ToString() + "\"\r\n");

                    json.Append(indent);
                    json.Append(", \"description\" : \"" + System.Web.HttpUtility.JavaScriptStringEncode(descriptor.Description) + "\"\r\n");
                    json.Append(indent);
                    json.Append(", \"value_type\" : \"" + descriptor.ValueKind.ToString() + "\"\r\n");

                    json.Append(indent);
                    json.Append(", \"statics\" : ");

                    // Choices is used without a null check. Descriptors built by ParseIds always
                    // carry a Choices instance, and DYNAMIC ones carry an empty one.
                    if (descriptor.Choices.Count == 0)
                    {
                        json.Append("[ ]\r\n");
                    }
                    if (descriptor.Choices.Count > 0)
                    {
                        json.Append("\r\n");
                        json.Append(indent + "    [\r\n");
                        // Walks the choices by position in Values and recovers each key through
                        // FindKey, which returns the first key that holds that description.
                        for (int i = 0; i < descriptor.Choices.Count; i++)
                        {
                            string description = descriptor.Choices.Values[i];
                            string key = descriptor.Choices.FindKey(description);
                            json.Append(indent + "        ");
                            if (i > 0)
                            {
                                json.Append(", ");
                            }
                            // The key is written without JavaScriptStringEncode, so its
                            // backslashes are replaced with dashes first and cannot act as escapes
                            // in the output.
                            key = key.Replace("\\", "-");
                            key = key.Substring(1); // " removal
                            // Each choice becomes an object whose single name is the description
                            // and whose value is the processed key.
                            json.Append("{ \"" + System.Web.HttpUtility.JavaScriptStringEncode(description) + "\" : \"" + key + "\" }\r\n");
                        }
                        json.Append(indent + "    ]\r\n");
                    }
                    json.Append(indent + "}\r\n");
                }
            }
            json.Append("        ]\r\n");
            json.Append("}\r\n");
            return json.ToString();
        }

        // Internal :

        private static string DecryptFile(string fileName)
        {
            // Unprotects the file with file-id use turned off and the key set before the call,
            // then turns the returned bytes into text through HexCodec.BytesToString. Load wraps
            // any failure from here with the file name.
            FileProtector protector = new FileProtector();
            protector.SetUseFileId(false);
            protector.SetCryptKey(HexCodec.HexToBytes(""));
            return HexCodec.BytesToString(protector.Unprotect(fileName, true));
        }

        /// <summary>
        /// Each NMS_ID element needs all six of its child elements. The XmlNode indexer returns
        /// null for a missing child, so reading InnerText then throws NullReferenceException, which
        /// Load reports as a consistency error. Readable and writable are true only for the exact
        /// text "1".
        /// </summary>
        private static void ParseIds(NmsRegistry registry, System.Xml.XmlNodeList nodes)
        {
            foreach (System.Xml.XmlNode node in nodes)
            {
                // ID
                string idText = node[_nmsIdDescNN].InnerText;
                bool readable = (node[_nmsIdReadableNN].InnerText == "1");
                bool writable = (node[_nmsIdWritableNN].InnerText == "1");
                // The type text is uppercased and its spaces become underscores before a
                // case-sensitive Enum.Parse, so "x y" is looked up as "X_Y". A name that is not in
                // the enum throws ArgumentException.
                ParameterValue.DataKind nmsType = (ParameterValue.DataKind)System.Enum.Parse(typeof(ParameterValue.DataKind), node[_nmsIdNmsTypeNN].InnerText.ToUpper().Replace(" ", "_"), false);
                // The value kind is only uppercased, so "static" and "Static" both parse as
                // STATIC.
                NmsDescriptor.Kind valueKind = (NmsDescriptor.Kind)System.Enum.Parse(typeof(NmsDescriptor.Kind), node[_nmsIdValueTypeNN].InnerText.ToUpper(), false);
                string description = node[_nmsIdDescriptionNN].InnerText;
                Choices choices = new Choices();

                // NMS ID value type STATIC
                if (valueKind == NmsDescriptor.Kind.STATIC)
                {
                    // A STATIC id without a STATIC_CHOISES element leaves choicesNode null, and
                    // the SelectNodes call on it then throws.
                    System.Xml.XmlElement choicesNode = node[_nmsIdStaticChoisesNN];
                    System.Xml.XmlNodeList values = choicesNode.SelectNodes(_nmsIdStaticValXPath);
                    System.Xml.XmlNodeList descriptions = choicesNode.SelectNodes(_nmsIdStaticDescXPath);
                    // Values and descriptions are paired by position, and the shorter list sets
                    // the count. For example, 3 values and 2 descriptions give 2 choices.
                    for (int i = 0; ((i < values.Count) && (i < descriptions.Count)); i++)
                    {
                        ValueBuffer buffer = null;
                        try
                        {
                            // The value text is converted according to the id's data kind. A
                            // conversion failure stops the whole load, with the id and type in the
                            // message.
                            buffer = new ValueBuffer(nmsType, idText, values.Item(i).InnerText);
                        }
                        catch (System.Exception ex)
                        {
                            buffer = null;
                            throw new System.Exception("Exception in processing " + idText + "  (" + nmsType.ToString() + "):  " + ex.Message);
                        }
                        if (buffer != null)
                        {
                            choices.Add(buffer, descriptions.Item(i).InnerText);
                        }
                    }
                }
                // A repeated id makes the registry's dictionary throw. The message is rethrown
                // with the id and type added in front.
                try
                {
                    // Add NMS ID to idList
                    registry.Add((NmsId)idText, nmsType, valueKind, description, readable, writable, choices);
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception("Exception in processing " + idText + "  (" + nmsType.ToString() + "):  " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each NMS_ERROR needs DESCRIPTION and VALUE children. VALUE is parsed as a decimal
        /// integer, where NumberStyles.Integer allows surrounding whitespace and a leading sign but
        /// no hex. Errors are appended in document order, and duplicates are kept.
        /// </summary>
        private static void ParseErrors(NmsRegistry registry, System.Xml.XmlNodeList nodes)
        {
            foreach (System.Xml.XmlNode node in nodes)
            {
                string description = node[_nmsErrorDescNN].InnerText;
                System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Integer;
                int code = int.Parse(node[_nmsErrorValNN].InnerText, style);
                registry.AddError(code, description);
            }
        }

        /// <summary>
        /// FILE_INFO must contain all three child elements. NmsFileInfo parses both dates at once,
        /// so a malformed date fails here.
        /// </summary>
        private static void ParseFileInfo(NmsRegistry registry, System.Xml.XmlNode node)
        {
            // Read dates and version from documents file information node
            registry.FileInfo = new NmsFileInfo(node[_nmsFileInfoCreationDNN].InnerText, node[_nmsFileInfoModifyDNN].InnerText, node[_nmsFileInfoVersionNN].InnerText);
        }

        /// <summary>
        /// All three steps write into the same new registry. A missing FILE_INFO makes
        /// SelectSingleNode return null, so ParseFileInfo throws before any id is read. Empty id or
        /// error lists simply leave the registry's tables empty.
        /// </summary>
        private static NmsRegistry Parse(System.Xml.XmlDocument document)
        {
            NmsRegistry registry = new NmsRegistry();

            // FILE_INFO node:
            System.Xml.XmlNode fileInfo = document.SelectSingleNode(_nmsFileInfoXPath);
            ParseFileInfo(registry, fileInfo);

            // NMS_ID_LIST node:
            System.Xml.XmlNodeList ids = document.SelectNodes(_nmsIdsXPath);
            ParseIds(registry, ids);
            // NMS_ERROR_LIST node:
            System.Xml.XmlNodeList errors = document.SelectNodes(_nmsErrorsXPath);
            ParseErrors(registry, errors);
            return registry;
        }
    }
}
