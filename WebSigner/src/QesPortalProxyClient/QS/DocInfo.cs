/*
 * Reads a document description from a named child of an XML element: a usability flag, a content
 * type and a page count, all required. Nodes are checked in order, and the first absent one raises
 * a WebSignerException naming that node.
 */
using System;
using System.Xml.Linq;
using WebSignerResources;

namespace WebSigner.QesPortalProxyClient.QS
{
    public class DocInfo
    {
        public Boolean UsableForZep { get; set; }
        public String ContentType { get; set; }
        public int Pages { get; set; }

        public static DocInfo Deserialize(XElement parentElement, string elementName)
        {
            var query = parentElement.Element(elementName);
            DocInfo info = new DocInfo();
            String nodeName = "UsableForZep";
            var xmlNode = query.Element(nodeName);
            if (xmlNode == null)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }
            // Boolean.Parse accepts only "true" or "false", in any case; other text throws
            // FormatException rather than WebSignerException.
            info.UsableForZep = Boolean.Parse(xmlNode.Value);

            nodeName = "ContentType";
            xmlNode = query.Element(nodeName);
            if (xmlNode == null)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }
            info.ContentType = xmlNode.Value;

            nodeName = "Pages";
            xmlNode = query.Element(nodeName);
            if (xmlNode == null)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }
            info.Pages = Convert.ToInt32(xmlNode.Value);
            // A page count of 0 or below gets the same missing-or-invalid message, so Pages "0"
            // fails here.
            if (info.Pages < 1)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }

            return info;
        }
    }
}
