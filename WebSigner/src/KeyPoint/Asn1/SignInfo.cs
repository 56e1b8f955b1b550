/*
 * Models an ASN.1 SEQUENCE of hash algorithm, hash value, signature algorithm and UTF-8 key name
 * as a BouncyCastle encodable. Instances are built either from four non-null parts or by parsing a
 * decoded sequence through GetInstance. ToAsn1Object writes the fields back in the same order, so
 * parsing and encoding round-trip.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using System;

namespace WebSigner.KeyPoint.Asn1
{
    public class SignInfo : Asn1Encodable
    {
        public AlgorithmIdentifier HashAlgorithm { get; private set; }
        public Asn1OctetString HashValue { get; private set; }
        public AlgorithmIdentifier SignAlgorithm { get; private set; }
        public DerUtf8String KeyName { get; private set; }

        public SignInfo(AlgorithmIdentifier hashAlgorithm, Asn1OctetString hashValue, AlgorithmIdentifier signAlgorithm, DerUtf8String keyName)
        {
            if (hashAlgorithm == null)
                throw new ArgumentNullException("hashAlgorithm");
            if (hashValue == null)
                throw new ArgumentNullException("hashValue");
            if (signAlgorithm == null)
                throw new ArgumentNullException("signAlgorithm");
            if (keyName == null)
                throw new ArgumentNullException("keyName");
            HashAlgorithm = hashAlgorithm;
            HashValue = hashValue;
            SignAlgorithm = signAlgorithm;
            KeyName = keyName;
        }

        public SignInfo(Asn1Sequence seq)
        {
            if (seq == null)
                throw new ArgumentNullException("seq");
            // The sequence must have exactly four elements. Each is read by position, and its
            // GetInstance conversion fails if the element has the wrong type.
            if (seq.Count != 4)
                throw new ArgumentException("Invalid number of sequence members");
            HashAlgorithm = AlgorithmIdentifier.GetInstance(seq[0]);
            HashValue = Asn1OctetString.GetInstance(seq[1]);
            SignAlgorithm = AlgorithmIdentifier.GetInstance(seq[2]);
            KeyName = DerUtf8String.GetInstance(seq[3]);
        }

        public static SignInfo GetInstance(object obj)
        {
            // Null maps to null, and an existing SignInfo is returned as is. Only an Asn1Sequence
            // is parsed; anything else, including raw encoded bytes, throws ArgumentException.
            if (obj == null) return null;
            if (obj is SignInfo) return (SignInfo)obj;
            Asn1Sequence seq = obj as Asn1Sequence;
            if (seq != null)
                return new SignInfo(seq);
            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, "obj");
        }

        public override Asn1Object ToAsn1Object()
        {
            // Emits a DER SEQUENCE with the fields in the same order the sequence constructor
            // reads them.
            return new DerSequence(new Asn1Encodable[4] { HashAlgorithm, HashValue, SignAlgorithm, KeyName });
        }
    }
}
