using System;
using System.Linq;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;

namespace WebSigner.KeyPoint.Policy {
    /// <summary>
    /// IntRange class definition.
    ///
    /// The ASN.1 Notation is:
    ///     IntRange ::= SEQUENCE {
    ///         min INTEGER,
    ///         max INTEGER
    ///     }
    /// </summary>
    public class IntRange : Asn1Encodable {
        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        public BigInteger MinValue { get; private set; }

        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        public BigInteger MaxValue { get; private set; }

        /// <summary>
        /// Gets whether a number is within the range.
        /// </summary>
        /// <param name="value">The number to check.</param>
        /// <returns>
        /// <c>true</c> if the given number is within the range.
        /// <c>false</c> if the given number is not within the range.
        /// </returns>
        public bool IsValid(int value) {
            // Both bounds are inclusive. With min 1000 and max 10000, both 1000 and 10000 are
            // valid and 999 is not. Comparing as BigInteger keeps bounds beyond the int range
            // working.
            BigInteger bigInt = BigInteger.ValueOf(value);
            int testMin = bigInt.CompareTo(this.MinValue);
            int testMax = bigInt.CompareTo(this.MaxValue);

            return testMin >= 0 && testMax <= 0;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="minValue">The minimum value.</param>
        /// <param name="maxValue">The maximum value.</param>
        /// <exception cref="ArgumentNullException"><paramref name="minValue"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="maxValue"/> is <c>null</c>.</exception>
        public IntRange(BigInteger minValue, BigInteger maxValue) {
            if (minValue == null) {
                throw new ArgumentNullException(nameof(minValue));
            }

            if (maxValue == null) {
                throw new ArgumentNullException(nameof(maxValue));
            }

            // MinValue is not checked against MaxValue. If min exceeds max, IsValid returns false
            // for every value.
            this.MinValue = minValue;
            this.MaxValue = maxValue;
        }

        /// <summary>
        /// Constructor from ASN.1 SEQUENCE.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="seq"/> it is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">If the sequence does not contain the required number of members.</exception>
        /// <exception cref="InvalidCastException">If an unexpected object type is encountered.</exception>
        public IntRange(Asn1Sequence seq) {
            if (seq == null) {
                throw new ArgumentNullException(nameof(seq));
            }

            // Exactly two members are required.
            if (seq.Count != 2) {
                throw new ArgumentException("Invalid number of sequence members");
            }

            // Members are read in order, min then max. Each must be an INTEGER, or the cast throws
            // InvalidCastException.
            this.MinValue = ((DerInteger)seq[0]).Value;
            this.MaxValue = ((DerInteger)seq[1]).Value;
        }

        /// <summary>
        /// Gets an instance object from a given input.
        /// </summary>
        /// <param name="obj">The input object.</param>
        /// <returns>
        /// A <c>null</c> if <paramref name="obj"/> is <c>null</c>.
        /// An instance of <see cref="IntRange"/> if <paramref name="obj"/> is an instance of <see cref="IntRange"/>.
        /// An instance of <see cref="IntRange"/> if <paramref name="obj"/> is an instance of <see cref="Asn1Sequence"/>.
        /// </returns>
        /// <exception cref="ArgumentException">If <paramref name="obj"/> is an unexpected object type.</exception>
        public static IntRange GetInstance(object obj) {
            if (obj == null || obj is IntRange) {
                return (IntRange)obj;
            } else if (obj is Asn1Sequence) {
                return new IntRange((Asn1Sequence)obj);
            }

            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, nameof(obj));
        }

        /// <summary>
        /// Produces the DER object form of the instance.
        /// </summary>
        /// <returns>An Asn1Object that is the DER form of the current instance.</returns>
        public override Asn1Object ToAsn1Object() {
            return new DerSequence(
                new DerInteger(this.MinValue),
                new DerInteger(this.MaxValue));
        }
    }
}
