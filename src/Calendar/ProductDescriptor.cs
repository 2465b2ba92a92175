/*
 * Plain data structs that describe a product. A Request holds a type, id and data string, and an
 * IdentificationStep pairs a protocol and a Request with an expected response. ProductDescriptor
 * groups lists of such steps for identification, transfer start, pre-run and post-run, together
 * with attachment, version, encryption, expression and reboot fields.
 */
using System.Collections.Generic;

namespace Calendar
{
    public struct Request
    {
        public string type;
        public string id;
        public string data;
    }

    public struct IdentificationStep
    {
        public string protocol; // Nokeval | OEM/L | L&T | ABB
        public Request request;
        public string response;
        public string subunit; // NewForm - for Nokeval
        public string id;
    }

    public struct ProductDescriptor
    {
        public string productName;
        /// <summary>
        /// The lists are reference fields and stay null in a default ProductDescriptor, so each
        /// must be assigned before steps are added.
        /// </summary>
        public List<IdentificationStep> identificationMethods;
        public List<IdentificationStep> inittransfer;
        public List<IdentificationStep> prerun; // Nokeval instructions from oemflashpack.xml (connectiondatabase.xml)
        public List<IdentificationStep> postrun;

        public string attachmentid;
        public string version;
        public string attachment;

        public int required; // removed field in xml
        public string encryption;
        public string expression;
        public int reboot;

        public string selectors;
    }
}
