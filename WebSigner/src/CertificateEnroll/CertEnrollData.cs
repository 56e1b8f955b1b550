/*
 * Plain container that bundles a private key, a SignedPublicKeyAndChallenge structure and a hash
 * string.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1.Mozilla;

namespace WebSigner.CertificateEnroll
{
    public class CertEnrollData
    {
        public AsymmetricKeyParameter PrivateKey { get; set; }

        public SignedPublicKeyAndChallenge Spkac { get; set; }

        public string Hash { get; set; }
    }
}
