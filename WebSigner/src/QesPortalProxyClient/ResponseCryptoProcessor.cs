/*
 * Turns a signed server response into a verified payload and signer certificate, and separately
 * checks a standalone certificate against revocation data. The constructor deserializes the
 * response, stages its base64 data in a temporary file, and parses a CMS signed-data container
 * from it. It then verifies the first signer's signature and requires that signer to be directly
 * issued by one of the trusted CA certificates, to be within its validity period and to carry the
 * required certificate policy. The static certificate check reuses the same issuer and policy test
 * before asking for CRL/OCSP validation. Failed checks surface as WebSignerException with
 * localized messages.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Utilities;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using System.Text;
using Xamarin.Essentials;
using WebSigner.Exceptions;

namespace WebSigner.QesPortalProxyClient
{
    /// <summary>
    /// Handles response data crypto
    /// 
    /// 1. reads CmsSignedData CMS container from data. 
    /// 2. verifies the signature of the container, get the signer
    /// 3. verify that the signer has correct policy in cert extension
    /// 4. verify that the signer is signed by QTSP
    /// 
    /// When correctly initilized the clients get the signer certificate with property: Signer 
    /// and the verified payload with property: ExtractedData
    /// 
    /// </summary>
    /// 
    internal class ResponseCryptoProcessor
    {
        /// <summary>
        /// Trusted issuing CAs as PEM text, keyed by a subject-style label. Only the values are
        /// parsed, and the keys serve just as labels. A signer certificate is accepted when any one
        /// of these signed it directly, so an intermediate must appear here itself; it is not
        /// reached by building a chain.
        /// </summary>
        private static readonly Dictionary<string, string> _caCertificates = new Dictionary<string, string>
        {
            //DISIG IN PROD
            {
                "CN = CA Disig R2I3 Certification Service, O = Disig a.s., L = Bratislava, C = SK",
                @"-----BEGIN CERTIFICATE-----
MIIGAjCCA+qgAwIBAgIRCKI5W6cDr/2sAAAAAAAAAAQwDQYJKoZIhvcNAQELBQAw
UjELMAkGA1UEBhMCU0sxEzARBgNVBAcTCkJyYXRpc2xhdmExEzARBgNVBAoTCkRp
c2lnIGEucy4xGTAXBgNVBAMTEENBIERpc2lnIFJvb3QgUjIwHhcNMTQxMDAyMTIy
NTE5WhcNMjkwOTI4MTIyNTE5WjBlMQswCQYDVQQGEwJTSzETMBEGA1UEBwwKQnJh
dGlzbGF2YTETMBEGA1UECgwKRGlzaWcgYS5zLjEsMCoGA1UEAwwjQ0EgRGlzaWcg
UjJJMyBDZXJ0aWZpY2F0aW9uIFNlcnZpY2UwggEiMA0GCSqGSIb3DQEBAQUAA4IB
DwAwggEKAoIBAQC2c8BJaaP1Qhlr6ohEe73Ji8HuJwuHFNZUESykJhsbUeZF6fMB
8V8Q/3YOo/fLpSt1NlYf2o4F8XhZ5bTDEwmk4d+uoskZBSEqf3O57fOuLXXu/DY2
bTM9cGSDhlFdVHdvfoN7b7H/aGtmc/EgyChZdBAmYIPGN2WOSOlasKF2R+SKjH7E
b9iX7MdXgXYUKc/peFoz+4Ba+Z/34w9ks1yqTMqsaUee6NATS4rjlGRrAVP06iat
1fgd06ebmdZUbRQ6WdVGyN5muypx+nmpzqHcAnY3efR+1nmWW4mvgu8m7f6YPGek
Svh6qHbMQcSOWlgxJAjJZWA02OYh7pPDCKLrAgMBAAGjggG+MIIBujCBgwYIKwYB
BQUHAQEEdzB1MDcGCCsGAQUFBzABhitodHRwOi8vcm9vdGNhcjItb2NzcC5kaXNp
Zy5zay9vY3NwL3Jvb3RjYXIyMDoGCCsGAQUFBzAChi5odHRwOi8vd3d3LmRpc2ln
LnNrL3Jvb3RjYXIyL2NlcnQvcm9vdGNhcjIuZGVyMB0GA1UdDgQWBBSMURytxo/S
7d4sVEDpSslyA8/otjAfBgNVHSMEGDAWgBS1mfivsJT14yDWCq3OTlakLm5C7TAS
BgNVHRMBAf8ECDAGAQH/AgEAMA4GA1UdDwEB/wQEAwIBBjB1BgNVHR8EbjBsMDSg
MqAwhi5odHRwOi8vY2RwMS5kaXNpZy5zay9yb290Y2FyMi9jcmwvcm9vdGNhcjIu
Y3JsMDSgMqAwhi5odHRwOi8vY2RwMi5kaXNpZy5zay9yb290Y2FyMi9jcmwvcm9v
dGNhcjIuY3JsMDkGA1UdIAQyMDAwLgYEVR0gADAmMCQGCCsGAQUFBwIBFhhodHRw
Oi8vd3d3LmRpc2lnLnNrL2Nwcy8wHAYDVR0RBBUwE4ERc3ByYXZhY2FAZGlzaWcu
c2swDQYJKoZIhvcNAQELBQADggIBAIisFys6Vr64MtyHl4o70cS41eOEPdZa/6vo
ZCn3K2zdMX9ccBw5be9DswNVbL5aTrZOfVYEyA24QTrauM10E2MhjHuceeqXU8Sm
GFesgmzbqFGLXkysvru3g4tK+DomogKSiGYbl2dEJRQCenNJ1zrT2artrsCp9JjQ
NdzY5FV0RltVqHxdOkL4J290m1qxMatKM3jLkMEzrWFgvNq46lifc5Jzw9eAIMvG
v6NhH0lPlhOw+C+rnUK93F9V5wtVyfHv1BSYjE2ZU9zUdcdQDQWDf1b4cJ3r79AH
27BUSsfJhaUuuGnYFWS5o05bbchMfGTw5fGyFsES8Jrl6YWm3jbLqd8WeC4QHu5e
zg+10r/C+wxopZe7QBLh/m8t70wbQqSGn/afju1pGxfNEaME+jod7f597ghZPixm
99FoRXWkKejz1XwxfkN6fC7lnpYzH37YHD20eLctBMYe9+7n0VehzfSVO29IfC1J
fJll3g4Q79b1igb0s4R8Z8WC/qnO3zdWFR6pMw4aCvlo4M0aGUtculLqa2KCSRGc
+2kr3b4CAQKtDc1C2t4L8UZNRAp0WQmgluAvDxd1b0umHYqaLRgmumr1WlGtO+yR
9SQkcFow0MU6vHVw4HmcyCn67NdBqPRUwGs9/u3U2OYYOL4XvBl9ly9ynp+5SIev
93IJtVKu
-----END CERTIFICATE-----"
            },
            {
                "CN = CA Disig I2 Certification Service, O = Disig a.s., L = Bratislava, C = SK",
                @"-----BEGIN CERTIFICATE-----
MIIE4zCCA8ugAwIBAgIRAnamee95E7EuAAAAAABhpKgwDQYJKoZIhvcNAQEFBQAw
SjELMAkGA1UEBhMCU0sxEzARBgNVBAcTCkJyYXRpc2xhdmExEzARBgNVBAoTCkRp
c2lnIGEucy4xETAPBgNVBAMTCENBIERpc2lnMB4XDTEzMDgwMTExNTQzNVoXDTE2
MDMxNTExNTQzNVowYzELMAkGA1UEBhMCU0sxEzARBgNVBAcMCkJyYXRpc2xhdmEx
EzARBgNVBAoMCkRpc2lnIGEucy4xKjAoBgNVBAMMIUNBIERpc2lnIEkyIENlcnRp
ZmljYXRpb24gU2VydmljZTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEB
ALQStX8GAAlCKxa4lpc+xvU3Lk2qCJ1IAPUYgiCizpDYSv9a9eOEeXrAeJ3SnNYU
pw50wh+i8qPcabgT7ylOyJ4o79Zok12L36iNK8OaV32lqZG0LCn0muMkb0qJpNeP
jlatFd7MmALNBQMXGSRlG4FpbmvzAmvStlnskaqdrx24dKAjqrm3+fs+tOQaTzTd
3BzvmMQ94dla5Oap4zmoEkBx8m+FPsZjqGRVTWbbTYy/7Lhd0QARqUWoAJqaolkt
LeYDD207dheyAb35oyC8HcQDkKo/+DZTi6FW/QL0ZGTWDZcHCr/XASeeaW/adeut
GowdM1l7++0EpAmQtjlkVlMCAwEAAaOCAakwggGlMGkGCCsGAQUFBwEBBF0wWzAj
BggrBgEFBQcwAYYXaHR0cDovL2NhLW9jc3AuZGlzaWcuc2swNAYIKwYBBQUHMAKG
KGh0dHA6Ly93d3cuZGlzaWcuc2svY2EvY2VydC9jYV9kaXNpZy5kZXIwHQYDVR0O
BBYEFEh2Q3d/49DtysHfmKCv14W2ap2vMB8GA1UdIwQYMBaAFI2ySWidcgglucAn
9VCTVkhGcfmPMBIGA1UdEwEB/wQIMAYBAf8CAQAwDgYDVR0PAQH/BAQDAgEGMGYG
A1UdHwRfMF0wLaAroCmGJ2h0dHA6Ly93d3cuZGlzaWcuc2svY2EvY3JsL2NhX2Rp
c2lnLmNybDAsoCqgKIYmaHR0cDovL2NhLmRpc2lnLnNrL2NhL2NybC9jYV9kaXNp
Zy5jcmwwTgYDVR0gBEcwRTBDBgwrgR6Rk+YKAAAAAQEwMzAxBggrBgEFBQcCARYl
aHR0cDovL3d3dy5kaXNpZy5zay9fcGRmL2NwLWRpc2lnLnBkZjAcBgNVHREEFTAT
gRFzcHJhdmFjYUBkaXNpZy5zazANBgkqhkiG9w0BAQUFAAOCAQEAUvcqwPV78Ior
/cXMLr0u0wgKndGcYnOdBkt6Yr+7Eijbgb/RnVDs2GmNPwqNhEDnKkbIpS+wQS2o
s36KqI6bfU4bQfNEryTgceKWVvAwkhn8mT2PKGil3D9KGfib48NXtfuyzQ0r2/Vq
TvCtI1WIV0vmXtCBYTisX0ZcnDPsdcWrComfaLRSi/NHFX/pV5cYyul9ij8SLF9x
s9ykOXjWonxjZiKgIijPAJ4WzK+zbQt8ylFhkDTMHEPO4t6HpFyJFHzAP6ZVxsew
+q3EYNW/MeSrbYFYtAtPfzNl8Ao1jfl4FEZRBRw2EkLXJ4OqAJ/h+JVBIjGhR4fr
GbSevTHgSg==
-----END CERTIFICATE-----"
            },
            {
                "CN = CA Disig, O = Disig a.s., L = Bratislava, C = SK",
                @"-----BEGIN CERTIFICATE-----
MIIEDzCCAvegAwIBAgIBATANBgkqhkiG9w0BAQUFADBKMQswCQYDVQQGEwJTSzET
MBEGA1UEBxMKQnJhdGlzbGF2YTETMBEGA1UEChMKRGlzaWcgYS5zLjERMA8GA1UE
AxMIQ0EgRGlzaWcwHhcNMDYwMzIyMDEzOTM0WhcNMTYwMzIyMDEzOTM0WjBKMQsw
CQYDVQQGEwJTSzETMBEGA1UEBxMKQnJhdGlzbGF2YTETMBEGA1UEChMKRGlzaWcg
YS5zLjERMA8GA1UEAxMIQ0EgRGlzaWcwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAw
ggEKAoIBAQCS9jHBfYj9mQGp2HvycXXxMcbzdWb6UShGhJd4NLxs/LxFWYgmGErE
Nx+hSkS943EE9UQX4j/8SFhvXJ56CbpRNyIjZkMhsDxkovhqFQ4/61HhVKndBpnX
mjxUizkDPw/Fzsbrg3ICqB9x8y34dQjbYkzo+s7552oftms1grrijxaSfQUMbEYD
XcDtab86wYqg6I7ZuUUohwjstMoVvoLdtUSLLa2GDGhibYVW8qwUYzrG0ZmsNHhW
S8+2rT+MitcE5eN4TPWGqvWP+j1scaMtymfraHtuM6kMgiioTGohQBUgDCZbg8Kp
FhXAJIJdKxatymP2dACw30PEEGBWZ2NFAgMBAAGjgf8wgfwwDwYDVR0TAQH/BAUw
AwEB/zAdBgNVHQ4EFgQUjbJJaJ1yCCW5wCf1UJNWSEZx+Y8wDgYDVR0PAQH/BAQD
AgEGMDYGA1UdEQQvMC2BE2Nhb3BlcmF0b3JAZGlzaWcuc2uGFmh0dHA6Ly93d3cu
ZGlzaWcuc2svY2EwZgYDVR0fBF8wXTAtoCugKYYnaHR0cDovL3d3dy5kaXNpZy5z
ay9jYS9jcmwvY2FfZGlzaWcuY3JsMCygKqAohiZodHRwOi8vY2EuZGlzaWcuc2sv
Y2EvY3JsL2NhX2Rpc2lnLmNybDAaBgNVHSAEEzARMA8GDSuBHpGT5goAAAABAQEw
DQYJKoZIhvcNAQEFBQADggEBAF00dGFMrzvY/59tWDYcPQuBDRIrRhCA/ec8J9B6
yKm2fnQwM6M6int0wHl5QpNt/7EpFIKrIYwvF/k/Ji/1WcbvgAa3mkkp7M5+cTxq
EEHA9tOasnxakZzArFvITV734VP/Q3f8nktnbNfzg9Gg4H8l37iYC5oyOGwwoPP/
CBUz91BKez6jPiCp3C9WgArtQVCwyfTssuMmRAAOb54GvCKWU3BlxFAKRmukLyeB
EicTXxChds6KezfqwzlhA5WYOudsiCUI/HloDYd9Yvi0X/vF2Ey9WLw/Q1vUHgFN
PGO+I++MzVpQuGhU+QqZMxEA4Z7CRneC9VkGjCFMhwnN5ag=
-----END CERTIFICATE-----"
            }
        };

        //disig policy for SIGN it
        private const string CUSTOM_POLICY_OID = "1.3.158.35975946.0.0.0.1.10.1.0";

        /// <summary>
        /// The parsed container lives for the object's lifetime. ExtractedData reads from it after
        /// the temporary file it came from has been deleted, so the parsed content does not depend
        /// on that file.
        /// </summary>
        private readonly CmsSignedData _cmsSignedData;

        /// <summary>
        /// Extracted payload from CmsSignedData
        /// get a stream for reading the data on 
        /// </summary>
        public Stream ExtractedData
        {
            get 
            {
                if (_cmsSignedData == null)
                {
                    return null;
                }
                // Each read of this property copies the whole signed content into a new
                // MemoryStream. Two reads therefore give two independent streams, and the caller
                // owns and should dispose each one.
                Stream dataStream = new MemoryStream();
                _cmsSignedData.SignedContent.Write(dataStream);
                // Rewind after writing; without it the returned stream would sit at its end and a
                // reader would get no bytes.
                dataStream.Seek(0, SeekOrigin.Begin);
                return dataStream;
            }
        }

        /// <summary>
        /// The constructor sets this only after the CMS signature verifies against this
        /// certificate, and just before the issuer and policy check. If that check fails the
        /// constructor throws, so a constructed instance starts with a signer that passed both.
        /// </summary>
        public X509Certificate Signer;

        /// <summary>
        /// Reads CMS container, verifies the signature and the key signer.
        /// </summary>
        public ResponseCryptoProcessor(Stream data)
        {
            // A null stream is rejected before any deserialization or file work.
            if (data == null)
            {
                throw new WebSigner.Exceptions.WebSignerException(WebSignerResources.LocalizationResources.ErrorResponseWrong);
            }
            var response = PortalUtils.DeserializeResponse(data);
            // The base64 payload is staged in a temporary file and read back as a stream. The
            // .Result call blocks the constructor until the file has been written.
            string tempFileName = AppUtils.CreateTempFile(response.Data).Result;
            try
            {
                using (FileStream fs = new FileStream(tempFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The file holds base64 text, so it is decoded on the fly while the CMS parser
                    // reads it.
                    using (BASE64DecoderStream base64DecodeStream = new BASE64DecoderStream(fs))
                    {
                        //read CMS container
                        _cmsSignedData = new CmsSignedData(base64DecodeStream);
                        // Drops the response's reference to the encoded payload once the container
                        // has been parsed.
                        response.Data = null; //response no more needed
                    }
                }
            }
            finally
            {
                // Runs whether or not parsing succeeded, so a malformed container does not leave
                // the temporary file behind.
                File.Delete(tempFileName);
            }
            // Signature comes first, then issuer. The issuer check needs the certificate that
            // actually produced the signature, not just any certificate carried in the container.
            var signerCert = ExtractSignerAndVerifySignature(_cmsSignedData);
            Signer = signerCert;
            VerifyIssuerOfCertificate(signerCert);
        }

        /// <summary>
        /// Verify the certificate using revocation validation
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="crl"></param>
        /// <param name="ocsp"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="WebSignerException"></exception>
        public static void VerifiyWebSignerCertificate(byte[] certificate, byte[] crl, byte[] ocsp)
        {
            // A null certificate is the one failure here reported as ArgumentNullException rather
            // than WebSignerException.
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            //read the certificate, verify the interm issuer, verify the policy
            var reader = new X509CertificateParser();
            var cert = reader.ReadCertificate(certificate);
            // Issuer, validity and policy failures from this call sit outside the try below, so
            // they propagate directly. The returned CA certificate is the issuer passed to the
            // revocation check.
            var issuerCert = VerifyIssuerOfCertificate(cert);


            //verify if the serial is not revoked
            try
            {
                // Revocation status is judged from the supplied CRL and OCSP bytes at the current
                // UTC time.
                bool valid = ValidationUtils.IsCertValid(issuerCert, cert, crl, ocsp, DateTime.UtcNow);
                if (!valid)
                {
                    Logger.Error("QES certificate is not valid against ocsp/crl");
                    throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchUntrustedServer);
                }
            }
            catch(Exception e)
            {
                // This catch also receives the exception thrown just above for an invalid result.
                // That case is logged twice, and both paths end in the same untrusted-server
                // error.
                Logger.Error(e.Message, e);
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchUntrustedServer);
            }
            return;
        }

        /// <summary>
        /// Verify the certificate chain.
        /// Check if the certificate is signed by trusted CA
        /// Verify the policy 
        /// </summary>
        /// <param name="signerCert"></param>
        /// <returns></returns>
        /// <exception cref="WebSignerException"></exception>
        private static X509Certificate VerifyIssuerOfCertificate(X509Certificate signerCert)
        {
            bool isValid = false;
            var reader = new X509CertificateParser();
            // Tries each trusted CA in turn. The first one that passes every check ends the search
            // and is returned.
            foreach (var entry in WithTrustedCa(_caCertificates))
            {
                try
                {
                    // The PEM text is handed to the parser as UTF-8 bytes.
                    var issuerCert = reader.ReadCertificate(Encoding.UTF8.GetBytes(entry.Value));
                    // Throws unless this CA's public key verifies the signer's signature, which is
                    // how a CA that did not issue the signer is skipped. The policy test below is
                    // repeated for each CA, so a signer without the policy fails against all of
                    // them.
                    signerCert.Verify(issuerCert.GetPublicKey());
                    // An expired (or not yet valid) signer or CA throws here as well.
                    signerCert.CheckValidity();
                    issuerCert.CheckValidity();
                    //test that cert has the disig OID 
                    VerifyCustomPolicy(signerCert, CUSTOM_POLICY_OID);
                    isValid = true;
                    return issuerCert;
                }
                catch (Exception e)
                {
                    // Each failed attempt is logged and swallowed so the next CA is tried. A
                    // signer issued by a later CA therefore still logs one error for every CA
                    // tried before it.
                    Logger.Error("Certificate Error: " + e.Message + "\nDetail: " + e.InnerException?.Message , e.InnerException);
                }
            }
            // Reached only when no CA accepted the certificate, since every success returns from
            // inside the loop.
            if (!isValid)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchUntrustedServer);
            }
            return null;
        }

        /// <summary>
        /// The embedded CAs and, when WEBSIGNER_TRUSTED_CA names a PEM file, that CA too.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> WithTrustedCa(Dictionary<string, string> caCertificates)
        {
            // When the variable names a file, its text is appended after the embedded entries as
            // one more PEM entry, keyed by the path. The file is read while this sequence is
            // built, before the caller's per-CA try block. An unreadable path therefore throws
            // straight out of the issuer check instead of being logged and skipped.
            var trustedCaFile = Environment.GetEnvironmentVariable("WEBSIGNER_TRUSTED_CA");
            return string.IsNullOrEmpty(trustedCaFile) ? caCertificates
                : caCertificates.Append(new KeyValuePair<string, string>(trustedCaFile, File.ReadAllText(trustedCaFile)));
        }

        /**
         * Verify the signature and return the signer cert from  CMS container
         */
        private static X509Certificate ExtractSignerAndVerifySignature(CmsSignedData cmsSignedData)
        {
            // Only the first signer is examined; any further signer infos are not checked here.
            var enumerator = cmsSignedData.GetSignerInfos().GetSigners().GetEnumerator();
            if (enumerator.MoveNext() == false)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorResponseSignerDataMissing);
            }
            var currentSigner = enumerator.Current;
            // Looks for the certificate matching the signer's identifier among the certificates
            // carried inside the container itself, and uses the first match.
            var certsEnumerator = cmsSignedData.GetCertificates().EnumerateMatches(currentSigner.SignerID).GetEnumerator();
            if (certsEnumerator.MoveNext() == false)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorResponseSignerCertMissing);
            }

            X509Certificate signerCert = certsEnumerator.Current;

            // Checks the signature with that certificate's public key. A false result means the
            // signature does not verify over the content with that key.
            if (!currentSigner.Verify(signerCert))
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorResponseSignatureInvalid);
            }
            return signerCert;
        }

        /// <summary>
        /// Verify the policy id in cert extension, to be sure that the cert is meant for signing
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="policy"></param>
        /// <exception cref="WebSignerException"></exception>
        private static void VerifyCustomPolicy(X509Certificate cert, string policy)
        {
            // Looks up the certificate policies extension by its standard identifier.
            var oid = new DerObjectIdentifier(X509Extensions.CertificatePolicies.Id);
            Asn1OctetString extension = cert.GetExtensionValue(oid);
            // A certificate with no policies extension gets its own error, distinct from one that
            // has the extension but lacks the required policy.
            if (extension == null)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorResponseCertExtensionsMissing);
            }

            bool hasCorrectPolicy = false;
            // GetExtensionValue returns the extension wrapped in an octet string, so its octets
            // are parsed again to reach the sequence of PolicyInformation entries.
            Asn1Sequence seq = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(extension.GetOctets()));
            foreach(Asn1Object obj in seq)
            {
                PolicyInformation policyInfo = PolicyInformation.GetInstance(obj);
                // An exact string match on the dotted identifier. Qualifiers attached to a policy
                // are not examined, and one matching entry anywhere in the sequence is enough.
                if (policy.Equals(policyInfo.PolicyIdentifier.Id))
                {
                    hasCorrectPolicy = true;
                    break;
                }
            }
            if (!hasCorrectPolicy)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorResponseCertPolicyMissing);
            }
        }
    }
}
