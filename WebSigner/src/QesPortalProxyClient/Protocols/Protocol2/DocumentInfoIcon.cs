namespace WebSigner.QesPortalProxyClient.Protocols.Protocol2
{
    /// <summary>
    /// Document icon sent by the portal in GetOperationInfo, by name (case-insensitive) or by
    /// number. A missing icon reads as Other.
    /// </summary>
    public enum DocumentInfoIcon
    {
        Other = 0,
        Pdf,
        Word,
        Excel,
        Image,
        Xml,
        Text,
        Html
    }
}
