using System;

using Org.BouncyCastle.Asn1;

namespace WebSigner.KeyPoint.Policy {
    /// <summary>
    /// RsaPolicy class definition.
    ///
    /// The ASN.1 Notation is:
    ///     RsaPolicy ::= SEQUENCE {
    ///         useOAEP BOOLEAN
    ///     }
    /// </summary>
    public class RsaPolicy : Asn1Encodable {
        /// <summary>
        /// Gets whether OAEP padding is required.
        /// </summary>
        public DerBoolean UseOAEP { get; private set; }

        public RsaPolicy(Asn1Sequence seq) {
            if (seq == null) {
                throw new ArgumentNullException(nameof(seq));
            }

            if (seq.Count != 1) {
                throw new ArgumentException("Invalid number of sequence members");
            }

            this.UseOAEP = DerBoolean.GetInstance(seq[0]);
        }

        /// <summary>
        /// Accepts an RsaPolicy or the implicitly tagged form written by EncryptionPolicy.
        /// </summary>
        public static RsaPolicy GetInstance(object obj) {
            if (obj == null || obj is RsaPolicy) {
                return (RsaPolicy)obj;
            } else if (obj is Asn1TaggedObject) {
                return new RsaPolicy(Asn1Sequence.GetInstance((Asn1TaggedObject)obj, false));
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, nameof(obj));
        }

        public override Asn1Object ToAsn1Object() {
            return new DerSequence(this.UseOAEP);
        }
    }
}
