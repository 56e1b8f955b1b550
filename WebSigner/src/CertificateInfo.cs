namespace WebSigner
{
    /// <summary>
    /// A certificate offered by a store, shown as one row of the certificate list.
    /// </summary>
    public class CertificateInfo : SelectableItem
    {
        public KeyPoint.Data.Certificate Certificate { get; set; }
        public string CertificateDescription { get; set; }
        public string DeviceName { get; set; }
        public string Issuer { get; set; }
        public string ValidTo { get; set; }
        public bool IsValid { get; set; }
    }
}
