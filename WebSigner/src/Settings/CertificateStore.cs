namespace WebSigner.Settings
{
    /// <summary>
    /// Certificate store chosen for signing, persisted as int under "SigningMethod".
    /// </summary>
    public enum CertificateStore
    {
        None = 0,
        Pkcs12 = 1,
        KeyPointWithGridCard = 2,
        Keychain = 3
    }
}
