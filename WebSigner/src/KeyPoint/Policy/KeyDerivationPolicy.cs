/*
 * Reads and writes the key derivation part of the KeyPoint policy. The constructor scans the
 * sequence for context tag [0] and hands that member to Pbkdf2Policy.GetInstance. ToAsn1Object
 * writes it back implicitly tagged, or writes an empty sequence when there is none.
 */
using System;

using Org.BouncyCastle.Asn1;

namespace WebSigner.KeyPoint.Policy {
    /// <summary>
    /// KeyDerivationPolicy class definition.
    ///
    /// The ASN.1 Notation is:
    ///     KeyDerivationPolicy ::= SEQUENCE {
    ///         pbkdf2 [0] Pbkdf2Policy OPTIONAL
    ///     }
    /// </summary>
    public class KeyDerivationPolicy : Asn1Encodable {
        /// <summary>
        /// Gets the PBKDF2 policy; null when the policy offers no supported scheme.
        /// </summary>
        public Pbkdf2Policy Pbkdf2Policy { get; private set; }

        public KeyDerivationPolicy(Asn1Sequence seq) {
            if (seq == null) {
                throw new ArgumentNullException(nameof(seq));
            }

            // Untagged members are skipped without error; if [0] appears twice, the later one
            // replaces the earlier.
            for (int i = 0; i < seq.Count; i++) {
                if (seq[i] is Asn1TaggedObject) {
                    Asn1TaggedObject taggedObject = (Asn1TaggedObject)seq[i];

                    // Any other tag number rejects the whole sequence, even when a [0] member is
                    // also present.
                    if (taggedObject.TagNo != 0) {
                        throw new ArgumentException("Invalid tag number");
                    }

                    this.Pbkdf2Policy = Pbkdf2Policy.GetInstance(taggedObject);
                }
            }
        }

        public static KeyDerivationPolicy GetInstance(object obj) {
            if (obj == null || obj is KeyDerivationPolicy) {
                return (KeyDerivationPolicy)obj;
            } else if (obj is Asn1Sequence) {
                return new KeyDerivationPolicy((Asn1Sequence)obj);
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, nameof(obj));
        }

        public override Asn1Object ToAsn1Object() {
            Asn1EncodableVector tempVector = new Asn1EncodableVector();

            if (this.Pbkdf2Policy != null) {
                // Implicit tagging (false) is the form Pbkdf2Policy.GetInstance reads back, so the
                // encoding round-trips.
                tempVector.Add(new DerTaggedObject(false, 0, this.Pbkdf2Policy));
            }

            return new DerSequence(tempVector);
        }
    }
}
