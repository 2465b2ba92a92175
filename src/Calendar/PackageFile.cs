/*
 * Builds, loads and queries XML deployment packages: a root deployment element holding a header
 * and an original section, which in turn holds product items and Base64-encoded attachment files.
 * WritePackage streams a new document to disk, reloads it into the shared _xmlDoc, stamps a
 * checksum into the header and saves it again. LoadAndVerify fills the same _xmlDoc from an
 * existing file, and every reader, editor and extractor queries or edits that in-memory document
 * afterwards. Any edit after loading needs UpdateChecksum before Save, or the next LoadAndVerify
 * reports an invalid checksum.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.IO;

using Ionic.Zlib;

namespace Calendar
{
    /// <summary>
    /// Holds one package document in _xmlDoc, so WritePackage or LoadAndVerify must run before the
    /// query methods, which otherwise find no nodes.
    /// </summary>
    public class PackageFile
    {
        /// <summary>
        /// Compared as decimal text against the vermajor tag by CheckVersion and written by
        /// WritePackage; nothing shown assigns it, so it keeps the ushort default of 0.
        /// </summary>
        private ushort _verMajor;
        /// <summary>
        /// Polynomial and seed below are passed to Crc32.Compute for both the document checksum and
        /// each attachment's content checksum.
        /// </summary>
        private uint _crcPolynomial = 0xEDB88320;
        private uint _crcSeed = 0xFFFFFFFF;
        /// <summary>
        /// Serialized as decimal text, so 0x03 is written and compared as "3".
        /// </summary>
        private ushort _verMinor = 0x03;

        /// <summary>
        /// Shared by every method below; each load replaces its contents.
        /// </summary>
        private XmlDocument _xmlDoc = new XmlDocument(); 

        public PackageFile()
        {
        }       
        /// <summary>
        /// Writes a new PFF file with the given header tags and products
        /// </summary> 
        /// <param name="path">Path of the PFF file to create</param>
        /// <param name="infoTags">Information tags written to the header</param>
        /// <param name="products">Products to write</param>
        public void WritePackage(string path
            , System.Collections.Specialized.NameValueCollection infoTags
            , List<ProductDescriptor> products)
        {
            // The using declaration disposes the stream at method exit, but the stream is also
            // closed explicitly below so the file can be reopened by _xmlDoc.Load.
            using var fs = new FileStream(path,FileMode.Create);
            var textWriter = new XmlTextWriter(fs, Encoding.UTF8);

            textWriter.Formatting = Formatting.Indented;

            textWriter.WriteStartDocument();
            textWriter.WriteStartElement("deployment");

            textWriter.WriteStartElement("header");
            textWriter.WriteElementString("vermajor", _verMajor.ToString());
            textWriter.WriteElementString("verminor", _verMinor.ToString());
            // Enumerating a NameValueCollection yields its keys; each tag becomes an element named
            // after the key and is written before originalchecksum, so the checksum covers it.
            foreach (string key in infoTags)
            {
                textWriter.WriteElementString(key, infoTags[key]);
            }
            // Written as an empty placeholder; UpdateChecksum fills it after reload. The checksum
            // hashes only the header text before this tag, so tags written after it, such as
            // customchecksum and satelchecksum, are not covered.
            textWriter.WriteStartElement("originalchecksum");
            textWriter.WriteEndElement();
            textWriter.WriteElementString("customchecksum", "");
            textWriter.WriteElementString("satelchecksum", "");
            textWriter.WriteEndElement();

            textWriter.WriteStartElement("original");
            // The timestamp lives inside original, so it is part of the checksummed content and
            // differs on every write.
            textWriter.WriteElementString("modified_utc_ts", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"));

            textWriter.WriteStartElement("items");
            foreach (ProductDescriptor child in products)
            {
                textWriter.WriteStartElement("item");
                textWriter.WriteElementString("productname", child.productName);

                textWriter.WriteStartElement("identification");
                // The three lists below use the same method layout that ReadMethods parses back by
                // group name.
                foreach (IdentificationStep method in child.identificationMethods)
                {
                    PackageFile.WriteMethod(textWriter, method);
                }
                textWriter.WriteElementString("expression", child.expression);
                textWriter.WriteEndElement();

                textWriter.WriteStartElement("inittransfer");
                foreach (IdentificationStep method in child.inittransfer)
                {
                    PackageFile.WriteMethod(textWriter, method);
                }
                textWriter.WriteEndElement();

                textWriter.WriteStartElement("prerun");
                foreach (IdentificationStep method in child.prerun)
                {
                    PackageFile.WriteMethod(textWriter, method);
                }
                textWriter.WriteEndElement();

                textWriter.WriteStartElement("postrun");
                foreach (IdentificationStep method in child.postrun)
                {
                    PackageFile.WriteMethod(textWriter, method);
                }
                textWriter.WriteEndElement();
                textWriter.WriteElementString("attachmentid", child.attachmentid);
                // Fixed values written regardless of the descriptor; only the descriptor fields
                // above and reboot, selectors and required vary per item.
                textWriter.WriteElementString("applytype", "flash");
                textWriter.WriteElementString("type", "");
                textWriter.WriteElementString("reboot", child.reboot.ToString());
                textWriter.WriteElementString("selectors", child.selectors);
                textWriter.WriteElementString("description", "");
                textWriter.WriteElementString("targetpath", "");
                textWriter.WriteElementString("required", child.required.ToString());
                textWriter.WriteEndElement();
            }
            textWriter.WriteEndElement();

            textWriter.WriteStartElement("attachments");
            // Maps an attachment path to the ID last written for it, so a file is embedded once
            // per consecutive path and ID pair. For products (p, 1), (p, 1), (p, 2) the first and
            // third are written. TryGetValue leaves id null for an unseen path, which never equals
            // a non-empty ID.
            var attList = new Dictionary<string, string>();
            foreach (ProductDescriptor child in products)
            {
                if (!string.IsNullOrEmpty(child.attachment) && !string.IsNullOrEmpty(child.attachmentid))
                {
                    string id = "";
                    attList.TryGetValue(child.attachment, out id);
                    if (id != child.attachmentid)
                    {
                        this.WriteAttachment(ref textWriter, child);
                        attList[child.attachment] = child.attachmentid;
                    }
                }
            }            
            // Closes attachments, then original, then deployment.
            textWriter.WriteEndElement(); 
            textWriter.WriteEndElement();
            textWriter.WriteEndElement();

            textWriter.WriteEndDocument();

            // Flushing and closing before the reload makes the file on disk complete when
            // _xmlDoc.Load reads it.
            textWriter.Flush();
            fs.Flush();

            textWriter.Close();
            fs.Close();

            // The checksum is computed from the parsed document's InnerXml, not the raw written
            // text, so it matches what LoadAndVerify recomputes after loading the saved file.
            _xmlDoc.Load(path);

            this.UpdateChecksum();
            
            // Overwrites the file with the document now carrying the checksum.
            _xmlDoc.Save(path);                        
        }
       
        /// <summary>
        /// Checks the file existence and compatibility by Identification methods
        /// </summary> 
        /// <param name="products"> List of products to check </param>
        /// <param name="text"> Result of checking </param>
        /// <returns> True if identification is OK. 
        /// If false, the <paramref name="text"/> contains the detailed information</returns>
        public bool ValidateFirmware(List<ProductDescriptor> products
            , out string text)
        {
            // Problems accumulate as newline-separated lines; products lacking an attachment path
            // or ID are skipped and add nothing.
            text = "";
            foreach (ProductDescriptor p in products)
            {
                if (!string.IsNullOrEmpty(p.attachment) && !string.IsNullOrEmpty(p.attachmentid))
                {
                    string fileId;
                    // Reads the file ID from the attachment path on disk, not from content
                    // embedded in the loaded document.
                    if (TryReadFileId(p.attachment, out fileId))
                    {
                        bool validAttachment = false;
                        foreach (var m in p.identificationMethods)
                        {
                            // A method accepts the file when its response begins with the file ID;
                            // an empty identification list therefore always produces a message.
                            if (m.response.IndexOf(fileId) == 0)
                            {
                                validAttachment = true;
                                break;
                            }
                        }
                        if (!validAttachment)
                        {
                            text = (text.Length > 0 ? text + "\n" : text)
                                + "- Subunit '" + p.productName
                                + "' FW file compatibility is not verified by any of Identification method! FW file ID is '"
                                + fileId + "'";
                        }
                    }
                    else
                    {
                        text = (text.Length > 0 ? text + "\n" : text)
                            + "- File " + p.attachment + " can't be loaded. Invalid FW file";
                    }
                }
            }
            // True only when no product added a message.
            return text.Length == 0;
        }

        /// <summary>
        /// Gets the FW file ID of an attachment in the PFF
        /// </summary>
        /// <param name="attachmentId">Attachment unique identifier</param>
        /// <returns>Extracted FW file ID</returns>
        public string DecryptAttachment(string attachmentId)
        {
            // Unlike TryReadFileId, this works on the embedded Base64 content of the loaded
            // document rather than a file on disk.
            var attNode = FindAttachmentNode(attachmentId);
            if (attNode == null)
            {
                throw new ApplicationException("No attachment found by ID '" + attachmentId + "'");
            }
            // Errors in finding the node or decoding Base64 propagate; only failures inside
            // unprotecting are swallowed below.
            byte[] buff = Convert.FromBase64String (attNode.SelectSingleNode("content").InnerText);
            string result = "";
            var reader = new FileProtector();
            reader.SetUseFileId(true);
            reader.SetDataCompressed(true);
            reader.SetPassiveFileId(true);
            reader.SetCryptKey(HexCodec.HexToBytes(""));
            try
            {
                // Any exception from unprotecting is caught and the method returns an empty string
                // instead of throwing.
                reader.Unprotect(buff, true);

                result = reader.GetFileId();
            }
            catch (Exception) { }

            return result;
        }


        /// <summary>
        /// Returns true only if unprotecting the file at filePath completes without an exception;
        /// the decoded data goes to a memory stream that is discarded, since only the ID is wanted.
        /// </summary>
        private bool TryReadFileId(string filePath
                , out string fileId)
        {
            bool result = false;
            fileId = string.Empty;
            var reader = new FileProtector();
            reader.SetUseFileId(true);
            reader.SetDataCompressed(true);
            reader.SetPassiveFileId(true);
            var ms = new MemoryStream();
            reader.SetCryptKey(HexCodec.HexToBytes(""));
            try
            {

                reader.UnprotectToStream(filePath, ref ms, true);

                fileId = reader.GetFileId ();
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                // Closed in finally so the buffer is released on both success and failure.
                ms.Close();
            }
            return result;
        }

        /// <summary>
        /// Compares checksum for current version of the PFF with saved checksum
        /// </summary> 
        /// <returns>True if the saved checksum matches the calculated one</returns>
        private bool VerifyChecksum()
        {
            // Throws when the tag is absent, so a file without it never reaches the version check
            // in LoadAndVerify.
            XmlNode oldCsum = _xmlDoc.SelectSingleNode("//deployment/header/originalchecksum");
            if (oldCsum == null)
            {
                throw new ApplicationException("<originalchecksum> tag is not found!");
            }
            // Compared as exact text, so a stored lowercase hex value never matches
            // ComputeChecksum's uppercase output.
            string savedCsum = oldCsum.InnerXml;
            string calcCsum = this.ComputeChecksum();

            return (savedCsum == calcCsum);
        }

        /// <summary>
        /// Throws the same message for a missing major tag, a missing minor tag or a mismatch. The
        /// comparison is textual, so a stored verminor of "03" fails where "3" passes.
        /// </summary>
        private void CheckVersion()
        {
            XmlNode majorNode = _xmlDoc.SelectSingleNode("//deployment/header/vermajor");
            XmlNode minorNode = _xmlDoc.SelectSingleNode("//deployment/header/verminor");
            if (majorNode == null)
            {
                throw new ApplicationException("Old version of pff file!");
            }
            if (minorNode == null)
            {
                throw new ApplicationException("Old version of pff file!");
            }
            if (majorNode.InnerText != _verMajor.ToString() || minorNode.InnerText != _verMinor.ToString())
            {
                throw new ApplicationException("Old version of pff file!");
            }
        }
        /// <summary>
        /// Loads the PFF file
        /// </summary> 
        /// <param name="file"> Path to PFF file to load </param> 
        /// <param name="validCsum"> True if the saved checksum is valid </param> 
        public void LoadAndVerify(string file
            , out bool validCsum)
        {
            // Load replaces any previously loaded document.
            _xmlDoc.Load(file);

            // The checksum is evaluated before the version check; if CheckVersion then throws, the
            // caller gets the exception rather than the result.
            validCsum = this.VerifyChecksum();
            this.CheckVersion();

        }

        /// <summary>
        /// Writes values as given. ReadMethods escape-decodes request and response data for
        /// protocols other than "Raw", so such values must already be in that escaped form to read
        /// back unchanged.
        /// </summary>
        private static void WriteMethod(XmlTextWriter writer, IdentificationStep step)
        {
            writer.WriteStartElement("method");
            
            // The id element is optional; ReadMethods reads a missing id as an empty string.
            if (step.id != "")
            {
                writer.WriteElementString("id", step.id);
            }

            writer.WriteElementString("protocol", step.protocol);
            writer.WriteStartElement("request");
            writer.WriteElementString("type", step.request.type);
            writer.WriteElementString("id", step.request.id);
            writer.WriteElementString("data", step.request.data);
            writer.WriteEndElement();

            writer.WriteStartElement("response");
            writer.WriteElementString("data", step.response);
            writer.WriteEndElement();

            writer.WriteElementString("subunit", step.subunit);

            writer.WriteEndElement();

        }

        /// <summary>
        /// Copies the raw UTF-16 code units in memory order, two bytes per character, so "AB"
        /// becomes 41 00 42 00 on a little-endian machine. The checksum thus depends on this byte
        /// layout, not on the XML's text encoding.
        /// </summary>
        private static byte[] StringToBytes(string text)
        {
            byte[] result = new byte[text.Length * 2];
            Buffer.BlockCopy(text.ToCharArray (), 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Edits only the first node matching xpath and does not refresh the checksum; call
        /// UpdateChecksum afterwards if the node lies in the checksummed region.
        /// </summary>
        public bool TrySetNodeXml(string xpath
            , string innerXml)
        {
            var node = _xmlDoc.SelectSingleNode(xpath);
            if (node == null)
            {
                return false;
            }
            node.InnerXml = innerXml;
            return true; 
        }

        /// <summary>
        /// Hashes the header's inner XML up to the originalchecksum tag, followed by the whole
        /// original section, so the stored checksum itself and later header tags never affect the
        /// result. The CRC is formatted as uppercase hex without leading zeros, so 0x0000ABCD gives
        /// "ABCD". This must stay identical to the computation in UpdateChecksum for VerifyChecksum
        /// to pass.
        /// </summary>
        public string ComputeChecksum()
        {
            string innerXml = _xmlDoc.SelectNodes("//deployment/original").Item(0).InnerXml;
            string text = _xmlDoc.SelectNodes("//deployment/header").Item(0).InnerXml;
            text = text.Substring(0, text.IndexOf("<originalchecksum"));
            byte[] bytes = StringToBytes(text + innerXml);
            uint crc = Crc32.Compute(_crcPolynomial, _crcSeed, bytes);
            return crc.ToString("X");
        }


        /// <summary>
        /// The trailing separator stops a sibling such as "out2" from matching base "out". For
        /// folder "out" and path "out/../x.tmp", the full path resolves outside "out/" and the
        /// check returns false. The comparison ignores case, and an empty folder means the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        private XmlNode FindAttachmentNode(string attachmentId)
        {
            // The ID is inserted directly into the XPath, and the first attachment whose id text
            // equals it is returned, or null when none does.
            return _xmlDoc.SelectSingleNode("//deployment/original/attachments/attachment[id=\"" + attachmentId + "\"]");
        }
 
        /// <summary>
        /// Returns null unless the document has exactly one attachments section.
        /// </summary>
        private XmlNode GetAttachmentsNode()
        {
            var nodes = _xmlDoc.SelectNodes("//deployment/original/attachments");
            if (nodes == null || nodes.Count != 1)
            {
                return null;
            }
            return nodes[0];
        }

        /// <summary>
        /// Writes the decoded bytes exactly as embedded, replacing any existing file at path.
        /// </summary>
        public void ExtractAttachment(string attachmentId
            , string path)
        {
            XmlNode attNode = FindAttachmentNode(attachmentId);
            if (attNode == null)
            {
                throw new ApplicationException("No attachment found by ID '" + attachmentId + "'");
            }
            byte[] bytes = Convert.FromBase64String(attNode.SelectSingleNode("content").InnerText);
            File.WriteAllBytes(path, bytes);
        }
        /// <summary>
        /// Does nothing if an attachment with this ID already exists. It needs exactly one
        /// attachments section, because GetAttachmentsNode returns null otherwise, and it does not
        /// refresh the document checksum.
        /// </summary>
        public void AddAttachment(string attachmentId, string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string cs = Crc32.Compute(_crcPolynomial, _crcSeed, bytes).ToString("X");
            FileInfo fi = new FileInfo(path);
            string content = Convert.ToBase64String(bytes);
            if (FindAttachmentNode(attachmentId) == null)
            {
                XmlNode attachmentsNode = GetAttachmentsNode();
                XmlNode attachmentNode = _xmlDoc.CreateNode(XmlNodeType.Element, "attachment", "");
                string timestamp = fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss");
                // The element is built as markup text, with version left empty and encryption
                // fixed at 0, matching the element order WriteAttachment produces.
                attachmentNode.InnerXml = 
                      "<id>" + attachmentId + "</id>"
                    + "<version></version>"
                    + "<name>" + fi.Name + "</name>"
                    + "<size>" + fi.Length + "</size>"
                    + "<encryption>0</encryption>"
                    + "<utc_ts>" + timestamp + "</utc_ts>"
                    + "<content>" + content + "</content>"
                    + "<checksum>" + cs + "</checksum>";
                attachmentsNode.AppendChild(attachmentNode);
            }
        }
        /// <summary>
        /// Returns IDs in document order.
        /// </summary>
        public List<string> ListAttachmentIds()
        {
            List<string> list = new List<string>();

            XmlNode attNode = GetAttachmentsNode();
            foreach (XmlNode idNode in attNode.SelectNodes("attachment/id"))
                list.Add(idNode.InnerText);
            return list;            
        }

        /// <summary>
        /// Throws before writing anything if the file is missing, so WritePackage stops with the
        /// attachments element still open.
        /// </summary>
        private void WriteAttachment(
            ref XmlTextWriter writer
            , ProductDescriptor product)
        {
            if (!File.Exists(product.attachment))
            {
                throw new ApplicationException("File " + product.attachment + " can't be found");
            }
            // FW Data
            byte[] bytes = File.ReadAllBytes(product.attachment);
            // The checksum is taken over the raw file bytes before Base64 encoding.
            string cs = Crc32.Compute(_crcPolynomial, _crcSeed, bytes).ToString("X");
            FileInfo fileInfo = new FileInfo(product.attachment);
            // Build File 
            string content = Convert.ToBase64String(bytes);
            writer.WriteStartElement("attachment");
            writer.WriteElementString("id", product.attachmentid);
            writer.WriteElementString("version", product.version);
            writer.WriteElementString("name", fileInfo.Name);
            writer.WriteElementString("size", fileInfo.Length.ToString());
            writer.WriteElementString("encryption", product.encryption);
            writer.WriteElementString("utc_ts", fileInfo.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss"));
            writer.WriteElementString("content", content);
            writer.WriteElementString("checksum", cs);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Saves PFF file to disk
        /// </summary>
        /// <param name="file">Path to save PFF file</param>

        public void Save(string file)
        {            
            // Saves the document as is; the checksum is not recomputed here.
            _xmlDoc.Save(file);
        }

        /// <summary>
        /// Repeats ComputeChecksum's calculation and stores the result. Both header and original
        /// sections must exist, and the header text must contain an originalchecksum tag, or the
        /// Substring or the later lookup fails.
        /// </summary>
        public void UpdateChecksum()
        { 
            string innerXml = _xmlDoc.SelectNodes("//deployment/original").Item(0).InnerXml;
            string text = _xmlDoc.SelectNodes("//deployment/header").Item(0).InnerXml;
            text = text.Substring(0, text.IndexOf("<originalchecksum"));
            byte[] bytes = StringToBytes(text + innerXml);
            uint crc = Crc32.Compute(_crcPolynomial, _crcSeed, bytes);
            string checksum = crc.ToString("X");
            XmlNode checksumNode = _xmlDoc.SelectSingleNode("//deployment/header/originalchecksum");
            if (checksumNode == null)
            {
                throw new ApplicationException("<originalchecksum> tag is not found!");
            }
            checksumNode.InnerXml = checksum;
        }

        /// <summary>
        /// Reads every item and, when extracting, names each file from its attachment ID with a
        /// "tmp" extension: ID "fw1" becomes outputPath/fw1.tmp.
        /// </summary>
        public List<ProductDescriptor> ReadProducts(bool extractFiles
            , string outputPath)
        {
            return ReadProductsFiltered("all", extractFiles, outputPath, "id", "tmp");
        }

        /// <summary>
        /// Splits the header's selectorsavailable text on commas without trimming, so "a, b" yields
        /// "a" and " b"; the tag must exist.
        /// </summary>
        public List<string> GetAvailableSelectors()
        {
            var selectorsNode = _xmlDoc.SelectSingleNode("//deployment/header/selectorsavailable");
            return new List<string>(selectorsNode.InnerText.Split(','));
        }

        public List<ProductDescriptor> ReadProductsFiltered(string attachmentId
            , bool extractFiles
            , string outputPath
            , string fileNameType
            , string fileNameTypeExt)
        {
            // Any exception inside the loop, including the invalid-ID check below, is replaced by
            // one generic ApplicationException.
            List<ProductDescriptor> list = new List<ProductDescriptor>();
            try
            {
                foreach (XmlNode itemNode in _xmlDoc.SelectNodes("//deployment/original/items/item"))
                {
                    ProductDescriptor product = default(ProductDescriptor);
                    XmlNode node = itemNode.SelectSingleNode("productname");
                    product.productName = ((node != null) ? node.InnerText : "");
                    node = itemNode.SelectSingleNode("required");
                    product.@required = ((node != null) ? int.Parse(node.InnerText) : 0);
                    node = itemNode.SelectSingleNode("reboot");
                    product.reboot = ((node != null) ? int.Parse(node.InnerText) : 0);
                    node = itemNode.SelectSingleNode("attachmentid");
                    product.attachmentid = ((node != null) ? node.InnerText : "");
                    node = itemNode.SelectSingleNode("selectors");
                    product.selectors = ((node != null) ? node.InnerText : "");
                    // Every item must have an identification element, as the expression lookup is
                    // chained on it.
                    node = itemNode.SelectSingleNode("identification").SelectSingleNode("expression");
                    product.expression = ((node != null) ? node.InnerText : "");
                    // "all" selects every item; otherwise only items whose attachment ID matches
                    // exactly get methods and attachment data and are returned.
                    if (attachmentId == "all" || product.attachmentid == attachmentId)
                    {
                        // ReadMethods finds the item again by product name, so items sharing a
                        // name both receive the first such item's methods.
                        product.identificationMethods = ReadMethods(product.productName, "identification");
                        product.inittransfer = ReadMethods(product.productName, "inittransfer");
                        product.prerun = ReadMethods(product.productName, "prerun");
                        product.postrun = ReadMethods(product.productName, "postrun");
                        XmlNode attNode = FindAttachmentNode(product.attachmentid);
                        if (attNode != null)
                        {
                            // Once the node exists, its version, name and encryption children are
                            // required; attachment holds the stored file name until extraction
                            // replaces it with a path.
                            product.version = attNode.SelectSingleNode("version").InnerText;
                            product.attachment = attNode.SelectSingleNode("name").InnerText;
                            product.encryption = attNode.SelectSingleNode("encryption").InnerText;
                            if (extractFiles)
                            {
                                if (!Directory.Exists(outputPath))
                                {
                                    Directory.CreateDirectory(outputPath);
                                }
                                string fileName;
                                // "original" takes the extension from the stored file name; any
                                // other value is used as the extension itself. Leading dots are
                                // trimmed, so ".bin" and "bin" both give "bin".
                                string extension = (fileNameTypeExt == "original")
                                    ? Path.GetExtension(product.attachment)
                                    : fileNameTypeExt;
                                extension = extension.TrimStart('.');
                                // "id" names the file after the attachment ID and rejects IDs
                                // resolving outside outputPath; "original" uses the stored file
                                // name; any other value is taken literally as the file name.
                                if (fileNameType == "id")
                                {
                                    fileName = product.attachmentid + "." + extension;
                                    if (!IsInsideFolder(outputPath, Path.Combine(outputPath, fileName)))
                                    {
                                        throw new ApplicationException("Invalid attachment ID '" + product.attachmentid + "'");
                                    }
                                }
                                else if (fileNameType == "original")
                                {
                                    fileName = Path.GetFileName(product.attachment);
                                }
                                else 
                                {
                                    fileName = fileNameType;
                                }
                                string filePath = Path.Combine(outputPath, fileName);
                                ExtractAttachment(product.attachmentid, filePath);
                                // After extraction, attachment holds the written path rather than
                                // the stored name.
                                product.attachment = filePath;
                            }
                        }
                        list.Add(product);
                    }
                }
            }
            catch (Exception)
            {
                throw new ApplicationException("Failed to get products from the PFF file");
            }
            return list;
        }
        /// <summary>
        /// Gets information tags from header section of PFF file
        /// </summary> 
        /// <returns>Tag names and their values</returns>
        public System.Collections.Specialized.NameValueCollection GetHeaderValues()
        {
            // Includes every header child, such as version and checksum tags; the indexer replaces
            // earlier values, so for repeated tag names the last one wins.
            var nv = new System.Collections.Specialized.NameValueCollection();
            foreach (XmlNode node in _xmlDoc.SelectNodes("//deployment/header/*"))
            {
                nv[node.Name] = node.InnerText;
            }
            return nv;
        }
         
        /// <summary>
        /// Each '|'-separated pattern is a wildcard in which only '*' is special and must match the
        /// whole value, case-sensitively. For "ABC*|X", "ABC12" and "X" match but "XY" does not.
        /// Singleline lets '*' span newlines.
        /// </summary>
        public static bool MatchesAnyPattern(string value, string patternList)
        {
            string[] patterns = patternList.Split('|');
            bool result = false;
            foreach (string pattern in patterns)
            {
                string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(value, regex, RegexOptions.Singleline))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Decodes "//" to "/" and "/" plus two hex digits to the character with that code, copying
        /// other characters; "a/41//b" becomes "aA/b", and null returns null.
        /// </summary>
        private string DecodeEscapes(string encoded)
        {
            if (encoded == null)
            {
                return null;
            }
            string text = "";
            for (int i = 0; i < encoded.Length; i++)
            {
                if ('/' == encoded[i])
                {
                    if ('/' == encoded[i + 1])
                    {
                        text += "/";
                        i++;
                    }
                    else
                    {
                        // Skips the slash, reads the two hex digits, then advances one more so the
                        // loop's increment moves past both digits.
                        i++;
                        string hex = encoded.Substring(i, 2);
                        text += System.Convert.ToChar(System.Convert.ToUInt32(hex, 16)).ToString();
                        i++;
                    }
                }
                else
                {
                    text += encoded[i];
                }
            }
            return text;
        }
        public List<IdentificationStep> ReadMethods(string productName, string group)
        {
            var list = new List<IdentificationStep>();
            // The lookup sits outside the try block, so an unknown product name keeps this
            // specific message.
            var productNode = _xmlDoc.SelectSingleNode("//deployment/original/items/item[productname=\"" + productName + "\"]");
            if (productNode == null)
            {
                throw new ApplicationException("No product found by name '" + productName + "'");
            }
            try
            {
                // Methods are returned in document order; a group with no methods yields an empty
                // list.
                foreach (XmlNode node in productNode.SelectNodes(group + "/method"))
                {
                    IdentificationStep method = default(IdentificationStep);
                    /*                 <method> 
                 * <id>1</id> 
                 * <protocol>SHDI</protocol> 
                 * <request> 
                 * <type>51</type> 
                 * <id>51</id> 
                 * <data /> 
                 * </request> 
                 * <response> 
                 * <data>|CD000031</data> 
                 * </response> 
                 * <subunit>Framer</subunit> 
                 * </method>
                 */
                    XmlNode xmlNode = node.SelectSingleNode("protocol");
                    method.protocol = ((xmlNode != null) ? xmlNode.InnerText : "");
                    Request request = default(Request);
                    xmlNode = node.SelectSingleNode("request/type");
                    request.type = ((xmlNode != null) ? xmlNode.InnerText : "");
                    xmlNode = node.SelectSingleNode("request/id");
                    request.id = ((xmlNode != null) ? xmlNode.InnerText : "");
                    xmlNode = node.SelectSingleNode("request/data");
                    request.data = ((xmlNode != null) ? xmlNode.InnerText : "");
                    // "Raw" data stays verbatim; every other protocol uses the slash escape form
                    // decoded by DecodeEscapes.
                    if (method.protocol != "Raw")
                    {
                        request.data = DecodeEscapes(request.data);
                    }
                    method.request = request;

                    xmlNode = node.SelectSingleNode("response/data");
                    method.response = ((xmlNode != null) ? xmlNode.InnerText : "");
                    if (method.protocol != "Raw")
                    {
                        method.response = DecodeEscapes(method.response);
                    }

                    xmlNode = node.SelectSingleNode("subunit");
                    method.subunit = ((xmlNode != null) ? xmlNode.InnerText : "");

                    xmlNode = node.SelectSingleNode("id");
                    method.id = ((xmlNode != null) ? xmlNode.InnerText : "");

                    list.Add(method);
                }
            }
            catch (Exception)
            {
                // Any parsing failure, such as a malformed escape, is reported as this single
                // message naming the group and product.
                throw new ApplicationException("Failed to get " + group + "  methods of product " + productName);
            }
            return list;
        }
    }
}
