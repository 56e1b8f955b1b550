/*
 * Backs ISettings with the app's private shared preferences, one key per property, covering
 * language and theme, the certificate store choice, and per-store data for P12 files, the Global
 * Crypto account and the keychain. Every getter wraps its read in a try block and returns a fixed
 * fallback on any exception, so callers see a default rather than a type-mismatch or parse error.
 * Every setter opens its own editor, writes one key and calls Apply, so there is no batch write
 * across properties. Strings are stored as given, byte arrays as base64 and dictionaries as JSON,
 * and only gcPassword is encrypted, with a keystore key from Droid.CryptoManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xamarin.Forms;

using Android.Content;
using Android.App;
using Javax.Crypto;
using Javax.Crypto.Spec;

using WebSigner.Settings;

namespace WebSigner
{
    public class AppSettings : ISettings
    {
        #region Constructor

        /// <summary>
        ///     Initializes the <see cref="AppSettings"/> object.
        /// </summary>
        public AppSettings()
        {
            var context = WebSigner.Droid.MainActivity.GetApplicationActivity();
            // The file is named after the package, so ActualState and PortalSecurityState open the
            // same name; a key added here must not reuse one of theirs.
            _preferences = context.GetSharedPreferences(context.PackageName, FileCreationMode.Private);
        }

        #endregion

        #region Private memebers

        /// <summary>
        /// One handle shared by every property; values are read from it on each access, and this
        /// class keeps no copy of its own.
        /// </summary>
        readonly ISharedPreferences _preferences;

        #endregion

        #region ISettings implementation

        /// <summary>
        ///     Gets or sets the two-letter language ISO code of the app.
        /// </summary>
        public String AppLanguage
        {
            get
            {
                try
                {
                    // Returns null when the key was never written or was cleared, and also when it
                    // holds a value that is not a string.
                    return _preferences.GetString("AppLanguage", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // Putting null is treated by Android as removing the key, so the next read
                    // returns null again.
                    valueEditor.PutString("AppLanguage", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the using portal language state.
        /// </summary>
        public Boolean UsePortalLanguage
        {
            get
            {
                try
                {
                    // Defaults to true, both when the key is unset and when the read fails, so it
                    // reads false only after false has been written.
                    return _preferences.GetBoolean("UsePortalLanguage", true);
                }
                catch
                {
                    return true;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutBoolean("UsePortalLanguage", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the application theme.
        /// </summary>
        public OSAppTheme Theme
        {
            get
            {
                try
                {
                    // Stored as the integer value of the OSAppTheme enum; an unset key reads as
                    // Unspecified.
                    return (OSAppTheme)_preferences.GetInt("Theme", (int)OSAppTheme.Unspecified);
                }
                catch
                {
                    return OSAppTheme.Unspecified;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutInt("Theme", (int)value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the certificate store type.
        /// </summary>
        public CertificateStore Store
        {
            get
            {
                try
                {
                    // The key is "SigningMethod", not the property name, so renaming it would
                    // leave values already saved unread. A missing key gives 99 cast to
                    // CertificateStore, while a failed read gives CertificateStore.None.
                    return (CertificateStore)_preferences.GetInt("SigningMethod", 99);
                }
                catch
                {
                    return CertificateStore.None;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // Written under the same "SigningMethod" key the getter reads.
                    valueEditor.PutInt("SigningMethod", (int)value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the file path of the P12 certificate and key store.
        /// </summary>
        public String P12FilePath
        {
            get
            {
                try
                {
                    // The path is stored as text exactly as given; nothing here checks that the
                    // file exists.
                    return _preferences.GetString("P12FilePath", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("P12FilePath", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the description of the selected P12 certificate.
        /// </summary>
        public String P12CertificateDescription
        {
            get
            {
                try
                {
                    return _preferences.GetString("P12CertificateDescription", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // Stored alongside P12CertificateAlias as a separate key, so the two are
                    // written by separate Apply calls and are not updated together.
                    valueEditor.PutString("P12CertificateDescription", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the alias of the selected P12 certificate.
        /// </summary>
        public String P12CertificateAlias
        {
            get
            {
                try
                {
                    return _preferences.GetString("P12CertificateAlias", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("P12CertificateAlias", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the using last stored P12 certificate state.
        /// </summary>
        public Boolean P12UseLastStoredCertificate
        {
            get
            {
                try
                {
                    // GetBoolean throws if the key holds another type; the catch maps that to
                    // false, the same as an unset key.
                    return _preferences.GetBoolean("P12UseLastStoredCertificate", false);
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutBoolean("P12UseLastStoredCertificate", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the using bidmetrics state for P12.
        /// </summary>
        public Boolean P12UseBiometrics
        {
            get
            {
                try
                {
                    // Unset reads as false, so biometrics stay off for P12 until true is written.
                    return _preferences.GetBoolean("P12UseBiometrics", false);
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutBoolean("P12UseBiometrics", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto username.
        /// </summary>
        public String gcUserName
        {
            get
            {
                try
                {
                    // Stored as plain text, unlike gcPassword, which is encrypted before it is
                    // saved.
                    return _preferences.GetString("gcUserName", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("gcUserName", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto password.
        /// </summary>
        public String gcPassword
        {
            get
            {
                try
                {
                    // Stored as the GCM IV and the encrypted text, in base64.
                    var stored = _preferences.GetString("gcPassword", null);
                    // No saved password, or one cleared by writing null, reads as null without
                    // touching the keystore.
                    if (stored == null)
                    {
                        return null;
                    }
                    // Layout after decoding: bytes 0 to 11 are the IV, the rest is the ciphertext
                    // followed by the 16-byte GCM tag. For a 5-byte password that is 12 + 5 + 16 =
                    // 33 bytes, or 44 base64 characters.
                    var data = Convert.FromBase64String(stored);
                    var cryptoManager = new Droid.CryptoManager();
                    var cipher = cryptoManager.GetCipher();
                    // The 128-bit tag length must match encryption. A removed key, a mismatched IV
                    // or data failing the tag check throws here or in DoFinal, and the catch turns
                    // it into null.
                    cipher.Init(CipherMode.DecryptMode, cryptoManager.GetSecretKey("gcPassword"), new GCMParameterSpec(128, data[..12]));
                    // Bytes from index 12 to the end, ciphertext plus tag, go to DoFinal, and the
                    // plaintext is decoded as UTF-8 to mirror the setter.
                    return Encoding.UTF8.GetString(cipher.DoFinal(data[12..]));
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    String stored = null;
                    // A null value skips encryption and leaves stored null, which removes the key.
                    if (value != null)
                    {
                        // Encrypted with a keystore key that needs no user authentication.
                        var cryptoManager = new Droid.CryptoManager();
                        var cipher = cryptoManager.GetCipher();
                        // No IV is passed, so the cipher chooses one on each write; when
                        // GetSecretKey returns null, a key under the same "gcPassword" alias is
                        // created.
                        cipher.Init(CipherMode.EncryptMode, cryptoManager.GetSecretKey("gcPassword") ?? cryptoManager.GetNewSecretKey("gcPassword", false));
                        var encrypted = cipher.DoFinal(Encoding.UTF8.GetBytes(value));
                        // The cipher's IV is put in front of the ciphertext so the getter can
                        // rebuild the GCMParameterSpec from the first 12 bytes.
                        stored = Convert.ToBase64String(cipher.GetIV().Concat(encrypted).ToArray());
                    }
                    valueEditor.PutString("gcPassword", stored);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto base URL of the KeyPoint server.
        /// </summary>
        public String gcKeyPointUrl
        {
            get
            {
                try
                {
                    // Stored exactly as given; no URL format check is made here.
                    return _preferences.GetString("gcKeyPointUrl", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("gcKeyPointUrl", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto base URL of the IAM server.
        /// </summary>
        public String gcIAMUrl
        {
            get
            {
                try
                {
                    // Same plain-text storage and null fallback as gcKeyPointUrl.
                    return _preferences.GetString("gcIAMUrl", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("gcIAMUrl", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto description of the selected certificate.
        /// </summary>
        public String gcCertificateDescription
        {
            get
            {
                try
                {
                    return _preferences.GetString("gcCertificateDescription", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("gcCertificateDescription", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto alias of the selected certificate.
        /// </summary>
        public String gcCertificateAlias
        {
            get
            {
                try
                {
                    // Returns null when unset, cleared or unreadable; the alias and the
                    // description are separate keys and can be set independently.
                    return _preferences.GetString("gcCertificateAlias", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("gcCertificateAlias", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto device name.
        /// </summary>
        public String gcDeviceName
        {
            get
            {
                try
                {
                    return _preferences.GetString("gcDeviceName", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("gcDeviceName", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the using last stored Global Crypto certificate state.
        /// </summary>
        public Boolean gcUseLastStoredCertificate
        {
            get
            {
                try
                {
                    // Unset reads as false, like the P12 and keychain counterparts.
                    return _preferences.GetBoolean("gcUseLastStoredCertificate", false);
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutBoolean("gcUseLastStoredCertificate", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the Global Crypto last used certificate.
        /// </summary>
        public Byte[] gcLastUsedCertificate
        {
            get
            {
                try
                {
                    var valueText = _preferences.GetString("gcLastUsedCertificate", null);
                    // Certificate bytes are kept as base64 text; text that fails to decode makes
                    // FromBase64String throw, which reads as null.
                    return valueText == null ? null : Convert.FromBase64String(valueText);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // Null removes the key; otherwise the bytes are base64-encoded, so 3 bytes
                    // become 4 characters.
                    valueEditor.PutString("gcLastUsedCertificate", value == null ? null : Convert.ToBase64String(value));
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the P12 last used certificate.
        /// </summary>
        public Byte[] P12LastUsedCertificate
        {
            get
            {
                try
                {
                    var valueText = _preferences.GetString("P12LastUsedCertificate", null);
                    // Same base64 storage as gcLastUsedCertificate, under its own key.
                    return valueText == null ? null : Convert.FromBase64String(valueText);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("P12LastUsedCertificate", value == null ? null : Convert.ToBase64String(value));
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the P12 failed attempts.
        /// </summary>
        public Int32 P12FailedAttempts
        {
            get
            {
                try
                {
                    // Reads 0 when unset or unreadable; the setter stores any Int32 it is given,
                    // with no range check here.
                    return _preferences.GetInt("P12FailedAttempts", 0);
                }
                catch
                {
                    return 0;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutInt("P12FailedAttempts", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the P12 last failed attempt in ticks.
        /// </summary>
        public Int64 P12LastFailedAttemptInTicks
        {
            get
            {
                try
                {
                    // Read with GetLong, so it must be written with PutLong as below; a key
                    // holding an int would throw and read as 0.
                    return _preferences.GetLong("P12LastFailedAttemptInTicks", 0);
                }
                catch
                {
                    return 0;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutLong("P12LastFailedAttemptInTicks", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the last app version.
        /// </summary>
        public String LastAppVersion
        {
            get
            {
                try
                {
                    // Null if never written; it is compared by callers, not here, so the stored
                    // text is kept exactly as given.
                    return _preferences.GetString("LastAppVersion", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("LastAppVersion", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the P12 the never show biometry hint state.
        /// </summary>
        public Boolean P12NeverShowBiometryHint
        {
            get
            {
                try
                {
                    // Unset reads as false, so the flag has to be written true before it takes
                    // effect.
                    return _preferences.GetBoolean("P12NeverShowBiometryHint", false);
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutBoolean("P12NeverShowBiometryHint", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the hash to be signed.
        /// </summary>
        public String P12Hash
        {
            get
            {
                try
                {
                    // Stored as a plain string exactly as given, and null when unset.
                    return _preferences.GetString("P12Hash", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("P12Hash", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the P12 lockdown info.
        /// </summary>
        public Dictionary<String, PasswordLockdownInfo> P12PasswordLockdownInfos
        {
            get
            {
                try
                {
                    var valueText = _preferences.GetString("P12PasswordLockdownInfos", null);
                    // An unset key returns a new empty dictionary, but JSON that fails to parse
                    // returns null, so callers can get either result.
                    if (valueText == null)
                    {
                        return new Dictionary<string, PasswordLockdownInfo>();
                    }
                    return JsonSerializer.Deserialize<Dictionary<string, PasswordLockdownInfo>>(valueText);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // The whole dictionary is serialized on each write; changing an entry in a
                    // dictionary returned by the getter is not saved until it is assigned back.
                    var valueText = value == null ? null : JsonSerializer.Serialize(value);
                    valueEditor.PutString("P12PasswordLockdownInfos", valueText);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the biometrics info.
        /// </summary>
        public Dictionary<String, BiometricsInfo> P12BiometricsInfos
        {
            get
            {
                try
                {
                    var valueText = _preferences.GetString("P12BiometricsInfos", null);
                    if (valueText == null)
                    {
                        return new Dictionary<string, BiometricsInfo>();
                    }
                    // Same read contract as P12PasswordLockdownInfos: empty when unset, null when
                    // parsing fails.
                    return JsonSerializer.Deserialize<Dictionary<string, BiometricsInfo>>(valueText);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // The entire map replaces the stored JSON, and null removes the key.
                    var valueText = value == null ? null : JsonSerializer.Serialize(value);
                    valueEditor.PutString("P12BiometricsInfos", valueText);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the key chain certificate description.
        /// </summary>
        public String KeychainCertificateDescription
        {
            get
            {
                try
                {
                    // Keychain values use their own keys, separate from the P12 and Global Crypto
                    // ones, so switching Store leaves each store's saved values in place.
                    return _preferences.GetString("KeychainCertificateDescription", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("KeychainCertificateDescription", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the key chain certificate alias.
        /// </summary>
        public String KeychainCertificateAlias
        {
            get
            {
                try
                {
                    // Returns null when unset or when the key holds a non-string value.
                    return _preferences.GetString("KeychainCertificateAlias", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutString("KeychainCertificateAlias", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the using last stored key chain certificate state.
        /// </summary>
        public Boolean KeychainUseLastStoredCertificate
        {
            get
            {
                try
                {
                    // Unset or unreadable reads as false.
                    return _preferences.GetBoolean("KeychainUseLastStoredCertificate", false);
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    valueEditor.PutBoolean("KeychainUseLastStoredCertificate", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the key chain last used certificate.
        /// </summary>
        public Byte[] KeychainLastUsedCertificate
        {
            get
            {
                try
                {
                    var valueText = _preferences.GetString("KeychainLastUsedCertificate", null);
                    // Decoded from base64; invalid text throws and the catch returns null.
                    return valueText == null ? null : Convert.FromBase64String(valueText);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = _preferences.Edit())
                {
                    // Null clears the key; otherwise the certificate bytes are saved as base64
                    // text.
                    valueEditor.PutString("KeychainLastUsedCertificate", value == null ? null : Convert.ToBase64String(value));
                    valueEditor.Apply();
                }
            }
        }

        #endregion
    }
}
