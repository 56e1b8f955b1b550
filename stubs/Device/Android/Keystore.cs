// Stand-in for Mono.Android's Java.Security, Javax.Crypto and Android.Security.Keystore: the
// AndroidKeyStore provider over <device>/keystore.json and an AES/GCM/NoPadding Cipher over .NET AesGcm.
// Each key keeps its AES bytes, its purposes, block modes and paddings, whether it needs the user to
// authenticate (then DoFinal is refused until a BiometricPrompt succeeded with the cipher's CryptoObject)
// and whether a new biometric enrolment invalidates it.
// Enrolment rule: a key records the value of device.json "BiometricEnrollmentChanged" (absent = "false")
// when it is made. Any later change of that value (e.g. to "true", or to a timestamp) stands for a new
// finger enrolled since: Cipher.Init over such a key with InvalidatedByBiometricEnrollment marks it
// invalidated for good and throws KeyPermanentlyInvalidatedException. Keys made after the change are valid.
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Android.Security.Keystore;
using DeviceHost;
using Javax.Crypto;
using Java.Security;
using Java.Security.Spec;

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec { }
}

namespace Java.Security
{
    public interface IKey
    {
        string Algorithm { get; }
    }

    public class GeneralSecurityException : Java.Lang.Exception
    {
        public GeneralSecurityException(string message) : base(message) { }
    }

    public class KeyStoreException : GeneralSecurityException
    {
        public KeyStoreException(string message) : base(message) { }
    }

    public class NoSuchAlgorithmException : GeneralSecurityException
    {
        public NoSuchAlgorithmException(string message) : base(message) { }
    }

    public class InvalidKeyException : GeneralSecurityException
    {
        public InvalidKeyException(string message) : base(message) { }
    }

    public class InvalidAlgorithmParameterException : GeneralSecurityException
    {
        public InvalidAlgorithmParameterException(string message) : base(message) { }
    }

    public class KeyStore
    {
        public interface ILoadStoreParameter { }

        bool _loaded;
        KeyStore() { }

        public static KeyStore GetInstance(string type) =>
            type == "AndroidKeyStore" ? new KeyStore() : throw new KeyStoreException(type + " not found");

        public void Load(ILoadStoreParameter param) => _loaded = true;

        public IKey GetKey(string alias, char[] password) => Entries()[alias] != null ? new AndroidKeyStoreSecretKey(alias) : null;
        public bool ContainsAlias(string alias) => Entries()[alias] != null;

        public void DeleteEntry(string alias)
        {
            Entries();
            AndroidKeyStoreFile.Update(store => store.Remove(alias));
        }

        JsonObject Entries() => _loaded ? AndroidKeyStoreFile.Read() : throw new KeyStoreException("Uninitialized keystore");
    }
}

namespace Javax.Crypto
{
    public interface ISecretKey : IKey { }

    public enum CipherMode
    {
        EncryptMode = 1,
        DecryptMode = 2,
    }

    public class IllegalBlockSizeException : GeneralSecurityException
    {
        public IllegalBlockSizeException(string message) : base(message) { }
    }

    public class AEADBadTagException : GeneralSecurityException
    {
        public AEADBadTagException(string message) : base(message) { }
    }

    public class KeyGenerator
    {
        KeyGenParameterSpec _spec;
        KeyGenerator() { }

        public static KeyGenerator GetInstance(string algorithm, string provider) =>
            algorithm == KeyProperties.KeyAlgorithmAes && provider == "AndroidKeyStore"
                ? new KeyGenerator() : throw new NoSuchAlgorithmException($"no such algorithm: {algorithm} for provider {provider}");

        public void Init(IAlgorithmParameterSpec @params)
        {
            var spec = @params as KeyGenParameterSpec ?? throw new InvalidAlgorithmParameterException("Cannot initialize without a KeyGenParameterSpec parameter");
            if (spec.KeySize != 128 && spec.KeySize != 192 && spec.KeySize != 256)
                throw new InvalidAlgorithmParameterException("Unsupported key size: " + spec.KeySize);
            if (spec.IsUserAuthenticationRequired && DeviceFolder.Setting("Biometrics", "NotEnrolled") != "Enrolled")
                throw new InvalidAlgorithmParameterException("At least one biometric must be enrolled to create keys requiring user authentication for every use");
            _spec = spec;
        }

