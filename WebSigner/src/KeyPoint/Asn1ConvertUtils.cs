using System;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.Math;

namespace WebSigner.KeyPoint
{
    /// <summary>
    /// ASN.1 conversion methods.
    /// </summary>
    public static class Asn1ConvertUtils
    {
        /// <summary>
        /// Converts from a byte array to an Asn1 OCTET STRING primitive.
        /// </summary>
        /// <param name="data">The byte array to convert.</param>
        /// <returns>
        /// An Asn1 OCTET STRING primitive converted from the byte array.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static Asn1OctetString ToOctetString(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // An empty array is accepted and gives a zero-length OCTET STRING.
            return new DerOctetString(data);
        }

        /// <summary>
        /// Converts from a Asn1 OCTET STRING primitive to a byte array.
        /// </summary>
        /// <param name="data">The Asn1 OCTET STRING primitive to convert.</param>
        /// <returns>
        /// A byte array converted from the Asn1 OCTET STRING primitive.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static byte[] ToByteArray(Asn1OctetString data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return data.GetOctets();
        }

        /// <summary>
        /// Converts from a long integer value to an Asn1 INTEGER primitive.
        /// </summary>
        /// <param name="data">A long integer value to convert.</param>
        /// <returns>
        /// An Asn1 INTEGER primitive converted from the long integer.
        /// </returns>
        public static BigInteger ToBigInteger(long data)
        {
            return BigInteger.ValueOf(data);
        }

        /// <summary>
        /// Converts from an Asn1 INTEGER primitive to a long integer value.
        /// </summary>
        /// <param name="data">An Asn1 INTEGER primitive to convert.</param>
        /// <returns>
        /// A long integer converted from the Asn1 INTEGER primitive.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static long ToLong(BigInteger data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // LongValue likewise keeps only the low 64 bits of a larger value.
            return data.LongValue;
        }

        /// <summary>
        /// Converts from an integer value to an Asn1 INTEGER primitive.
        /// </summary>
        /// <param name="data">An integer value value to convert.</param>
        /// <returns>
        /// An Asn1 INTEGER primitive converted from the integer.
        /// </returns>
        public static BigInteger ToBigInteger(int data)
        {
            // Widening an int to long never fails, so every int value is accepted.
            return BigInteger.ValueOf(Convert.ToInt64(data));
        }

        /// <summary>
        /// Converts from an Asn1 INTEGER primitive to an integer value.
        /// </summary>
        /// <param name="data">An Asn1 INTEGER primitive to convert.</param>
        /// <returns>
        /// An integer converted from the Asn1 INTEGER primitive.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static int ToInt(BigInteger data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // IntValue keeps only the low 32 bits and does not reject larger values. For example,
            // 2^32 + 5 gives 5. Callers use this for policy lengths and counts.
            return data.IntValue;
        }

        /// <summary>
        /// Converts from a string value to an Asn1 PrintableString primitive.
        /// </summary>
        /// <param name="data">A string value to convert.</param>
        /// <returns>
        /// An Asn1 PrintableString primitive converted from the string value.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static DerPrintableString ToPrintableString(string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // With validation on, DerPrintableString throws ArgumentException for characters
            // outside the PrintableString set, such as '@' or non-ASCII letters.
            return new DerPrintableString(data, true);
        }

        /// <summary>
        /// Converts from an Asn1 PrintableString primitive to a string value.
        /// </summary>
        /// <param name="data">An Asn1 PrintableString primitive to convert.</param>
        /// <returns>
        /// A string value converted from the Asn1 PrintableString primitive.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static string ToString(DerPrintableString data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return data.GetString();
        }

        /// <summary>
        /// Converts from a string value to an Asn1 UTF8String primitive.
        /// </summary>
        /// <param name="data">A string value to convert.</param>
        /// <returns>
        /// An Asn1 UTF8String primitive converted from the string value.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static DerUtf8String ToUtf8String(string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Any string is accepted, because UTF8String places no limit on characters.
            return new DerUtf8String(data);
        }

        /// <summary>
        /// Converts from an Asn1 UTF8String primitive to a string value.
        /// </summary>
        /// <param name="data">An UTF8String primitive to convert.</param>
        /// <returns>
        /// A string value converted from the Asn1 UTF8String primitive.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static string ToString(DerUtf8String data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return data.GetString();
        }

        /// <summary>
        /// Converts from an Asn1 UTF8String primitive to a UTF-8 encoded byte array.
        /// </summary>
        /// <param name="data">An Asn1 UTF8String primitive to convert.</param>
        /// <returns>
        /// A byte array converted from the Asn1 UTF8String primitive.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static byte[] ToByteArray(DerUtf8String data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Goes through the decoded string, so the result is the UTF-8 text itself, without the
            // DER tag and length bytes.
            return System.Text.Encoding.UTF8.GetBytes(ToString(data));
        }

        /// <summary>
        /// Converts from a byte array to an ASN.1 SEQUENCE object.
        /// </summary>
        /// <param name="data">The byte array to convert.</param>
        /// <returns>
        /// An ASN.1 SEQUENCE object converted from the byte array.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static Asn1Sequence ToAsn1Sequence(byte[] data)
        {
            // Throws InvalidCastException when the bytes decode to an ASN.1 object other than a
            // SEQUENCE. Malformed encodings make the BouncyCastle parser throw.
            return (Asn1Sequence)Asn1Object.FromByteArray(data);
        }

        /// <summary>
        /// Converts from an Asn1 OCTET STRING primitive to an ASN.1 SEQUENCE object.
        /// </summary>
        /// <param name="data">The Asn1 OCTET STRING primitive to convert.</param>
        /// <returns>
        /// An ASN.1 SEQUENCE object converted from the Asn1 OCTET STRING primitive.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The value of 'data' is null.
        /// </exception>
        public static Asn1Sequence ToAsn1Sequence(Asn1OctetString data)
        {
            // The octets inside the OCTET STRING must themselves hold one complete SEQUENCE
            // encoding.
            return ToAsn1Sequence(ToByteArray(data));
        }
    }
}
