// Stand-in for the certificate-enrolment hub: the SignalR hub the phone calls at the
// URL its QR code carries. Errors reach the phone as HubException("<code>"); the work is in Enrollment.cs.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Servers
{
    public sealed class EnrollHub : Hub
    {
        private readonly Enrollment _enrollment;

        public EnrollHub(Enrollment enrollment) => _enrollment = enrollment;

        /// <summary>The phone joins the session of the QR code (once; the nonce is its own).</summary>
        public void ConnectToSession(Guid sessionId, Guid nonce) => _enrollment.Connect(sessionId, Context.ConnectionId);

        /// <summary>The DER of a SignedPublicKeyAndChallenge; a bad signature → BadMessage.</summary>
        public void PushSpkac(Guid sessionId, byte[] spkac) => _enrollment.ReceiveSpkac(sessionId, spkac, Context.ConnectionId);

        /// <summary>The phone checked the issued certificate against its key; answered with PushConfirmationStatus.</summary>
        public Task PushCertificatePaired(Guid sessionId, bool success) => _enrollment.Paired(sessionId, success, Context.ConnectionId);
    }

    /// <summary>Prints each refused call with its code; any other failure reaches the phone as UnexpectedException.</summary>
    internal sealed class EnrollHubErrors : IHubFilter
    {
        public async ValueTask<object> InvokeMethodAsync(HubInvocationContext context, Func<HubInvocationContext, ValueTask<object>> next)
        {
            string call = $"[enroll] {context.HubMethodName}({(context.HubMethodArguments.Count > 0 ? context.HubMethodArguments[0] : "")})";
            try { return await next(context); }
            catch (HubException e) { Console.WriteLine($"{call} refused: {e.Message}"); throw; }
            catch (Exception e) { Console.WriteLine($"{call} failed: {e}"); throw new HubException("UnexpectedException"); }
        }
    }
}