        public ISecretKey GenerateKey()
        {
            var s = _spec ?? throw new Java.Lang.IllegalStateException("Not initialized");
            AndroidKeyStoreFile.Update(store => store[s.KeystoreAlias] = new JsonObject
            {
                ["key"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(s.KeySize / 8)),
                ["purposes"] = (int)s.Purposes,
                ["blockModes"] = string.Join(",", s.BlockModes),
                ["paddings"] = string.Join(",", s.EncryptionPaddings),
                ["authRequired"] = s.IsUserAuthenticationRequired,
                ["invalidatedByEnrollment"] = s.IsUserAuthenticationRequired && s.IsInvalidatedByBiometricEnrollment,
                ["enrollment"] = AndroidKeyStoreFile.Enrollment,
                ["invalidated"] = false,
            });
            return new AndroidKeyStoreSecretKey(s.KeystoreAlias);
        }
    }

    /// <summary>"AES/GCM/NoPadding" over an AndroidKeyStore key; one operation per Init.</summary>
    public class Cipher
    {
        byte[] _key;
        byte[] _iv;
        int _tagBytes;
        CipherMode _mode;
        bool _authRequired;

        /// <summary>Set by a BiometricPrompt that succeeded with this cipher's CryptoObject.</summary>
        internal bool Authenticated { get; set; }

        Cipher() { }

        /// <summary>
        /// This is the only transformation the stub accepts; the real Cipher.getInstance also
        /// provides others, such as AES/CBC/PKCS7Padding.
        /// </summary>
        public static Cipher GetInstance(string transformation) =>
            transformation == "AES/GCM/NoPadding" ? new Cipher() : throw new NoSuchAlgorithmException("Cannot find any provider supporting " + transformation);

        public void Init(CipherMode opmode, IKey key) => Init(opmode, key, null);

        public void Init(CipherMode opmode, IKey key, IAlgorithmParameterSpec @params)
        {
            var alias = (key as AndroidKeyStoreSecretKey)?.Alias ?? throw new InvalidKeyException("Unsupported key: " + key);
            var e = AndroidKeyStoreFile.Usable(alias);
            if (((int)e["purposes"] & (int)opmode) == 0 || !((string)e["blockModes"]).Split(',').Contains(KeyProperties.BlockModeGcm)
                || !((string)e["paddings"]).Split(',').Contains(KeyProperties.EncryptionPaddingNone))
                throw new InvalidKeyException($"Key {alias} is not authorised for AES/GCM/NoPadding {opmode}");
            var gcm = @params as Spec.GCMParameterSpec;
            if (opmode == CipherMode.EncryptMode)
            {
                if (@params != null) throw new InvalidAlgorithmParameterException("Caller-provided IV not permitted");
                _iv = RandomNumberGenerator.GetBytes(12);
                _tagBytes = 16;
            }
            else
            {
                if (gcm == null) throw new InvalidKeyException("IV required when decrypting. Use GCMParameterSpec or AlgorithmParameters to provide it.");
                if (gcm.TLen % 8 != 0 || gcm.TLen < 96 || gcm.TLen > 128) throw new InvalidAlgorithmParameterException("Unsupported MAC length: " + gcm.TLen);
                _iv = gcm.GetIV();
                _tagBytes = gcm.TLen / 8;
            }
            _mode = opmode;
            _key = Convert.FromBase64String((string)e["key"]);
            _authRequired = (bool)e["authRequired"];
            Authenticated = false;
        }

        public byte[] GetIV() => (byte[])_iv?.Clone();

        public byte[] DoFinal(byte[] input)
        {
            var key = _key ?? throw new Java.Lang.IllegalStateException("Cipher not initialized");
            _key = null; // the keystore operation ends here, whatever its outcome
            if (_authRequired && !Authenticated) throw new IllegalBlockSizeException("Key user not authenticated");
            using (var aes = new AesGcm(key, _tagBytes))
            {
                if (_mode == CipherMode.EncryptMode)
                {
                    var output = new byte[input.Length + _tagBytes];
                    aes.Encrypt(_iv, input, output.AsSpan(0, input.Length), output.AsSpan(input.Length));
                    return output;
                }
                var n = input.Length - _tagBytes;
                if (n < 0) throw new AEADBadTagException("Signature/MAC verification failed");
                var plain = new byte[n];
                try { aes.Decrypt(_iv, input.AsSpan(0, n), input.AsSpan(n), plain); }
                catch (AuthenticationTagMismatchException) { throw new AEADBadTagException("Signature/MAC verification failed"); }
                return plain;
            }
        }
    }
}

