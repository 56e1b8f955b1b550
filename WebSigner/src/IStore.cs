using System.Threading.Tasks;
using WebSigner.Settings;

namespace WebSigner
{
    /// <summary>
    /// A certificate store that can pick a certificate and sign a hash with its key.
    /// </summary>
    public interface IStore
    {
        Task<CertificateInfo> PrepareCertificateForSign();
        Task<byte[]> SignHash(byte[] hashToSign, string hashOid, CertificateInfo certificateInfo);
        Task<CertificateInfo> ChooseCertificate(ISettings settings);
        void CheckSettings(ISettings settings);
        void IsStoreSupported();
    }
}
