/*
 * Decides with BouncyCastle whether a certificate is valid at a given UTC time. The time must fall
 * within the certificate's validity period, its signature must verify with the CA key, and its
 * revocation state must be proved acceptable. OCSP bytes are used when given and the CRL is then
 * ignored; otherwise a CRL is required, and with neither the answer is false. Two RevocationData
 * classes wrap the OCSP response and the CRL, find the certificate's entry, judge it and map it to
 * a status, and any exception inside the main check yields false.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.IsisMtt.Ocsp;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.X509;
using System;

namespace WebSigner.QesPortalProxyClient
{
    public class ValidationUtils
    {
        public static bool IsCertValid(byte[] caCert, byte[] targetCert, byte[] crl, byte[] ocsp, DateTime utcNow)
        {
            // Both arrays go through BouncyCastle's certificate parser; this parsing runs before
            // the try of the other overload, so its failures propagate.
            return IsCertValid(new X509CertificateParser().ReadCertificate(caCert), new X509CertificateParser().ReadCertificate(targetCert), crl, ocsp, utcNow);
        }

        public static bool IsCertValid(X509Certificate ca, X509Certificate cert, byte[] crl, byte[] ocsp, DateTime utcNow)
        {
            try
            {
                // result starts as the validity-period check, and every later condition is ANDed
                // into it; steps that throw instead of returning false are caught below.
                bool result = utcNow >= cert.NotBefore && utcNow <= cert.NotAfter;
                // Verify throws on a bad signature rather than returning false, and the catch
                // turns that into false.
                cert.Verify(ca.GetPublicKey());
                if (ocsp != null)
                {
                    // The bytes must be a BasicOCSPResponse structure itself, and the first
                    // certificate embedded in it is taken as the responder; a response without
                    // embedded certificates throws and so gives false.
                    BasicOcspResponse basicOcspResponse = BasicOcspResponse.GetInstance(Asn1Object.FromByteArray(ocsp));
                    X509Certificate signerCert = new X509Certificate(X509CertificateStructure.GetInstance(basicOcspResponse.Certs[0]));
                    OcspRevocationData revocationData = new OcspRevocationData(cert, basicOcspResponse, ca);
                    // The responder certificate must be signed by the same CA key, and its
                    // extended key usage must list OCSP signing.
                    signerCert.Verify(ca.GetPublicKey());
                    bool hasOcspSigningUsage = false;
                    foreach (DerObjectIdentifier item in signerCert.GetExtendedKeyUsage())
                    {
                        if (item.Id == Org.BouncyCastle.Asn1.X509.KeyPurposeID.IdKPOcspSigning.Id)
                        {
                            hasOcspSigningUsage = true;
                            break;
                        }
                    }

                    // The response signature is checked with the responder's key; the revocation
                    // data object is new here, so this first call is the one that can return true.
                    bool integrityVerified = revocationData.VerifyIntegrity(signerCert);
                    DateTime? thisUpdate = revocationData.GetThisUpdate(cert);
                    DateTime? nextUpdate = revocationData.GetNextUpdate(cert);
                    // Fresh means at least one update time is known and now is not past
                    // nextUpdate: with thisUpdate 10:00 and nextUpdate 12:00, a check at 11:00
                    // passes and one at 12:30 fails. For OCSP, both times are null when no single
                    // response matches the certificate.
                    bool isFresh = (thisUpdate.HasValue || nextUpdate.HasValue) && (!nextUpdate.HasValue || utcNow <= nextUpdate.Value);
                    RevocationStatusType? certStatus = revocationData.GetCertStatus(cert, out DateTime? revocationDate);
                    // A revoked status still passes while utcNow is before the revocation date,
                    // e.g. revoked from 15:00 and checked at 14:00; UNKNOWN or a null status
                    // always fails.
                    result &= integrityVerified && hasOcspSigningUsage && isFresh && certStatus.HasValue && (certStatus == RevocationStatusType.VALID || (RevocationStatusType.INVALID == certStatus && utcNow < revocationDate!.Value));
                }
                else
                {
                    // Without OCSP or CRL there is no revocation proof, so the answer is false
                    // even when the period and signature checks passed.
                    if (!(crl != null))
                    {
                        return false;
                    }

                    // The constructor throws NotSupportedException for a CRL without NextUpdate,
                    // which becomes false, so on this path nextUpdate always has a value.
                    CrlRevocationData revocationData = new CrlRevocationData(new X509CrlParser().ReadCrl(crl));
                    // For a CRL this returns true or throws, so a bad CRL signature reaches the
                    // catch rather than setting a false flag.
                    bool integrityVerified = revocationData.VerifyIntegrity(ca);
                    DateTime? thisUpdate = revocationData.GetThisUpdate(cert);
                    DateTime? nextUpdate = revocationData.GetNextUpdate(cert);
                    bool isFresh = (thisUpdate.HasValue || nextUpdate.HasValue) && (!nextUpdate.HasValue || utcNow <= nextUpdate.Value);
                    RevocationStatusType? certStatus = revocationData.GetCertStatus(cert, out DateTime? revocationDate);
                    result &= integrityVerified && isFresh && certStatus.HasValue && (certStatus == RevocationStatusType.VALID || (RevocationStatusType.INVALID == certStatus && utcNow < revocationDate!.Value));
                }

                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps one parsed CRL and answers status questions for any certificate; the result of the
        /// signature check is cached per instance.
        /// </summary>
        internal class CrlRevocationData : RevocationData
        {
            private X509Crl crl;

            private bool verified;

            public X509Crl Crl => crl;

            public CrlRevocationData(Org.BouncyCastle.X509.X509Crl crl)
            {
                if (crl.NextUpdate == null)
                {
                    throw new NotSupportedException("Crl with missing NextUpdate is not supported");
                }

                this.crl = crl;
            }

            public DateTime GetSigningTime()
            {
                return crl.ThisUpdate.ToUniversalTime();
            }

            /// <summary>
            /// The CRL can speak for the certificate unless it was issued after the certificate
            /// expired and the time in the extension read here is missing or also after that
            /// expiry. With expiry at day 10, ThisUpdate at day 12 and no extension, the CRL is
            /// rejected; with ThisUpdate at day 9 it is accepted.
            /// </summary>
            private bool CheckCrl(X509Certificate cert)
            {
                Asn1GeneralizedTime expiredCertsOnCrl = DerGeneralizedTime.GetInstance(GetExtension(crl, "2.5.29.60"));
                if (crl.ThisUpdate.ToUniversalTime() > cert.NotAfter.ToUniversalTime() && (expiredCertsOnCrl == null || expiredCertsOnCrl.ToDateTime().ToUniversalTime() > cert.NotAfter.ToUniversalTime()))
                {
                    return false;
                }

                return true;
            }

            public RevocationStatusType? GetCertStatus(X509Certificate cert, out DateTime? revocationDate)
            {
                revocationDate = null;
                // A CRL that cannot speak for this certificate yields null, not UNKNOWN, so
                // IsCertValid fails on the missing status.
                if (!CheckCrl(cert))
                {
                    return null;
                }

                Org.BouncyCastle.Pkix.CertStatus certStatusFromCrl = GetCertStatusFromCrl(cert, crl);
                // Status codes here are the ones GetCertStatusFromCrl sets: Unrevoked for not listed,
                // otherwise the entry's reason code (0 when absent). Undetermined is never produced by
                // that method.
                if (Org.BouncyCastle.Pkix.CertStatus.Undetermined == certStatusFromCrl.Status)
                {
                    return RevocationStatusType.UNKNOWN;
                }

                if (Org.BouncyCastle.Pkix.CertStatus.Unrevoked == certStatusFromCrl.Status)
                {
                    return RevocationStatusType.VALID;
                }

                // Entries with reason code 7 or 8 give null, so such a listing counts neither as
                // revoked nor as valid.
                if (7 == certStatusFromCrl.Status || 8 == certStatusFromCrl.Status)
                {
                    return null;
                }

                // Every other reason code, including the 0 used when an entry has none, means
                // revoked from the entry's date.
                revocationDate = certStatusFromCrl.RevocationDate.Value.ToUniversalTime();
                return RevocationStatusType.INVALID;
            }

            private static Org.BouncyCastle.Pkix.CertStatus GetCertStatusFromCrl(X509Certificate cert, X509Crl crl)
            {
                Org.BouncyCastle.Pkix.CertStatus certStatus = new Org.BouncyCastle.Pkix.CertStatus();
                X509CrlEntry revokedCertificate = crl.GetRevokedCertificate(cert.SerialNumber);
                if (revokedCertificate == null)
                {
                    certStatus.Status = Org.BouncyCastle.Pkix.CertStatus.Unrevoked;
                }
                else
                {
                    DerEnumerated reasonCode = DerEnumerated.GetInstance(GetExtension(revokedCertificate, X509Extensions.ReasonCode.Id));
                    certStatus.Status = ((reasonCode != null) ? reasonCode.IntValueExact : 0);
                    certStatus.RevocationDate = revokedCertificate.RevocationDate;
                }

                return certStatus;
            }

            public DateTime? GetThisUpdate(X509Certificate cert)
            {
                return crl.ThisUpdate.ToUniversalTime();
            }

            public DateTime? GetNextUpdate(X509Certificate cert)
            {
                if (crl.NextUpdate == null)
                {
                    return null;
                }

                return crl.NextUpdate.Value.ToUniversalTime();
            }

            /// <summary>
            /// Returns true or throws, because X509Crl.Verify throws on a bad signature; once a
            /// check has passed, the flag skips later ones, and the lock keeps two threads from
            /// verifying at once.
            /// </summary>
            public bool VerifyIntegrity(X509Certificate cert)
            {
                lock (this)
                {
                    if (!verified)
                    {
                        crl.Verify(cert.GetPublicKey());
                        verified = true;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Returns the ASN.1 object held inside an extension's octet string, or null when the
            /// extension is absent.
            /// </summary>
            public static Asn1Object GetExtension(IX509Extension ext, string extensionOid)
            {
                Asn1OctetString extensionValue = ext.GetExtensionValue(new DerObjectIdentifier(extensionOid));
                if (extensionValue == null)
                {
                    return null;
                }

                return Asn1Object.FromByteArray(extensionValue.GetOctets());
            }
        }

        /// <summary>
        /// Wraps a basic OCSP response together with the certificate and its issuer; the issuer's
        /// name and key are needed to recognize which single response belongs to the certificate.
        /// </summary>
        internal class OcspRevocationData : RevocationData
        {
            private BasicOcspResponse origOcspResp;

            private X509Certificate certificate;

            private Org.BouncyCastle.Ocsp.BasicOcspResp ocspResp;

            private bool verified;

            private X509Certificate signerCert;

            private X509Certificate issuer;

            public BasicOcspResponse OcspResp => origOcspResp;

            public X509Certificate Certificate => certificate;

            public X509Certificate SignerCert => signerCert;

            public OcspRevocationData(X509Certificate cert, BasicOcspResponse ocspResp, X509Certificate issuer)
            {
                origOcspResp = ocspResp;
                this.ocspResp = new Org.BouncyCastle.Ocsp.BasicOcspResp(ocspResp);
                certificate = cert;
                this.issuer = issuer;
            }

            public DateTime GetSigningTime()
            {
                return ocspResp.ProducedAt.ToUniversalTime();
            }

            public DateTime? GetThisUpdate(X509Certificate cert)
            {
                SingleResp singleResp = FindSingleResp(cert);
                if (singleResp == null)
                {
                    return null;
                }

                return singleResp.ThisUpdate.ToUniversalTime();
            }

            public DateTime? GetNextUpdate(X509Certificate cert)
            {
                SingleResp singleResp = FindSingleResp(cert);
                if (singleResp == null)
                {
                    return null;
                }

                if (singleResp.NextUpdate == null)
                {
                    return null;
                }

                return singleResp.NextUpdate.Value.ToUniversalTime();
            }

            private bool CheckOcsp(X509Certificate cert)
            {
                SingleResp singleResp = FindSingleResp(cert);
                if (singleResp == null)
                {
                    return false;
                }

                // The archive cutoff and a certificate hash parsed as CertHash each let a response
                // speak for a certificate that has already expired; an extension that does not
                // parse is ignored.
                Asn1GeneralizedTime archiveCutoff = DerGeneralizedTime.GetInstance(CrlRevocationData.GetExtension(singleResp, OcspObjectIdentifiers.PkixOcspArchiveCutoff.Id));
                CertHash certHash = null;
                byte[] certDigest = null;
                Asn1Object extension = CrlRevocationData.GetExtension(singleResp, "1.3.36.8.3.13");
                if (extension != null)
                {
                    try
                    {
                        certHash = CertHash.GetInstance(extension);
                    }
                    catch (Exception)
                    {
                        certHash = null;
                    }

                    if (certHash != null)
                    {
                        // The digest is taken over the certificate given to the constructor, with
                        // the algorithm named in the extension, so it can be compared byte for
                        // byte with the stated hash.
                        certDigest = DigestUtilities.CalculateDigest(certHash.HashAlgorithm.Algorithm.Id, certificate.GetEncoded());
                    }
                }

                // The response is accepted when any one of these holds: its ThisUpdate is not
                // after NotAfter, the archive cutoff is not after NotAfter, or the hash matches.
                // With expiry at day 10 and ThisUpdate at day 12, one of the last two is needed.
                if (!(singleResp.ThisUpdate.ToUniversalTime() <= certificate.NotAfter.ToUniversalTime() || (archiveCutoff != null && archiveCutoff.ToDateTime().ToUniversalTime() <= certificate.NotAfter.ToUniversalTime()) || (certHash != null && Arrays.AreEqual(certHash.CertificateHash, certDigest))))
                {
                    return false;
                }

                return true;
            }

            public RevocationStatusType? GetCertStatus(X509Certificate cert, out DateTime? revocationDate)
            {
                revocationDate = null;
                if (!CheckOcsp(cert))
                {
                    return null;
                }

                SingleResp singleResp = FindSingleResp(cert);
                if (singleResp == null)
                {
                    return null;
                }

                object certStatus = singleResp.GetCertStatus();
                if (certStatus == CertificateStatus.Good)
                {
                    return RevocationStatusType.VALID;
                }

                // For a revoked status, reason codes 7 and 8 give null as in the CRL path; any
                // other reason, or none, means revoked from the stated time.
                if (certStatus is RevokedStatus revokedStatus)
                {
                    if (revokedStatus.HasRevocationReason && (7 == revokedStatus.RevocationReason || 8 == revokedStatus.RevocationReason))
                    {
                        return null;
                    }

                    revocationDate = revokedStatus.RevocationTime.ToUniversalTime();
                    return RevocationStatusType.INVALID;
                }

                return RevocationStatusType.UNKNOWN;
            }

            /// <summary>
            /// Finds the single response whose CertID equals one rebuilt for this certificate from
            /// the response's own hash algorithm. The rebuilt id holds the hash of the issuer's
            /// encoded subject name, the hash of the issuer's public key bits and the certificate's
            /// serial number. It is rebuilt inside the loop because each response may name its own
            /// algorithm.
            /// </summary>
            private SingleResp FindSingleResp(X509Certificate cert)
            {
                SingleResp[] responses = ocspResp.Responses;

                foreach (SingleResp singleResp in responses)
                {
                    CertID certID = singleResp.GetCertID().ToAsn1Object();
                    SubjectPublicKeyInfo subjectPublicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(issuer.GetPublicKey());
                    CertID expectedCertID = new CertID(certID.HashAlgorithm, new DerOctetString(DigestUtilities.CalculateDigest(certID.HashAlgorithm.Algorithm.Id, issuer.SubjectDN.GetEncoded())), new DerOctetString(DigestUtilities.CalculateDigest(certID.HashAlgorithm.Algorithm.Id, subjectPublicKeyInfo.PublicKeyData.GetBytes())), new DerInteger(cert.SerialNumber));
                    if (expectedCertID.Equals(certID))
                    {
                        return singleResp;
                    }
                }

                return null;
            }

            /// <summary>
            /// Returns true only from the call whose signature check first succeeds, and that call
            /// records the signer; once verified, or when the signature fails, it returns false.
            /// </summary>
            public bool VerifyIntegrity(X509Certificate cert)
            {
                lock (this)
                {
                    if (!verified && ocspResp.Verify(cert.GetPublicKey()))
                    {
                        verified = true;
                        signerCert = cert;
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// GetCertStatus returns null when a source cannot judge the certificate, and it sets
        /// revocationDate only for INVALID.
        /// </summary>
        internal interface RevocationData
        {
            DateTime GetSigningTime();

            DateTime? GetThisUpdate(X509Certificate cert);

            DateTime? GetNextUpdate(X509Certificate cert);

            RevocationStatusType? GetCertStatus(X509Certificate cert, out DateTime? revocationDate);

            bool VerifyIntegrity(X509Certificate cert);
        }

        internal enum RevocationStatusType
        {
            VALID,
            UNKNOWN,
            INVALID
        }
    }
}
