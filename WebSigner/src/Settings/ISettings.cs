/*
 * Declares the app settings as bare get/set properties: language and theme, the chosen certificate
 * store, then separate groups for a P12 file, the gc KeyPoint login and the keychain. Each group
 * has its description, alias, reuse flag and last used certificate bytes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace WebSigner.Settings
{
    /// <summary>
    /// App settings; AppSettings keeps them in the shared preferences file.
    /// </summary>
    public interface ISettings
    {
        String AppLanguage { get; set; }
        Boolean UsePortalLanguage { get; set; }
        OSAppTheme Theme { get; set; }
        /// <summary>
        /// Holds one CertificateStore value; None (0) is the enum's default member.
        /// </summary>
        CertificateStore Store { get; set; }
        String P12FilePath { get; set; }
        String P12CertificateDescription { get; set; }
        String P12CertificateAlias { get; set; }
        Boolean P12UseLastStoredCertificate { get; set; }
        Boolean P12UseBiometrics { get; set; }
        String gcUserName { get; set; }
        String gcPassword { get; set; }
        String gcKeyPointUrl { get; set; }
        String gcIAMUrl { get; set; }
        String gcCertificateDescription { get; set; }
        String gcCertificateAlias { get; set; }
        String gcDeviceName { get; set; }
        Boolean gcUseLastStoredCertificate { get; set; }
        Byte[] gcLastUsedCertificate { get; set; }
        Byte[] P12LastUsedCertificate { get; set; }
        /// <summary>
        /// This single counter and time pair sits beside P12PasswordLockdownInfos, whose
        /// PasswordLockdownInfo holds the same two values per key.
        /// </summary>
        Int32 P12FailedAttempts { get; set; }
        Int64 P12LastFailedAttemptInTicks { get; set; }
        String LastAppVersion { get; set; }
        Boolean P12NeverShowBiometryHint { get; set; }
        String P12Hash { get; set; }
        Dictionary<String, PasswordLockdownInfo> P12PasswordLockdownInfos { get; set; }
        Dictionary<String, BiometricsInfo> P12BiometricsInfos { get; set; }
        String KeychainCertificateDescription { get; set; }
        String KeychainCertificateAlias { get; set; }
        Boolean KeychainUseLastStoredCertificate { get; set; }
        Byte[] KeychainLastUsedCertificate { get; set; }
    }
}
