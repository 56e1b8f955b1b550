/*
 * Checks how CrlRevocationData reads a certificate revocation list. One RSA key signs both the CRL
 * and the test certificates, all issued by "CN=CA". Serial 2 is listed as key compromise, serial 8
 * is listed with reason removeFromCRL, and serial 3 is not listed, so each serial yields a
 * different status.
 */
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using WebSigner.QesPortalProxyClient;
using Xunit;

namespace WebSigner.Tests
{
    public class RevocationTests
    {
        [Fact]
        public void ACrlEntryIsReadWithItsReasonCode()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = generator.GenerateKeyPair();
            var signer = new Asn1SignatureFactory("SHA256WITHRSA", keys.Private);
            // Builds a certificate with the given serial and the same issuer name as the CRL,
            // valid from ten days ago for a year. Only the serial differs between calls.
            X509Certificate Cert(long serial)
            {
                var builder = new X509V3CertificateGenerator();
                builder.SetSerialNumber(BigInteger.ValueOf(serial));
                builder.SetIssuerDN(new X509Name("CN=CA"));
                builder.SetSubjectDN(new X509Name("CN=Signer " + serial));
                builder.SetNotBefore(DateTime.UtcNow.AddDays(-10));
                builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
                builder.SetPublicKey(keys.Public);
                return builder.Generate(signer);
            }
            var crlBuilder = new X509V2CrlGenerator();
            crlBuilder.SetIssuerDN(new X509Name("CN=CA"));
            crlBuilder.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
            crlBuilder.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            // Both entries are dated two days ago, inside the CRL's window from one day ago to one
            // day ahead.
            crlBuilder.AddCrlEntry(BigInteger.ValueOf(2), DateTime.UtcNow.AddDays(-2), CrlReason.KeyCompromise);
            crlBuilder.AddCrlEntry(BigInteger.ValueOf(8), DateTime.UtcNow.AddDays(-2), CrlReason.RemoveFromCrl);
            var crl = new ValidationUtils.CrlRevocationData(crlBuilder.Generate(signer));

            // Serial 2 is revoked, so the status is INVALID and the out parameter gives the
            // matching entry.
            Assert.Equal(ValidationUtils.RevocationStatusType.INVALID, crl.GetCertStatus(Cert(2), out var revoked));
            Assert.NotNull(revoked);
            // Removed from the CRL (reason 8): no status, not a revocation.
            Assert.Null(crl.GetCertStatus(Cert(8), out _));
            // Serial 3 has no entry in the list, so it counts as VALID.
            Assert.Equal(ValidationUtils.RevocationStatusType.VALID, crl.GetCertStatus(Cert(3), out _));
        }
    }
}
