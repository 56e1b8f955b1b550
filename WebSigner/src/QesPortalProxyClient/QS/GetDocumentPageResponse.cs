/*
 * Parses a response stream, whose root must be GetDocumentPageResponse, into a nonce, a session
 * id, proving data and one decoded page. It follows the document-info response but ends with
 * Page.Deserialize, which writes the page content to a temporary file and keeps that file's path.
 */
using System.Xml;
using System.Xml.Linq;

namespace WebSigner.QesPortalProxyClient.QS
{
    internal class GetDocumentPageResponse
    {
        public string Nonce { get; set; }
        public string SessionId { get; set; }
        public ProvingData[] ProvingData { get; set; }
        public Page Page { get; set; }

        public static GetDocumentPageResponse Deserialize(System.IO.Stream data)
        {
            var rdr = XmlReader.Create(data);
            XDocument xdoc = XDocument.Load(rdr);
            var query = xdoc.Element("GetDocumentPageResponse");
            if (query == null)
            {
                throw new Exceptions.WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", "GetDocumentPageResponse"));
            }

            GetDocumentPageResponse info = new GetDocumentPageResponse();
            string xmlNodeName = "Nonce";
            var xmlNode = query.Element(xmlNodeName);
            info.Nonce = xmlNode != null
                ? xmlNode.Value
                : null;
            // Empty text is rejected the same as an absent element.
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

            // Proving data is parsed before the page, so a failure here throws before any temp
            // file for the page has been created.
            info.ProvingData = QS.ProvingData.Deserialize(query, "ProvingData");

            // The page number is read from this root element, beside Page rather than inside it.
            info.Page = Page.Deserialize(query, "Page");

            return info;
        }
    }
}
