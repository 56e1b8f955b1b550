namespace WebSigner.QesPortalProxyClient.Protocols
{
    /// <summary>
    /// Portal protocol version: Protocol1 serves one document, Protocol2 a list of documents.
    /// </summary>
    public enum Protocols
    {
        Protocol1,
        Protocol2
    }
}
