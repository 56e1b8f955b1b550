// Stand-in for the QES portal's certificate authority: a throwaway test CA made at each start
// (BouncyCastle, EC P-256). It issues the portal's response-signing certificate and answers OCSP
// for it; the enrolment hub can issue user certificates with Issue().
using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Servers
{
    public sealed class TestCa
    {
        private static readonly SecureRandom Random = new SecureRandom();
        public AsymmetricCipherKeyPair Key { get; } = NewKey();
        public X509Certificate Certificate { get; }
        /// <summary>The OCSP responder: issued by this CA, extended key usage id-kp-OCSPSigning.</summary>
        public X509Certificate OcspCertificate { get; }
        private readonly AsymmetricCipherKeyPair _ocspKey = NewKey();

        public TestCa(string name)
        {
            Certificate = Build(new X509Name("CN=" + name), Key.Public, KeyUsage.KeyCertSign | KeyUsage.CrlSign, null, null, 3650, true);
            OcspCertificate = Issue("CN=" + name + " OCSP", _ocspKey.Public, KeyUsage.DigitalSignature, KeyPurposeID.id_kp_OCSPSigning);
        }

        public static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, Random));
            return generator.GenerateKeyPair();
        }

        /// <summary>A certificate for the key, valid from yesterday for a year; policyOid adds a CertificatePolicies extension.</summary>
        public X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, int keyUsage, KeyPurposeID extendedKeyUsage = null, string policyOid = null) =>
            Build(new X509Name(subject), publicKey, keyUsage, extendedKeyUsage, policyOid, 365, false);

        private X509Certificate Build(X509Name subject, AsymmetricKeyParameter publicKey, int keyUsage, KeyPurposeID eku, string policyOid, int days, bool ca)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(63, Random).Add(BigInteger.One));
            generator.SetIssuerDN(ca ? subject : Certificate.SubjectDN);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(days));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(publicKey));
            if (!ca)
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(Certificate));
            if (eku != null)
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(eku));
            if (policyOid != null)
                generator.AddExtension(X509Extensions.CertificatePolicies, false, new CertificatePolicies(new PolicyInformation(new DerObjectIdentifier(policyOid))));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", Key.Private, Random));
        }

        /// <summary>A DER BasicOCSPResponse for a certificate of this CA, signed by the responder, fresh for an hour:
        /// good, or revoked yesterday (keyCompromise).</summary>
        public byte[] OcspResponse(X509Certificate certificate, bool revoked)
        {
            var generator = new BasicOcspRespGenerator(new RespID(OcspCertificate.SubjectDN));
            var id = new CertificateID(new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1, DerNull.Instance), Certificate, certificate.SerialNumber);
            var status = revoked ? new RevokedStatus(DateTime.UtcNow.AddDays(-1), CrlReason.KeyCompromise) : CertificateStatus.Good;
            generator.AddResponse(id, status, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddHours(1), null);
            var response = generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", _ocspKey.Private, Random), new[] { OcspCertificate }, DateTime.UtcNow);
            return response.GetEncoded();
        }

        public static string ToPem(object item)
        {
            using var writer = new StringWriter();
            new PemWriter(writer).WriteObject(item);
            return writer.ToString();
        }
    }
}
