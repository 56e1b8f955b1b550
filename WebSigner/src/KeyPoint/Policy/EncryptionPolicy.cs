using System;
using System.Linq;

using Org.BouncyCastle.Asn1;

namespace WebSigner.KeyPoint.Policy {
    /// <summary>
    /// EncryptionPolicy class definition.
    ///
    /// The ASN.1 Notation is:
    ///     EncryptionPolicy ::= SEQUENCE {
    ///         aes [0] AesPolicy OPTIONAL,
    ///         rsa [1] RsaPolicy OPTIONAL
    ///     }
    /// </summary>
    public class EncryptionPolicy : Asn1Encodable {
        /// <summary>
        /// Gets the AES policy.
        /// </summary>
        public AesPolicy AesPolicy { get; private set; }

        /// <summary>
        /// Gets the RSA policy.
        /// </summary>
        public RsaPolicy RsaPolicy { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="aesPolicy">The AES policy.</param>
        /// <param name="rsaPolicy">The RSA policy.</param>
        public EncryptionPolicy(AesPolicy aesPolicy, RsaPolicy rsaPolicy) {
            // Either policy may be null, and null members are left out of the encoding.
            this.AesPolicy = aesPolicy;
            this.RsaPolicy = rsaPolicy;
        }

        /// <summary>
        /// Constructor from ASN.1 SEQUENCE.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="seq"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">If an invalid tag number is present.</exception>
        /// <exception cref="InvalidCastException">If an unexpected object type is encountered.</exception>
        public EncryptionPolicy(Asn1Sequence seq) {
            if (seq == null) {
                throw new ArgumentNullException(nameof(seq));
            }

            // Untagged elements are skipped, and a repeated tag keeps the last value. An absent
            // tag leaves that policy null, which CryptoUtils treats as an unsupported scheme.
            for (int i = 0; i < seq.Count; i++) {
                if (seq[i] is DerTaggedObject) {
                    DerTaggedObject taggedObject = (DerTaggedObject)seq[i];

                    switch (taggedObject.TagNo) {
                        case 0:
                            this.AesPolicy = AesPolicy.GetInstance(taggedObject);
                            break;

                        case 1:
                            this.RsaPolicy = RsaPolicy.GetInstance(taggedObject);
                            break;

                        default:
                            // Any tag other than 0 or 1 rejects the whole sequence.
                            throw new ArgumentException("Invalig tag number");
                    }
                }
            }
        }

        /// <summary>
        /// Gets an instance object from a given input.
        /// </summary>
        /// <param name="obj">The input object.</param>
        /// <returns>
        /// A <c>null</c> if <paramref name="obj"/> is <c>null</c>.
        /// An instance of <see cref="EncryptionPolicy"/> if <paramref name="obj"/> is an instance of <see cref="EncryptionPolicy"/>.
        /// An instance of <see cref="EncryptionPolicy"/> if <paramref name="obj"/> is an instance of <see cref="Asn1Sequence"/>.
        /// </returns>
        /// <exception cref="ArgumentException">If <paramref name="obj"/> is an unexpected object type.</exception>
        public static EncryptionPolicy GetInstance(object obj) {
            if (obj == null || obj is EncryptionPolicy) {
                return (EncryptionPolicy)obj;
            } else if (obj is Asn1Sequence) {
                return new EncryptionPolicy((Asn1Sequence)obj);
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, nameof(obj));
        }

        /// <summary>
        /// Produces the DER object form of the instance.
        /// </summary>
        /// <returns>An Asn1Object that is the DER form of the current instance.</returns>
        public override Asn1Object ToAsn1Object() {
            Asn1EncodableVector tempVector = new Asn1EncodableVector();

            if (this.AesPolicy != null) {
                // Written with implicit tags, the form AesPolicy.GetInstance reads back. Tag 0
                // comes before tag 1, as in the notation.
                tempVector.Add(new DerTaggedObject(false, 0, this.AesPolicy));
            }

            if (this.RsaPolicy != null) {
                tempVector.Add(new DerTaggedObject(false, 1, this.RsaPolicy));
            }

            return new DerSequence(tempVector);
        }
    }
}
