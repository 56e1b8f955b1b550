using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using WebSigner.KeyPoint.Asn1;
using WebSigner.KeyPoint.Policy;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace WebSigner.KeyPoint
{
    /// <summary>
    /// Cryptography methods.
    /// </summary>
    public static class CryptoUtils
    {
        /// <summary>
        /// Gets a cryptographically strong sequence of random bytes.
        /// </summary>
        /// <param name="rng">The cryptographic random number generator to use.</param>
        /// <param name="count">The number of required random bytes.</param>
        /// <returns>
        /// The requested random byte sequence.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'rng' is null.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The value of 'count' is not a non-negative integer.
        /// </exception>
        public static byte[] GetRandomBytes(RandomNumberGenerator rng, int count)
        {
            if (rng == null)
            {
                throw new ArgumentNullException(nameof(rng));
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            byte[] result = new byte[count];
            // A count of 0 gives an empty array.
            rng.GetBytes(result);

            return result;
        }

        /// <summary>
        /// Encrypts the data using AES-CBC.
        /// </summary>
        /// <param name="data">The data to encrypt.</param>
        /// <param name="key">The symmetric key needed for encryption.</param>
        /// <param name="iv">The initialization vector needed for the encryption algorithm.</param>
        /// <returns>
        /// The encrypted data.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// - or -
        /// The value of 'key' is null.
        /// - or -
        /// The value of 'iv' is null.
        /// </exception>
        public static byte[] AesEncrypt(byte[] data, byte[] key, byte[] iv)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (iv == null)
            {
                throw new ArgumentNullException(nameof(iv));
            }

            byte[] result = null;

            // AesManaged defaults to CBC with PKCS7 padding. The output is the input rounded up to
            // the next 16-byte boundary, always adding at least one padding byte: 20 bytes give
            // 32, and 32 give 48.
            using (AesManaged aes = new AesManaged())
            {
                // With a 128-bit block, the IV must be 16 bytes and the key 16, 24 or 32 bytes.
                // Other lengths make the assignments below throw CryptographicException.
                aes.BlockSize = 128;
                aes.Key = key;
                aes.IV = iv;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream stream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                    using (BinaryWriter writer = new BinaryWriter(cryptoStream, Encoding.UTF8))
                    {
                        // Write(byte[]) emits the raw bytes with no length prefix. The UTF-8
                        // encoding given to the writer only affects strings and chars.
                        writer.Write(data);
                    }

                    // Read only after the inner using has closed the CryptoStream. Closing it
                    // writes the final padded block, which would otherwise be missing.
                    result = stream.ToArray();
                }
            }

            return result;
        }

        /// <summary>
        /// Derives the encryption key using PBKDF2.
        /// </summary>
        /// <param name="pin">The specific pin needed for the derivation.</param>
        /// <param name="rng">The cryptographic random number generator to use.</param>
        /// <param name="keyPointPolicies">The KeyPoint policies.</param>
        /// <param name="derivedKey">The resulting derived key.</param>
        /// <param name="keyDerivationAlgId">The resulting key derivation algorithm identifier.</param>
        /// <param name="encryptionAlgId">The resulting encryption algorithm identifier.</param>
        /// <exception cref="ArgumentNullException">
        /// The value of 'pin' is null.
        /// - or -
        /// The value of 'rng' is null.
        /// - or -
        /// The value of 'keyPointPolicies' is null.
        /// </exception>
        /// <exception cref="NotSupportedException">
        /// There is no supported key derivation scheme inside 'keyPointPolicies'.
        /// - or -
        /// There is no supported encryption scheme inside 'keyPointPolicies'.
        /// </exception>
        public static void DeriveEncryptionKey(string pin, RandomNumberGenerator rng, KeyPointPolicies keyPointPolicies, out byte[] derivedKey, out AlgorithmIdentifier keyDerivationAlgId, out AlgorithmIdentifier encryptionAlgId)
        {
            if (pin == null)
            {
                throw new ArgumentNullException(nameof(pin));
            }

            if (rng == null)
            {
                throw new ArgumentNullException(nameof(rng));
            }

            if (keyPointPolicies == null)
            {
                throw new ArgumentNullException(nameof(keyPointPolicies));
            }

            if (keyPointPolicies.KeyDerivationPolicy.Pbkdf2Policy == null)
            {
                throw new NotSupportedException("Unsupported key derivation scheme");
            }

            if (keyPointPolicies.EncryptionPolicy.AesPolicy == null)
            {
                throw new NotSupportedException("Unsupported encryption scheme");
            }

            // The PIN is encoded as UTF-8, so the device must encode it the same way to reach the
            // same key.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(pin);
            // SaltLength counts bytes. A fresh random salt is drawn on every call, so the same PIN
            // yields a different key each time.
            byte[] saltBytes = GetRandomBytes(rng, Asn1ConvertUtils.ToInt(keyPointPolicies.KeyDerivationPolicy.Pbkdf2Policy.SaltLength));
            // The top of the allowed iteration range is used, not a value chosen inside it.
            int iterationCount = Asn1ConvertUtils.ToInt(keyPointPolicies.KeyDerivationPolicy.Pbkdf2Policy.IterationCount.MaxValue);
            // KeyLength is in bits: a policy of 256 gives a 32-byte key, and 128 gives a 16-byte
            // key.
            int derivedKeyLength = Asn1ConvertUtils.ToInt(keyPointPolicies.EncryptionPolicy.AesPolicy.KeyLength) / 8;

            // This constructor uses HMAC-SHA1. The salt, count and key length recorded in
            // keyDerivationAlgId are what let the device repeat the derivation.
            using (Rfc2898DeriveBytes keyDeriver = new Rfc2898DeriveBytes(passwordBytes, saltBytes, iterationCount))
            {
                derivedKey = keyDeriver.GetBytes(derivedKeyLength);
            }

            // 1.2.840.113549.1.5.12 identifies PBKDF2.
            keyDerivationAlgId = new(new DerObjectIdentifier("1.2.840.113549.1.5.12"), new Pbkdf2Params(new Pbkdf2Salt(Asn1ConvertUtils.ToOctetString(saltBytes)), Asn1ConvertUtils.ToBigInteger(iterationCount), Asn1ConvertUtils.ToBigInteger(derivedKeyLength), null));

            // IvLength is used directly as a byte count, and AesEncrypt needs 16.
            byte[] initializationVector = GetRandomBytes(rng, Asn1ConvertUtils.ToInt(keyPointPolicies.EncryptionPolicy.AesPolicy.IvLength));

            string aesAlgId = null;
            int aesKeyLength = Asn1ConvertUtils.ToInt(keyPointPolicies.EncryptionPolicy.AesPolicy.KeyLength);

            // Only AES-256-CBC and AES-128-CBC are mapped. Any other key length throws
            // NotSupportedException.
            if (aesKeyLength == 256)
            {
                aesAlgId = "2.16.840.1.101.3.4.1.42";
            }
            else if (aesKeyLength == 128)
            {
                aesAlgId = "2.16.840.1.101.3.4.1.2";
            }
            else
            {
                throw new NotSupportedException("Unsupported AES key size");
            }

            encryptionAlgId = new(new DerObjectIdentifier(aesAlgId), new AesIv(Asn1ConvertUtils.ToOctetString(initializationVector)));
        }

        /// <summary>
        /// Encrypts the data using the corresponding symmetric encryption scheme to the encryption algorithm identifier.
        /// </summary>
        /// <param name="key">The symmetric key needed for encryption.</param>
        /// <param name="data">The data to encrypt.</param>
        /// <param name="encryptionAlgId">The encryption algorithm identifier given as input.</param>
        /// <param name="keyPointPolicies">The KeyPoint policies.</param>
        /// <returns>
        /// The encrypted data.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'key' is null.
        /// - or -
        /// The value of 'data' is null.
        /// - or -
        /// The value of 'encryptionAlgId' is null.
        /// - or -
        /// The value of 'keyPointPolicies' is null.
        /// </exception>
        /// <exception cref="NotSupportedException">
        /// There is no supported symmetric encryption scheme inside 'keyPointPolicies'.
        /// </exception>
        /// <exception cref="NotSupportedException">
        /// The encryption algorithm identifier given as input contains no supported symmetric algorithm.
        /// </exception>
        public static byte[] EncryptSym(byte[] key, byte[] data, AlgorithmIdentifier encryptionAlgId, KeyPointPolicies keyPointPolicies)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (encryptionAlgId == null)
            {
                throw new ArgumentNullException(nameof(encryptionAlgId));
            }

            if (keyPointPolicies == null)
            {
                throw new ArgumentNullException(nameof(keyPointPolicies));
            }

            if (keyPointPolicies.EncryptionPolicy.AesPolicy == null)
            {
                throw new NotSupportedException("Unsupported encryption scheme");
            }

            // Only the two AES-CBC identifiers produced by DeriveEncryptionKey pass. The key's own
            // length decides which AES variant runs, and the identifier supplies only the IV.
            if ((encryptionAlgId.Algorithm.Id != "2.16.840.1.101.3.4.1.2") && (encryptionAlgId.Algorithm.Id != "2.16.840.1.101.3.4.1.42"))
            {
                throw new NotSupportedException("Unsupported encryption scheme");
            }

            // The parameters must decode as an AesIv.
            byte[] initializationVector = Asn1ConvertUtils.ToByteArray(AesIv.GetInstance(encryptionAlgId.Parameters).Iv);
            return AesEncrypt(data, key, initializationVector);
        }

        /// <summary>
        /// Encrypts the data using the specific RSA cryptographic service provider.
        /// </summary>
        /// <param name="data">The data to encrypt.</param>
        /// <param name="keyPointRsaCsp">The specific RSA cryptographic service provider needed for encryption. This contains the public key of the KeyPoint device.</param>
        /// <param name="keyPointPolicies">The KeyPoint policies.</param>
        /// <param name="encryptedData">The resulting encrypted data.</param>
        /// <param name="encryptionAlgId">The resulting encryption algorithm identifier.</param>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// - or -
        /// The value of 'keyPointRsaCsp' is null.
        /// - or -
        /// The value of 'keyPointPolicies' is null.
        /// </exception>
        /// <exception cref="NotSupportedException">
        /// There is no supported asymmetric encryption scheme inside 'keyPointPolicies'.
        /// </exception>
        /// <exception cref="NotSupportedException">
        /// The RSA cryptographic service provider given as input is invalid.
        /// </exception>
        public static void EncryptAsym(byte[] data, RSACryptoServiceProvider keyPointRsaCsp, KeyPointPolicies keyPointPolicies, out byte[] encryptedData, out AlgorithmIdentifier encryptionAlgId)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (keyPointRsaCsp == null)
            {
                throw new ArgumentNullException(nameof(keyPointRsaCsp));
            }

            if (keyPointPolicies == null)
            {
                throw new ArgumentNullException(nameof(keyPointPolicies));
            }

            if (keyPointPolicies.EncryptionPolicy.RsaPolicy == null)
            {
                throw new NotSupportedException("Unsupported encryption scheme");
            }

            // OAEP requests are refused, so the Encrypt call below always runs with OAEP off,
            // which means PKCS#1 v1.5 padding.
            if (keyPointPolicies.EncryptionPolicy.RsaPolicy.UseOAEP.IsTrue)
            {
                throw new NotSupportedException("Unsupported encryption scheme");
            }

            // With PKCS#1 v1.5, data may be at most the modulus size minus 11 bytes, for example
            // 245 bytes for a 2048-bit key. Longer input throws CryptographicException.
            encryptedData = keyPointRsaCsp.Encrypt(data, keyPointPolicies.EncryptionPolicy.RsaPolicy.UseOAEP.IsTrue);
            // 1.2.840.113549.1.1.1 is rsaEncryption, which takes NULL parameters.
            encryptionAlgId = new(new DerObjectIdentifier("1.2.840.113549.1.1.1"), DerNull.Instance);
        }
    }
}
