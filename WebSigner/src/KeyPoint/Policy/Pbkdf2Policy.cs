using System;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;

namespace WebSigner.KeyPoint.Policy {
    /// <summary>
    /// Pbkdf2Policy class definition.
    ///
    /// The ASN.1 Notation is:
    ///     Pbkdf2Policy ::= SEQUENCE {
    ///         saltLength     INTEGER,
    ///         iterationCount IntRange
    ///     }
    /// </summary>
    public class Pbkdf2Policy : Asn1Encodable {
        /// <summary>
        /// Gets the salt length in bytes.
        /// </summary>
        public BigInteger SaltLength { get; private set; }

        /// <summary>
        /// Gets the allowed iteration counts.
        /// </summary>
        public IntRange IterationCount { get; private set; }

        public Pbkdf2Policy(Asn1Sequence seq) {
            if (seq == null) {
                throw new ArgumentNullException(nameof(seq));
            }

            if (seq.Count != 2) {
                throw new ArgumentException("Invalid number of sequence members");
            }

            this.SaltLength = ((DerInteger)seq[0]).Value;
            this.IterationCount = IntRange.GetInstance(seq[1]);
        }

        /// <summary>
        /// Accepts a Pbkdf2Policy or the implicitly tagged form written by KeyDerivationPolicy.
        /// </summary>
        public static Pbkdf2Policy GetInstance(object obj) {
            if (obj == null || obj is Pbkdf2Policy) {
                return (Pbkdf2Policy)obj;
            } else if (obj is Asn1TaggedObject) {
                return new Pbkdf2Policy(Asn1Sequence.GetInstance((Asn1TaggedObject)obj, false));
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, nameof(obj));
        }

        public override Asn1Object ToAsn1Object() {
            return new DerSequence(
                new DerInteger(this.SaltLength),
                this.IterationCount);
        }
    }
}
