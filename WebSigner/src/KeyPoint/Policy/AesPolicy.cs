using System;
using System.Linq;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;

namespace WebSigner.KeyPoint.Policy {
    /// <summary>
    /// AesPolicy class definition.
    ///
    /// The ASN.1 Notation is:
    ///     AesPolicy ::= SEQUENCE {
    ///         keyLength INTEGER,
    ///         ivLength  INTEGER
    ///     }
    /// </summary>
    public class AesPolicy : Asn1Encodable {
        /// <summary>
        /// Gets the key length.
        /// </summary>
        public BigInteger KeyLength { get; private set; }

        /// <summary>
        /// Gets the IV length.
        /// </summary>
        public BigInteger IvLength { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="keyLength">The proposed key length.</param>
        /// <param name="ivLength">The required IV length.</param>
        /// <exception cref="ArgumentNullException"><paramref name="keyLength"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="ivLength"/> is <c>null</c>.</exception>
        public AesPolicy(BigInteger keyLength, BigInteger ivLength) {
            if (keyLength == null) {
                throw new ArgumentNullException(nameof(keyLength));
            }

            if (ivLength == null) {
                throw new ArgumentNullException(nameof(ivLength));
            }

            this.KeyLength = keyLength;
            this.IvLength = ivLength;
        }

        /// <summary>
        /// Constructor from ASN.1 SEQUENCE.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="seq"/> it is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">If the sequence does not contain the required number of members.</exception>
        /// <exception cref="InvalidCastException">If an unexpected object type is encountered.</exception>
        public AesPolicy(Asn1Sequence seq) {
            if (seq == null) {
                throw new ArgumentNullException(nameof(seq));
            }

            // Exactly two members are required; extra or missing members are rejected rather than
            // ignored.
            if (seq.Count != 2) {
                throw new ArgumentException("Invalid number of sequence members");
            }

            // CryptoUtils reads KeyLength in bits and IvLength in bytes. Each member must be an
            // INTEGER, or the cast throws InvalidCastException.
            this.KeyLength = ((DerInteger)seq[0]).Value;
            this.IvLength = ((DerInteger)seq[1]).Value;
        }

        /// <summary>
        /// Gets an instance object from a given input.
        /// </summary>
        /// <param name="obj">The input object.</param>
        /// <returns>
        /// A <c>null</c> if <paramref name="obj"/> is <c>null</c>.
        /// An instance of <see cref="AesPolicy"/> if <paramref name="obj"/> is an instance of <see cref="AesPolicy"/>.
        /// An instance of <see cref="AesPolicy"/> if <paramref name="obj"/> is an implicitly tagged <see cref="Asn1TaggedObject"/>.
        /// </returns>
        /// <exception cref="ArgumentException">If <paramref name="obj"/> is an unexpected object type.</exception>
        public static AesPolicy GetInstance(object obj) {
            if (obj == null || obj is AesPolicy) {
                return (AesPolicy)obj;
            } else if (obj is Asn1TaggedObject) {
                // Only implicitly tagged input is accepted, matching the implicit [0] tag written
                // by EncryptionPolicy. A plain SEQUENCE is rejected with ArgumentException.
                return new AesPolicy(Asn1Sequence.GetInstance((Asn1TaggedObject)obj, false));
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, nameof(obj));
        }

        /// <summary>
        /// Produces the DER object form of the instance.
        /// </summary>
        /// <returns>An Asn1Object that is the DER form of the current instance.</returns>
        public override Asn1Object ToAsn1Object() {
            // Member order must stay keyLength then ivLength, because the sequence constructor
            // reads them by position.
            return new DerSequence(
                new DerInteger(this.KeyLength),
                new DerInteger(this.IvLength));
        }
    }
}
