/*
 * Security data of the portal session: QES session id, main proving data and server certificate.
 */
using System;

using WebSigner.QesPortalProxyClient.QS;

namespace WebSigner
{
    public interface IPortalSecurity
    {
        String QesSessionId { get; set; }
        ProvingData MainProvingData { get; set; }
        Org.BouncyCastle.X509.X509Certificate ServerCertificate { get; set; }
    }
}
