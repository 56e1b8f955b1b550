using Org.BouncyCastle.Asn1;
using System;

namespace WebSigner.KeyPoint.Asn1
{
    /// <summary>
    /// PBKDF2 salt (RFC 8018 CHOICE), here always the "specified" OCTET STRING.
    /// </summary>
    public class Pbkdf2Salt : Asn1Encodable
    {
        public Asn1OctetString Specified { get; private set; }

        public Pbkdf2Salt(Asn1OctetString salt)
        {
            if (salt == null)
                throw new ArgumentNullException("salt");
            Specified = salt;
        }

        public override Asn1Object ToAsn1Object()
        {
            return Specified;
        }
    }
}
