/*
 * Turns the Page element of a response into a Page whose content sits in a temporary file rather
 * than in a property. The base64 text of Data is first written to its own temp file, then streamed
 * through BASE64DecoderStream into a second, empty temp file whose path is kept. The base64 file
 * is deleted in every case, while the decoded file is deleted only if decoding fails.
 */
using System;
using System.IO;
using System.Xml.Linq;
using WebSignerResources;

namespace WebSigner.QesPortalProxyClient.QS
{
    public class Page
    {
        public string ContentType { get; set; }
        public string DataFilePath { get; set; }
        public int PageNumber { get; set; }
        public Boolean UnableToVisualize { get; set; }

        public static Page Deserialize(XElement parentElement, string pageNodeName)
        {
            var query = parentElement.Element(pageNodeName);
            Page page = new Page();
            String nodeName = "ContentType";
            var xmlNode = query.Element(nodeName);
            if (xmlNode == null)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }

            page.ContentType = xmlNode.Value;

            nodeName = "Data";
            xmlNode = query.Element(nodeName);
            if (xmlNode == null)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }

            // The output file must exist before the copy, because it is opened below with
            // FileMode.Open.
            page.DataFilePath = AppUtils.CreateTempFile((byte[])null).Result;
            var oneLineBase64NonWrappedFilePath = AppUtils.CreateTempFile(xmlNode.Value).Result;
            try
            {
                using (FileStream base64FileStream = new FileStream(oneLineBase64NonWrappedFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream decodedOutputStream = new System.IO.FileStream(page.DataFilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                using (var base64Decoder = new BASE64DecoderStream(base64FileStream))
                {
                    base64Decoder.CopyTo(decodedOutputStream);
                }
            }
            catch
            {
                // A page that could not be decoded does not reach the caller, so its file goes too.
                System.IO.File.Delete(page.DataFilePath);
                throw;
            }
            finally
            {
                System.IO.File.Delete(oneLineBase64NonWrappedFilePath);
            }

            nodeName = "PageNumber";
            // PageNumber is looked up on the parent element, as a sibling of the page node, not
            // under it.
            xmlNode = parentElement.Element(nodeName);
            if (xmlNode == null)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }

            page.PageNumber = Convert.ToInt32(xmlNode.Value);
            // Pages are numbered from 1, so "0" or a negative value is rejected with the
            // missing-or-invalid message.
            if (page.PageNumber < 1)
            {
                throw new Exceptions.WebSignerException(String.Format(LocalizationResources.ErrorXmlNodeMissingOrInvalid, nodeName));
            }

            return page;
        }
    }
}
