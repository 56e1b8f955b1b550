/*
 * Reads the portal's XML replies. Each Deserialize loads the stream as an XDocument, requires a
 * root element named after its type, and reads the text of the Nonce and SessionId children,
 * treating a missing or empty element as an error. Proving data is parsed by
 * ProvingData.Deserialize from the root and the name "ProvingData". SignInitResponse also reads a
 * SignInitOutput child with the data to sign and the signature algorithm OID. Each failure here is
 * a WebSignerException naming the node concerned, and the protocol clients let it propagate.
 */
using System.IO;
using System.Xml.Linq;
using WebSigner.Exceptions;

namespace WebSigner.QesPortalProxyClient.QS
{
    /// <summary>
    /// Reply to GetProvingData, with no payload beyond nonce, session and proving data.
    /// WebSignerClientProtocol2 rejects it when ProvingData is null or empty.
    /// </summary>
    public class VoidResponse
    {
        public ProvingData[] ProvingData { get; set; }

        public string Nonce { get; set; }

        public string SessionId { get; set; }

        public static VoidResponse Deserialize(Stream data)
        {
            VoidResponse retVal = new VoidResponse();
            // XDocument.Load reads the whole stream, and malformed XML surfaces as an XmlException
            // rather than a WebSignerException.
            XDocument doc = XDocument.Load(data);
            var root = doc.Element("VoidResponse");
            if (root == null)
            {
                // The messages in this type use a fixed, unlocalized format string.
                throw new WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", "VoidResponse"));
            }

            // nodeUsed holds the name of the element being read, so the error message can report
            // it.
            string nodeUsed = "Nonce";
            var node = root.Element(nodeUsed);
            retVal.Nonce = node != null ? node.Value : null;
            // An element that is present but empty, such as <Nonce/>, fails the same way as a
            // missing one.
            if (string.IsNullOrEmpty(retVal.Nonce))
            {
                throw new WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", nodeUsed));
            }
            nodeUsed = "SessionId";
            node = root.Element(nodeUsed);
            retVal.SessionId = node != null ? node.Value : null;
            if (string.IsNullOrEmpty(retVal.SessionId))
            {
                throw new WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", nodeUsed));
            }

            // Read after Nonce and SessionId, so a reply missing either fails before its proving
            // data is parsed.
            retVal.ProvingData = WebSigner.QesPortalProxyClient.QS.ProvingData.Deserialize(root, "ProvingData");

            return retVal;
        }
    }

    /// <summary>
    /// Reply to SignFinish, read like VoidResponse except that its error messages come from the
    /// localized resources.
    /// </summary>
    public class SignFinishResponse
    {
        public string Nonce { get; set; }

        public string SessionId { get; set; }

        public ProvingData[] ProvingData { get; set; }

        public static SignFinishResponse Deserialize(Stream data)
        {
            SignFinishResponse retVal = new SignFinishResponse();
            XDocument doc = XDocument.Load(data);
            var root = doc.Element("SignFinishResponse");
            if (root == null)
            {
                throw new WebSignerException(string.Format(WebSignerResources.LocalizationResources.ErrorXmlNodeMissingOrInvalid, "SignFinishResponse"));
            }

            string nodeUsed = "Nonce";
            var node = root.Element(nodeUsed);
            retVal.Nonce = node != null ? node.Value : null;
            if (string.IsNullOrEmpty(retVal.Nonce))
            {
                throw new WebSignerException(string.Format(WebSignerResources.LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeUsed));
            }
            nodeUsed = "SessionId";
            node = root.Element(nodeUsed);
            retVal.SessionId = node != null ? node.Value : null;
            if (string.IsNullOrEmpty(retVal.SessionId))
            {
                throw new WebSignerException(string.Format(WebSignerResources.LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeUsed));
            }

            retVal.ProvingData = WebSigner.QesPortalProxyClient.QS.ProvingData.Deserialize(root, "ProvingData");

            return retVal;
        }

    }

    /// <summary>
    /// Signing input returned by SignInit: DataToSign as a hex string and the OID of the signature
    /// algorithm, both required to be non-empty.
    /// </summary>
    public class SignInitOutput
    {
        public string DataToSign { get; set; }
        public string SignatureAlgorithmOID { get; set; }


        public static SignInitOutput Deserialize(XElement parentElement, string elementName)
        {
            var retVal = new SignInitOutput();
            // Reads the child named elementName of the given parent; SignInitResponse passes
            // "SignInitOutput".
            var root = parentElement.Element(elementName);
            string nodeUsed = "DataToSign";
            var node = root.Element(nodeUsed);
            retVal.DataToSign = node != null ? node.Value : null;
            if (string.IsNullOrEmpty(retVal.DataToSign))
            {
                throw new WebSignerException(string.Format(WebSignerResources.LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeUsed));
            }
            nodeUsed = "SignatureAlgorithmOID";
            node = root.Element(nodeUsed);
            retVal.SignatureAlgorithmOID = node != null ? node.Value : null;
            if (string.IsNullOrEmpty(retVal.SignatureAlgorithmOID))
            {
                throw new WebSignerException(string.Format(WebSignerResources.LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeUsed));
            }

            return retVal;
        }
    }

    /// <summary>
    /// Reply to SignInit. The client checks its nonce, session and proving data, and the caller
    /// then uses SignInitOutput.
    /// </summary>
    public class SignInitResponse
    {
        public string Nonce { get; set; }
        public string SessionId { get; set; }

        public ProvingData[] ProvingData { get; set; }
        public SignInitOutput SignInitOutput { get; set; }


        public static SignInitResponse Deserialize(Stream data)
        {
            SignInitResponse retVal = new SignInitResponse();
            XDocument doc = XDocument.Load(data);
            var root = doc.Element("SignInitResponse");
            if (root == null)
            {
                throw new WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", "SignInitResponse"));
            }

            string nodeUsed = "Nonce";
            var node = root.Element(nodeUsed);
            retVal.Nonce = node != null ? node.Value : null;
            if (string.IsNullOrEmpty(retVal.Nonce))
            {
                throw new WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", nodeUsed));
            }
            nodeUsed = "SessionId";
            node = root.Element(nodeUsed);
            retVal.SessionId = node != null ? node.Value : null;
            if (string.IsNullOrEmpty(retVal.SessionId))
            {
                throw new WebSignerException(string.Format("XmlNodeMissingOrInvalid {0}", nodeUsed));
            }

            retVal.ProvingData = WebSigner.QesPortalProxyClient.QS.ProvingData.Deserialize(root, "ProvingData");
            // Parsed after ProvingData, so a reply lacking DataToSign or the algorithm OID throws
            // only after its proving data has been read.
            retVal.SignInitOutput = WebSigner.QesPortalProxyClient.QS.SignInitOutput.Deserialize(root, "SignInitOutput");

            return retVal;
        }
    }
}
