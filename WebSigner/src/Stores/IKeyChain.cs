using System.Threading.Tasks;

namespace WebSigner.Stores
{
    /// <summary>
    /// The system credential storage, taken from the DependencyService by StoreKeychain.
    /// </summary>
    public interface IKeyChain
    {
        /// <summary>
        /// With an alias, looks that certificate up (null when missing); without, lets the user
        /// pick one (null when cancelled).
        /// </summary>
        Task<CertificateInfo> GetCertificate(string alias = null);

        void IsStoreSupported();

        Task<byte[]> SignHash(byte[] hashToSign, string hashOid, CertificateInfo certificateInfo);
    }
}
