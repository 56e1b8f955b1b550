using Org.BouncyCastle.Crypto;

namespace WebSigner.CertificateEnroll
{
    /// <summary>
    /// Holds the generated private key with its signed public key and challenge, plus a hash
    /// string.
    /// </summary>
    public class CertEnrollData
    {
        public AsymmetricKeyParameter PrivateKey { get; set; }

        public SignedPublicKeyAndChallenge Spkac { get; set; }

        public string Hash { get; set; }
    }
}
