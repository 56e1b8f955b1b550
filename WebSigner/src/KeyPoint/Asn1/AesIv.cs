/*
 * Holds a non-null IV octet string. GetInstance turns a parsed ASN.1 object back into an AesIv,
 * and ToAsn1Object returns the octet string unchanged, so reading and writing round-trip.
 */
using Org.BouncyCastle.Asn1;
using System;

namespace WebSigner.KeyPoint.Asn1
{
    /// <summary>
    /// AES-CBC algorithm parameters: the IV as a bare OCTET STRING.
    /// </summary>
    public class AesIv : Asn1Encodable
    {
        public Asn1OctetString Iv { get; private set; }

        public AesIv(Asn1OctetString iv)
        {
            if (iv == null)
                throw new ArgumentNullException("iv");
            Iv = iv;
        }

        /// <summary>
        /// Null gives null and an AesIv is returned as it is; any other value that is not an octet
        /// string throws ArgumentException.
        /// </summary>
        public static AesIv GetInstance(object obj)
        {
            if (obj == null) return null;
            if (obj is AesIv) return (AesIv)obj;
            Asn1OctetString octets = obj as Asn1OctetString;
            if (octets != null)
                return new AesIv(octets);
            throw new ArgumentException("Unable to convert: " + obj.GetType().Name, "obj");
        }

        public override Asn1Object ToAsn1Object()
        {
            return Iv;
        }
    }
}
