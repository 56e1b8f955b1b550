using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Mozilla;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using WebSigner.CertificateEnroll;
using WebSigner.Exceptions;
using WebSigner.Interfaces;
using WebSigner.QesPortalProxyClient.Protocols;
using WebSigner.Settings;
using WebSignerResources;
using Xamarin.Forms;

namespace WebSigner
{
    /// <summary>
    /// Shared helpers. The platform part is the IAppUtilsPlatformSpecific that MainActivity
    /// registers with DependencyService.
    /// </summary>
    public static class AppUtils
    {
        /// <summary>
        /// Password lockout: the first LockoutFreeAttempts failed attempts cost nothing. From then
        /// on each failed attempt blocks the password for LockoutBaseMinutes, doubled with every
        /// further failure (1, 2, 4, ... minutes, at most LockoutMaxMinutes), counted from the
        /// last failed attempt. A correct password resets the count.
        /// </summary>
        private const int LockoutFreeAttempts = 3;
        private const int LockoutBaseMinutes = 1;
        private const int LockoutMaxMinutes = 60;

        private static IAppUtilsPlatformSpecific Platform => DependencyService.Get<IAppUtilsPlatformSpecific>();

        public static Task InvokeOnMainThread(Func<Task> action) => Device.InvokeOnMainThreadAsync(action);

        public static Task<T> InvokeOnMainThread<T>(Func<Task<T>> func) => Device.InvokeOnMainThreadAsync(func);

        public static void ChangeTheme(OSAppTheme theme) => Platform.ChangeTheme(theme);

        public static BiometryStatus CheckAvailabilityOfBiometrics() => Platform.CheckAvailabilityOfBiometrics();

        public static Task<bool> CheckCameraPermissions() => Platform.CheckCameraPermissions();

        public static Task<bool> OpenSystemSettings() => Platform.OpenSystemSettings();

        public static Task<bool> OpenFilePicker() => Platform.OpenFilePicker();

        public static void OpenStoreReview() => Platform.OpenStoreReview();

        public static bool IsModernDesignDevice() => Platform.IsModernDesignDevice();

        public static int GetStatusBarHeight() => Platform.GetStatusBarHeight();

        public static void DeleteSecurePassword(string p12Hash) => Platform.DeleteSecuredPassword(p12Hash);

        public static Task<bool> SendMail(string emailAddress, string subject, string text, bool includeLogFile) =>
            Platform.SendMailAsync(emailAddress, subject, text, includeLogFile);

        public static Task<string> GetSecuredPasswordWithBiometrics(string title, string message, string cancelButtonText, CancellationTokenSource cts) =>
            Platform.GetSecuredPasswordWithBiometrics(title, message, cancelButtonText, cts);

        public static Task<bool> SecurePasswordWithBiometrics(string title, string message, string cancelButtonText, string password, CancellationTokenSource cts) =>
            Platform.SecurePasswordWithBiometrics(title, message, cancelButtonText, password, cts);

        public static bool IsSmallDevice() => Device.Info.ScaledScreenSize.Width < 360;

        public static string GetUserAgentString() => $"WebSigner/{App.AppVersion} ({Device.RuntimePlatform})";

        /// <summary>
        /// Gives the layout a moment to settle before the element takes the focus.
        /// </summary>
        public static async Task FocusTask(VisualElement element)
        {
            await Task.Delay(100);
            element.Focus();
        }

        public static string GetDeviceLanguage() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        public static string LanguageCodeToFriendlyName(string code) =>
            code == "sk" ? LocalizationResources.LanguageSk : LocalizationResources.LanguageEn;

        public static string LanguageFriendlyNameToCode(string friendlyName) =>
            friendlyName == LocalizationResources.LanguageSk ? "sk" : App.LangEn;

