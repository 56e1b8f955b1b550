/*
 * Holds one document entry from GetOperationInfoAsync's JSON: its id, name, icon, whether it can
 * be viewed, and labelled text properties. The constructor starts the property list empty, so it
 * is not null when the JSON leaves that property out.
 */
using System.Collections.Generic;
using WebSigner.QesPortalProxyClient.QS;

namespace WebSigner.QesPortalProxyClient.Protocols.Protocol2
{
    public class WebSignerDocProperty
    {
        public string Label { get; set; }
        public string Text { get; set; }
    }

    public class WebSignerDocumenInfo
    {
        public string DocId { get; set; }
        public string DocName { get; set; }
        public DocumentInfoIcon Icon { get; set; }
        public List<WebSignerDocProperty> AdditionalProperties { get; set; }
        public bool Viewable { get; set; }
        
        public WebSignerDocumenInfo()
        {
            AdditionalProperties = new List<WebSignerDocProperty>();
        }
    }
}
