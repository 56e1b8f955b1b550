using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using System;

namespace WebSigner.KeyPoint.Asn1
{
    /// <summary>
    /// PBKDF2 parameters (RFC 8018): SEQUENCE of salt, iteration count, optional key length and
    /// optional PRF (HMAC-SHA1 when absent).
    /// </summary>
    public class Pbkdf2Params : Asn1Encodable
    {
        public Pbkdf2Salt Salt { get; private set; }
        public BigInteger IterationCount { get; private set; }
        public BigInteger KeyLength { get; private set; }
        public AlgorithmIdentifier Prf { get; private set; }

        public Pbkdf2Params(Pbkdf2Salt salt, BigInteger iterationCount, BigInteger keyLength, AlgorithmIdentifier prf)
        {
            if (salt == null)
                throw new ArgumentNullException("salt");
            if (iterationCount == null)
                throw new ArgumentNullException("iterationCount");
            Salt = salt;
            IterationCount = iterationCount;
            KeyLength = keyLength;
            Prf = prf;
        }

        public override Asn1Object ToAsn1Object()
        {
            // Absent optional members are left out of the encoding.
            Asn1EncodableVector v = new Asn1EncodableVector(Salt, new DerInteger(IterationCount));
            if (KeyLength != null)
                v.Add(new DerInteger(KeyLength));
            if (Prf != null)
                v.Add(Prf);
            return new DerSequence(v);
        }
    }
}
