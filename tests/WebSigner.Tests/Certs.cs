/*
 * Makes a fresh key pair, either RSA 2048 or EC of strength 256, and a self-signed X.509
 * certificate for it. It saves both as one password-protected PKCS#12 file and returns the
 * certificate, so tests can compare it with what the app later stores or shows. The tests use it
 * to produce .p12 files for import into the app and for the system credential folder.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace WebSigner.Tests
{
    /// <summary>PKCS#12 files made at run time: a self-signed certificate and its key.</summary>
    public static class Certs
    {
        /// <summary>
        /// When notBefore or notAfter is null, the certificate runs from one day ago to one year
        /// ahead; ec also picks the matching signature algorithm at the Generate call.
        /// </summary>
        public static X509Certificate MakeP12(string path, string password, string commonName,
            DateTime? notBefore = null, DateTime? notAfter = null, bool ec = false)
        {
            IAsymmetricCipherKeyPairGenerator generator;
            if (ec)
            {
                generator = new ECKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 256));
            }
            else
            {
                generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            }
            var keys = generator.GenerateKeyPair();
            var name = new X509Name("CN=" + commonName);
            var builder = new X509V3CertificateGenerator();
            // The serial is the current UTC tick count, so certificates made one after another get
            // rising serials unless two fall in the same tick.
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            // Issuer and subject are the same name and the certificate is signed with its own
            // private key, so there is no chain above it.
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(notBefore ?? DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(notAfter ?? DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(keys.Public);
            // Key usage is marked critical and allows only digitalSignature and nonRepudiation.
            builder.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            var cert = builder.Generate(new Asn1SignatureFactory(ec ? "SHA256WITHECDSA" : "SHA256WITHRSA", keys.Private));
            var store = new Pkcs12StoreBuilder().Build();
            // The key entry's alias is the common name, with this one certificate as its whole
            // chain.
            store.SetKeyEntry(commonName, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            // The target folder, such as "outside" under the device folder, is created first, so
            // the path must include a folder part.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                store.Save(stream, password.ToCharArray(), new SecureRandom());
            }
            return cert;
        }
    }
}
