using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto;

namespace WebSigner.Droid
{
    /// <summary>
    /// AES keys in the Android keystore that protect the certificate passwords saved for biometric
    /// unlock. Such a key can only be used after the user authenticated with a strong biometric, and
    /// it is invalidated for good when a new biometric is enrolled.
    /// </summary>
    public class CryptoManager
    {
        const string KeyStoreName = "AndroidKeyStore";
        const int KeySize = 256;
        const string Transformation = KeyProperties.KeyAlgorithmAes + "/" + KeyProperties.BlockModeGcm + "/" + KeyProperties.EncryptionPaddingNone;

        public Cipher GetCipher()
        {
            return Cipher.GetInstance(Transformation);
        }

        /// <summary>
        /// Returns the stored key, or null when the keystore has no key of that name.
        /// </summary>
        public ISecretKey GetSecretKey(string keyName)
        {
            var keyStore = LoadKeyStore();
            return keyStore.GetKey(keyName, null) as ISecretKey;
        }

        /// <summary>
        /// Generates a new key under the name, replacing any key stored under it before. A key that
        /// needs no user authentication is not bound to the biometrics either.
        /// </summary>
        public ISecretKey GetNewSecretKey(string keyName, bool userAuthenticationRequired = true)
        {
            var keyGenerator = KeyGenerator.GetInstance(KeyProperties.KeyAlgorithmAes, KeyStoreName);
            var spec = new KeyGenParameterSpec.Builder(keyName, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                .SetBlockModes(KeyProperties.BlockModeGcm)
                .SetEncryptionPaddings(KeyProperties.EncryptionPaddingNone)
                .SetKeySize(KeySize)
                .SetUserAuthenticationRequired(userAuthenticationRequired)
                .SetInvalidatedByBiometricEnrollment(userAuthenticationRequired)
                .Build();
            keyGenerator.Init(spec);
            return keyGenerator.GenerateKey();
        }

        public void DeleteSecretKey(string keyName)
        {
            var keyStore = LoadKeyStore();
            if (keyStore.ContainsAlias(keyName))
            {
                keyStore.DeleteEntry(keyName);
            }
        }

        static KeyStore LoadKeyStore()
        {
            var keyStore = KeyStore.GetInstance(KeyStoreName);
            keyStore.Load(null);
            return keyStore;
        }
    }
}
