/*
 * Parses a whole response stream, whose root must be GetDocumentInfoResponse, into a nonce, a
 * session id, proving data and document info. Nonce and SessionId are read directly, and the other
 * two are handed to ProvingData.Deserialize and DocInfo.Deserialize with this root element.
 * Whichever step first finds a problem throws a WebSignerException.
 */
using System.Xml;
using System.Xml.Linq;

namespace WebSigner.QesPortalProxyClient.QS
{
    internal class GetDocumentInfoResponse
    {
        public string Nonce { get; set; }
        public string SessionId { get; set; }
        public ProvingData[] ProvingData { get; set; }
        public DocInfo DocInfo { get; set; }

        public static GetDocumentInfoResponse Deserialize(System.IO.Stream data)
        {
            var rdr = XmlReader.Create(data);
            XDocument xdoc = XDocument.Load(rdr);
            var query = xdoc.Element("GetDocumentInfoResponse");
            if (query == null)
            {
                // These messages use a fixed, unlocalized format, unlike the resource-based
                // messages of the nested parsers.
                throw new Exceptions.WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", "GetDocumentInfoResponse"));
            }

            GetDocumentInfoResponse info = new GetDocumentInfoResponse();
            string xmlNodeName = "Nonce";
            var xmlNode = query.Element(xmlNodeName);
            info.Nonce = xmlNode != null
                ? xmlNode.Value
                : null;
            // An element that is present but empty fails just like a missing one.
            if (string.IsNullOrEmpty(info.Nonce))
            {
                throw new Exceptions.WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", xmlNodeName));
            }

            xmlNodeName = "SessionId";
            xmlNode = query.Element(xmlNodeName);
            info.SessionId = xmlNode != null
                ? xmlNode.Value
                : null;
            if (string.IsNullOrEmpty(info.SessionId))
            {
                throw new Exceptions.WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", xmlNodeName));
            }

            // Throws unless at least one ProvingData entry is found under the named container.
            info.ProvingData = QS.ProvingData.Deserialize(query, "ProvingData");

            info.DocInfo = DocInfo.Deserialize(query, "DocInfo");

            return info;
        }
    }
}
