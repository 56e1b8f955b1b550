/*
 * Supplies an IStore whose IsStoreSupported check returns immediately, doing no work and raising
 * no exception; certificate choice, preparation, settings checks and hash signing each throw
 * NotImplementedException when called.
 */
using System;
using System.Threading.Tasks;
using WebSigner.Settings;

namespace WebSigner.Stores
{
    public class StoreGridCard : IStore
    {
        public Task<CertificateInfo> PrepareCertificateForSign()
        {
            throw new NotImplementedException();
        }

        public Task<byte[]> SignHash(byte[] hashToSign, string hashOid, CertificateInfo certificateInfo)
        {
            throw new NotImplementedException();
        }

        public Task<CertificateInfo> ChooseCertificate(ISettings settings)
        {
            throw new NotImplementedException();
        }

        public void CheckSettings(ISettings settings)
        {
            throw new NotImplementedException();
        }

        public void IsStoreSupported()
        {
        }
    }
}
