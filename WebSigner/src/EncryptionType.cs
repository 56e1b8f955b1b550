namespace WebSigner
{
    /// <summary>
    /// Kind of portal request, passed to WebSignerProxyClient.MakeHttpPostAsync by protocol 2.
    /// </summary>
    public enum EncryptionType
    {
        Sign
    }
}
