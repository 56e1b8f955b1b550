/*
 * Holds the two top-level KeyPoint policies as a fixed, positional pair. The constructor parses
 * member 0 as the key derivation policy and member 1 as the encryption policy, and ToAsn1Object
 * writes them back in that order.
 */
using System;

using Org.BouncyCastle.Asn1;

namespace WebSigner.KeyPoint.Policy {
    /// <summary>
    /// KeyPointPolicies class definition.
    ///
    /// The ASN.1 Notation is:
    ///     KeyPointPolicies ::= SEQUENCE {
    ///         keyDerivationPolicy KeyDerivationPolicy,
    ///         encryptionPolicy    EncryptionPolicy
    ///     }
    /// </summary>
    public class KeyPointPolicies : Asn1Encodable {
        /// <summary>
        /// Gets the key derivation policy.
        /// </summary>
        public KeyDerivationPolicy KeyDerivationPolicy { get; private set; }

        /// <summary>
        /// Gets the encryption policy.
        /// </summary>
        public EncryptionPolicy EncryptionPolicy { get; private set; }

        public KeyPointPolicies(Asn1Sequence seq) {
            if (seq == null) {
                throw new ArgumentNullException(nameof(seq));
            }

            // A missing or extra member throws instead of being ignored, so nothing reads past the
            // pair.
            if (seq.Count != 2) {
                throw new ArgumentException("Invalid number of sequence members");
            }

            // KeyDerivationPolicy.GetInstance accepts only a sequence here; any other member type
            // throws ArgumentException.
            this.KeyDerivationPolicy = KeyDerivationPolicy.GetInstance(seq[0]);
            this.EncryptionPolicy = EncryptionPolicy.GetInstance(seq[1]);
        }

        /// <summary>
        /// Null comes back as null and an existing instance as itself; only an Asn1Sequence is
        /// parsed.
        /// </summary>
        public static KeyPointPolicies GetInstance(object obj) {
            if (obj == null || obj is KeyPointPolicies) {
                return (KeyPointPolicies)obj;
            } else if (obj is Asn1Sequence) {
                return new KeyPointPolicies((Asn1Sequence)obj);
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, nameof(obj));
        }

        public override Asn1Object ToAsn1Object() {
            return new DerSequence(this.KeyDerivationPolicy, this.EncryptionPolicy);
        }
    }
}
