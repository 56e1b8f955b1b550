// Stand-in for the certificate-enrolment hub: its enrolment sessions with their QR
// codes, the web user who confirms a request, and the certificates it issues with the portal's test CA.
// Tests: Enrollment.OpenSession(server) gives a session (Payload, QrPath, MismatchCertificate, Completion).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace Servers
{
    /// <summary>
    /// A session goes Open, Connected on ConnectToSession, Confirming once a valid SPKAC arrives,
    /// Issued or Failed on the web user's answer, then Finished or Failed on PushCertificatePaired;
    /// a call in any other state is refused with MobileInvalidStateEnrollException.
    /// </summary>
    public enum EnrollState { Open, Connected, Confirming, Issued, Finished, Failed }

    public sealed class EnrollSession
    {
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>The QR payload {"v":1,"h":"hub URL","s":"session id"}.</summary>
        public string Payload { get; internal set; }
        /// <summary>The payload's QR code as a PNG in the out folder (for the camera stand-in).</summary>
        public string QrPath { get; internal set; }
        public EnrollState State { get; internal set; }
        /// <summary>True: the certificate is issued for another key than the SPKAC's (the app's CertificateNotMatch case).</summary>
        public bool MismatchCertificate { get; set; }
        /// <summary>False: the web user does nothing by itself; call Confirm.</summary>
        public bool AutoConfirm { get; set; } = true;
        /// <summary>SHA-256 of the SPKAC's DER, XX-XX-..: the fingerprint the web page shows.</summary>
        public string Hash { get; internal set; }
        public X509Certificate Certificate { get; internal set; }
        /// <summary>Ends with true when the phone paired the certificate, false when the enrolment failed.</summary>
        public Task<bool> Completion => Done.Task;

        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Enrollment Owner;
        internal string ConnectionId;
        internal AsymmetricKeyParameter PublicKey;

        /// <summary>The web user signs the receipt (PushStartIssuing, then the certificate) or refuses (SendEnrollError NotSigned).</summary>
        public Task Confirm(bool signed = true) => Owner.Confirm(this, signed);
    }

    public sealed class Enrollment
    {
        public const string HubPath = "/enroll";
        /// <summary>
        /// Holds the one Enrollment of each PortalServer, made by AddServices; Of gives null for a
        /// server it has not seen.
        /// </summary>
        private static readonly ConditionalWeakTable<PortalServer, Enrollment> All = new ConditionalWeakTable<PortalServer, Enrollment>();
        private readonly ConcurrentDictionary<Guid, EnrollSession> _sessions = new ConcurrentDictionary<Guid, EnrollSession>();
        private readonly PortalServer _server;
        private IHubContext<EnrollHub> _hub;
        private string _baseUrl;
        private int _issued;

        private Enrollment(PortalServer server) => _server = server;

        /// <summary>How long the web user takes to confirm a request.</summary>
        public TimeSpan ConfirmDelay { get; set; } = TimeSpan.FromSeconds(2);
        public string HubUrl => _baseUrl + HubPath;

        public static Enrollment Of(PortalServer server) => All.TryGetValue(server, out var enrollment) ? enrollment : null;
        public static EnrollSession OpenSession(PortalServer server) => Of(server).Open();

        /// <summary>Called by PortalServer.Start before Build.</summary>
        public static void AddServices(IServiceCollection services, PortalServer server)
        {
            services.AddSignalR().AddHubOptions<EnrollHub>(options => options.AddFilter(new EnrollHubErrors()));
            services.AddLogging(logging => logging.AddFilter("Microsoft.AspNetCore.SignalR.Internal.DefaultHubDispatcher", LogLevel.None));
            services.AddSingleton(All.GetValue(server, s => new Enrollment(s)));
        }

        /// <summary>Called by PortalServer.Start after Build: the hub, GET /enroll/new, and the first session once started.</summary>
        public static void Map(WebApplication app, PortalServer server)
        {
            var enrollment = Of(server);
            enrollment._hub = app.Services.GetRequiredService<IHubContext<EnrollHub>>();
            app.MapHub<EnrollHub>(HubPath);
            app.MapGet(HubPath + "/new", () =>
            {
                var session = enrollment.Open();
                return Results.Text($"{session.Id}\n{session.Payload}\n{session.QrPath}\n");
            });
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                // Until this runs, _baseUrl is null, so a session opened earlier carries a hub URL
                // of only "/enroll".
                enrollment._baseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/');
                Console.WriteLine($"Certificate-enrolment hub stand-in on {enrollment.HubUrl}; GET {enrollment.HubUrl}/new opens another session.");
                enrollment.Open();
            });
        }

        public EnrollSession Open()
        {
            var session = new EnrollSession { Owner = this };
            session.Payload = $"{{\"v\":1,\"h\":\"{HubUrl}\",\"s\":\"{session.Id}\"}}";
            session.QrPath = Path.GetFullPath(Path.Combine(_server.OutDir, "enroll-" + session.Id + ".png"));
            QrPicture.Write(session.Payload, session.QrPath);
            _sessions[session.Id] = session;
            Console.WriteLine($"Enrolment session {session.Id} (QR: {session.QrPath}):{Environment.NewLine}  {session.Payload}");
            return session;
        }

        public EnrollSession Find(Guid id) => _sessions.TryGetValue(id, out var session) ? session : null;

        private EnrollSession Get(Guid id) => Find(id) ?? throw new HubException("MobileEnrollSessionNotExistsException");

        private static HubException Invalid() => new HubException("MobileInvalidStateEnrollException");

        internal void Connect(Guid id, string connectionId)
        {
            var session = Get(id);
            lock (session)
            {
                if (session.State != EnrollState.Open) throw Invalid();
                session.ConnectionId = connectionId;
                session.State = EnrollState.Connected;
            }
            Log(session, "the phone joined");
        }

        internal void ReceiveSpkac(Guid id, byte[] spkac, string connectionId)
        {
            var session = Get(id);
            lock (session)
            {
                if (session.State != EnrollState.Connected || session.ConnectionId != connectionId) throw Invalid();
                try
                {
                    var request = new Org.BouncyCastle.Mozilla.SignedPublicKeyAndChallenge(spkac);
                    session.PublicKey = request.GetPublicKey();
                    if (!request.IsSignatureValid(session.PublicKey)) throw new InvalidDataException();
                }
                catch (Exception) { throw new HubException("BadMessage"); }
                session.Hash = BitConverter.ToString(SHA256.HashData(spkac));
                session.State = EnrollState.Confirming;
            }
            Log(session, "request received; the web page shows the hash " + session.Hash);
            if (session.AutoConfirm)
                Task.Delay(ConfirmDelay).ContinueWith(_ => Confirm(session, true));
        }

        internal async Task Confirm(EnrollSession session, bool signed)
        {
            try
            {
                lock (session)
                {
                    if (session.State != EnrollState.Confirming) throw new InvalidOperationException("no request waits for confirmation");
                    session.State = signed ? EnrollState.Issued : EnrollState.Failed;
                    if (signed)
                    {
                        // With MismatchCertificate the certificate names a fresh key, not the
                        // SPKAC's, so it does not match the phone's key.
                        var key = session.MismatchCertificate ? TestCa.NewKey().Public : session.PublicKey;
                        session.Certificate = _server.Ca.Issue($"CN=Enrolled User {Interlocked.Increment(ref _issued)}", key,
                            KeyUsage.DigitalSignature | KeyUsage.NonRepudiation);
                    }
                }
                var phone = _hub.Clients.Client(session.ConnectionId);
                if (!signed)
                {
                    Log(session, "the web user refused the request");
                    await phone.SendAsync("SendEnrollError", "NotSigned", Guid.NewGuid());
                    session.Done.TrySetResult(false);
                    return;
                }
                Log(session, $"the web user confirmed the request; issued {session.Certificate.SubjectDN}"
                    + (session.MismatchCertificate ? " for ANOTHER key" : ""));
                await phone.SendAsync("PushStartIssuing");
                await phone.SendAsync("PushIssuedCertificate", session.Certificate.GetEncoded());
            }
            catch (Exception e)
            {
                Log(session, "confirmation failed: " + e.Message);
                // With AutoConfirm a failure is only logged, since the timer's task is not
                // awaited; with it off, the caller of Confirm gets the exception.
                if (session.AutoConfirm) return;
                throw;
            }
        }

        internal async Task Paired(Guid id, bool success, string connectionId)
        {
            var session = Get(id);
            lock (session)
            {
                if (session.State != EnrollState.Issued || session.ConnectionId != connectionId) throw Invalid();
                session.State = success ? EnrollState.Finished : EnrollState.Failed;
            }
            await _hub.Clients.Client(connectionId).SendAsync("PushConfirmationStatus", success);
            Log(session, success ? "the phone paired the certificate: the enrolment finished" : "the phone did not pair the certificate: the enrolment failed");
            session.Done.TrySetResult(success);
        }

        private static void Log(EnrollSession session, string text) => Console.WriteLine($"[enroll] {session.Id}: {text}");
    }
}