        /// <summary>
        /// Writes the data to a new temporary file and returns its path. Null data gives an empty
        /// file. The work is done at once, so callers may block on the result.
        /// </summary>
        public static Task<string> CreateTempFile(byte[] data)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, data ?? new byte[0]);
            return Task.FromResult(path);
        }

        public static Task<string> CreateTempFile(string data) =>
            CreateTempFile(data == null ? null : System.Text.Encoding.UTF8.GetBytes(data));

        public static string ComputeHashOfFile(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return Convert.ToHexString(SHA256.HashData(stream));
            }
        }

        /// <summary>
        /// The imported PKCS#12 files of the app's files folder.
        /// </summary>
        public static List<FileInfo> GetLocalPfxFiles()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Directory.GetFiles(folder)
                .Where(f => f.EndsWith(".p12", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f)
                .Select(f => new FileInfo { FileName = Path.GetFileName(f), FilePath = f })
                .ToList();
        }

        /// <summary>
        /// The common name of a distinguished name, or the whole name when it has none.
        /// </summary>
        public static string GetX509PrettyString(X509Name name)
        {
            var cn = name.GetValueList(X509Name.CN);
            return cn.Count > 0 ? cn[0] : name.ToString();
        }

        private static DateTime LockoutEnd(int failedAttempts, long lastFailedAttemptInTicks)
        {
            if (failedAttempts < LockoutFreeAttempts)
            {
                return DateTime.MinValue;
            }
            var minutes = Math.Min(LockoutMaxMinutes, LockoutBaseMinutes << Math.Min(failedAttempts - LockoutFreeAttempts, 6));
            return new DateTime(lastFailedAttemptInTicks, DateTimeKind.Utc).AddMinutes(minutes);
        }

        /// <exception cref="PasswordBlockedException">while the password is blocked</exception>
        public static void CheckPasswordLockout(int failedAttempts, long lastFailedAttemptInTicks)
        {
            var end = LockoutEnd(failedAttempts, lastFailedAttemptInTicks);
            if (end > DateTime.UtcNow)
            {
                throw new PasswordBlockedException(LocalizationResources.ErrorPinBlocked + " "
                    + end.ToLocalTime().ToString(LocalizationResources.DateTimeFormat));
            }
        }

        /// <summary>
        /// What the user is told after a wrong password: the password was wrong and, once the
        /// free attempts are used up, until when it is blocked.
        /// </summary>
        public static string PasswordLockoutMessage(int failedAttempts)
        {
            var end = LockoutEnd(failedAttempts, DateTime.UtcNow.Ticks);
            return end == DateTime.MinValue ? LocalizationResources.ErrorWrongPassword
                : LocalizationResources.ErrorWrongPassword + " " + LocalizationResources.ErrorPinBlocked + " "
                  + end.ToLocalTime().ToString(LocalizationResources.DateTimeFormat);
        }

        /// <summary>
        /// Keeps the lockout counters of the current file under its hash, then makes filePath the
        /// current file: its hash and its own counters (none for a null path).
        /// </summary>
        public static void SaveLoadPasswordLockdownInfo(ISettings settings, string filePath)
        {
            var infos = settings.P12PasswordLockdownInfos ?? new Dictionary<string, PasswordLockdownInfo>();
            if (!string.IsNullOrEmpty(settings.P12Hash))
            {
                infos[settings.P12Hash] = new PasswordLockdownInfo
                {
                    FailedAttempts = settings.P12FailedAttempts,
                    LastFailedAttemptInTicks = settings.P12LastFailedAttemptInTicks
                };
            }
            var newHash = filePath == null ? null : ComputeHashOfFile(filePath);
            PasswordLockdownInfo info = null;
            if (newHash != null)
            {
                infos.TryGetValue(newHash, out info);
            }
            settings.P12FailedAttempts = info?.FailedAttempts ?? 0;
            settings.P12LastFailedAttemptInTicks = info?.LastFailedAttemptInTicks ?? 0;
            settings.P12Hash = newHash;
            settings.P12PasswordLockdownInfos = infos;
        }

        /// <summary>
        /// Biometrics are on for the new file only when a password secured for it is kept.
        /// </summary>
        public static void SaveLoadBiometricsInfo(ISettings settings, string oldHash, string newHash)
        {
            var infos = settings.P12BiometricsInfos;
            settings.P12UseBiometrics = newHash != null && infos != null && infos.ContainsKey(newHash);
        }

        /// <summary>
        /// The DER DigestInfo that RSA PKCS#1 v1.5 signs: the hash with its algorithm.
        /// </summary>
        public static byte[] ConstructPkcs1DigestInfo(byte[] hash, string hashOid)
        {
            var algorithm = new AlgorithmIdentifier(new DerObjectIdentifier(hashOid), DerNull.Instance);
            return new DigestInfo(algorithm, hash).GetDerEncoded();
        }

        /// <summary>
        /// An ECDSA signature as the DER sequence of r and s.
        /// </summary>
        public static byte[] EncodeEcSignature(BigInteger r, BigInteger s)
        {
            return new DerSequence(new DerInteger(r), new DerInteger(s)).GetDerEncoded();
        }

        /// <summary>
        /// Fills AppData from a signing link (see README); a link without the service link or the
        /// operation id is refused.
        /// </summary>
        public static void ParseApplicationLink(string link, SigningScenario scenario)
        {
            var query = HttpUtility.ParseQueryString(new Uri(link).Query);
            var appData = AppData.GetInstance();
            if (string.IsNullOrEmpty(query["serviceLink"]) || string.IsNullOrEmpty(query["operationId"]))
            {
                throw new WebSignerException(LocalizationResources.ErrorInitialization);
            }
            appData.FullClear(true);
            appData.Protocol = query["protocol"] == "2" ? Protocols.Protocol2 : Protocols.Protocol1;
            appData.ServiceLink = query["serviceLink"];
            appData.OperationId = query["operationId"];
            appData.SigType = query["sigType"];
            appData.Signed = query["signed"] == "true";
            appData.ViewMode = query["viewMode"] == "true";
            appData.DocumentId = query["documentId"];
            appData.ReturnUrl = query["returnUrl"];
            appData.InitializeSigningViaMobile = query["initializeSigningViaMobile"] == "true";
            appData.IsEidas = query["isEidas"] == "true";
            appData.SigningScenario = scenario;
            if (appData.Settings.UsePortalLanguage && !string.IsNullOrEmpty(query["lang"]))
            {
                App.SetCulture(query["lang"]);
            }
        }

        public static void ParseSettingsLink(string link)
        {
            var query = HttpUtility.ParseQueryString(new Uri(link).Query);
            var settings = AppData.GetInstance().Settings;
            settings.gcUserName = query["userName"];
            settings.gcIAMUrl = query["iamUrl"];
            settings.gcKeyPointUrl = query["keyPointUrl"];
        }

        /// <summary>
        /// A new RSA key pair and its SPKAC; Hash is the SHA-256 of the SPKAC's DER in the
        /// XX-XX-.. form, for the user to compare with the one the web page shows.
        /// </summary>
        public static CertEnrollData GenerateKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keyPair = generator.GenerateKeyPair();
            var pkac = new PublicKeyAndChallenge(
                SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public), new DerIA5String(""));
            var signer = SignerUtilities.GetSigner("SHA256WITHRSA");
            signer.Init(true, keyPair.Private);
            var pkacDer = pkac.GetDerEncoded();
            signer.BlockUpdate(pkacDer, 0, pkacDer.Length);
            var spkac = new SignedPublicKeyAndChallenge(pkac,
                new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance),
                new DerBitString(signer.GenerateSignature()));
            return new CertEnrollData
            {
                PrivateKey = keyPair.Private,
                Spkac = spkac,
                Hash = BitConverter.ToString(SHA256.HashData(spkac.GetDerEncoded()))
            };
        }

        /// <exception cref="WebSignerException">CertificateNotMatch when the certificate is not for the key</exception>
        public static void CheckIssuedCertificate(AsymmetricKeyParameter privateKey, byte[] certificate)
        {
            var publicKey = new X509CertificateParser().ReadCertificate(certificate).GetPublicKey();
            var rsaPublic = publicKey as Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters;
            var rsaPrivate = privateKey as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters;
            if (rsaPublic == null || rsaPrivate == null || !rsaPublic.Modulus.Equals(rsaPrivate.Modulus)
                || !rsaPublic.Exponent.Equals(rsaPrivate.PublicExponent))
            {
                throw new WebSignerException("CertificateNotMatch");
            }
        }

        /// <summary>
        /// Saves the certificate and its key as a new PKCS#12 file in the app's files folder.
        /// </summary>
        public static (string p12File, string alias, string description) CreatePfxFile(byte[] certificate, AsymmetricKeyParameter privateKey, string password)
        {
            var cert = new X509CertificateParser().ReadCertificate(certificate);
            var description = GetX509PrettyString(cert.SubjectDN);
            var alias = cert.SerialNumber.ToString(16);
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(privateKey), new[] { new X509CertificateEntry(cert) });
            var fileName = string.Concat(description.Split(Path.GetInvalidFileNameChars())) + "_" + alias + ".p12";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
            using (var stream = File.Create(path))
            {
                store.Save(stream, password.ToCharArray(), new SecureRandom());
            }
            return (path, alias, description);
        }
    }
}