namespace Javax.Crypto.Spec
{
    public class GCMParameterSpec : IAlgorithmParameterSpec
    {
        readonly byte[] _iv;
        public GCMParameterSpec(int tLen, byte[] src) { TLen = tLen; _iv = (byte[])src.Clone(); }
        public int TLen { get; }
        public byte[] GetIV() => (byte[])_iv.Clone();
    }
}

namespace Android.Security.Keystore
{
    public class KeyPermanentlyInvalidatedException : InvalidKeyException
    {
        public KeyPermanentlyInvalidatedException() : base("Key permanently invalidated") { }
    }

    [Flags]
    public enum KeyStorePurpose
    {
        Encrypt = 1,
        Decrypt = 2,
    }

    public static class KeyProperties
    {
        public const string KeyAlgorithmAes = "AES";
        public const string BlockModeGcm = "GCM";
        public const string EncryptionPaddingNone = "NoPadding";
    }

    public sealed class KeyGenParameterSpec : IAlgorithmParameterSpec
    {
        KeyGenParameterSpec() { }

        public string KeystoreAlias { get; private set; }
        public KeyStorePurpose Purposes { get; private set; }
        public int KeySize { get; private set; } = 128;
        public string[] BlockModes { get; private set; } = new string[0];
        public string[] EncryptionPaddings { get; private set; } = new string[0];
        public bool IsUserAuthenticationRequired { get; private set; }
        public bool IsInvalidatedByBiometricEnrollment { get; private set; } = true;

        public sealed class Builder
        {
            readonly KeyGenParameterSpec _spec = new KeyGenParameterSpec();

            public Builder(string keystoreAlias, KeyStorePurpose purposes)
            {
                _spec.KeystoreAlias = keystoreAlias;
                _spec.Purposes = purposes;
            }

            public Builder SetBlockModes(params string[] blockModes) { _spec.BlockModes = blockModes; return this; }
            public Builder SetEncryptionPaddings(params string[] paddings) { _spec.EncryptionPaddings = paddings; return this; }
            public Builder SetKeySize(int keySize) { _spec.KeySize = keySize; return this; }
            public Builder SetUserAuthenticationRequired(bool required) { _spec.IsUserAuthenticationRequired = required; return this; }
            public Builder SetInvalidatedByBiometricEnrollment(bool invalidate) { _spec.IsInvalidatedByBiometricEnrollment = invalidate; return this; }
            /// <summary>
            /// Build returns the builder's single spec object, so setters called after Build also
            /// change specs already built; the real builder creates a new immutable spec on each
            /// Build call.
            /// </summary>
            public KeyGenParameterSpec Build() => _spec;
        }
    }

    internal sealed class AndroidKeyStoreSecretKey : ISecretKey
    {
        public AndroidKeyStoreSecretKey(string alias) { Alias = alias; }
        public string Alias { get; }
        public string Algorithm => KeyProperties.KeyAlgorithmAes;
    }

    internal static class AndroidKeyStoreFile
    {
        static readonly object Lock = new object();

        public static string Enrollment => DeviceFolder.Setting("BiometricEnrollmentChanged", "false");

        public static JsonObject Read()
        {
            lock (Lock)
                return File.Exists(DeviceFolder.Keystore) ? JsonNode.Parse(File.ReadAllText(DeviceFolder.Keystore)).AsObject() : new JsonObject();
        }

        public static void Update(Action<JsonObject> change)
        {
            lock (Lock)
            {
                var store = Read();
                change(store);
                File.WriteAllText(DeviceFolder.Keystore, store.ToJsonString());
            }
        }

        /// <summary>The key's entry, unless it is gone or invalidated by a new enrolment (see the top of the file).</summary>
        public static JsonObject Usable(string alias)
        {
            lock (Lock)
            {
                var e = Read()[alias]?.AsObject() ?? throw new InvalidKeyException("Keystore key not found: " + alias);
                if ((bool)e["invalidatedByEnrollment"] && ((bool)e["invalidated"] || (string)e["enrollment"] != Enrollment))
                {
                    if (!(bool)e["invalidated"]) Update(store => store[alias]["invalidated"] = true);
                    throw new KeyPermanentlyInvalidatedException();
                }
                return e;
            }
        }
    }
}
