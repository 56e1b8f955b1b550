/*
 * Wraps a SignalR hub connection used during certificate enrollment. The constructor registers
 * handlers that turn server pushes into the four public events. StartAsync opens the connection
 * and then joins the session, and the send methods invoke hub methods that carry the session id.
 * Every outgoing call therefore needs StartAsync to have finished first. A close caused by an
 * error is reported through OnEnrollError with the code "Disconnected".
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace WebSigner.SignalR
{
    /// <summary>
    /// Communicates with the enrollment web hub to facilitate CSR exchange
    /// </summary>
    public class SignalRClient
    {
        /// <summary>
        /// Version that matches server implementation
        /// </summary>
        public static int Version = 1;
        /// <summary>
        /// Built once in the constructor and used for every call. Its internal logging goes to NLog
        /// and is limited to errors.
        /// </summary>
        private readonly HubConnection Connection;
        private Guid _sessionId;
        /// <summary>
        /// Generated once per instance, so repeated ConnectToSession calls on the same client send
        /// the same value.
        /// </summary>
        private Guid _nonce;

        /// <summary>
        /// All callbacks can be called from different threads
        /// </summary>
        public delegate void PushConfirmationStatus(bool success);
        public event PushConfirmationStatus OnPushConfirmationStatus;
        public delegate void PushIssuedCertificate(byte[] certificate);
        public event PushIssuedCertificate OnPushIssuedCertificate;
        public delegate void PushStartIssuing();
        public event PushStartIssuing OnPushStartIssuing;
        public delegate void EnrollError(string code);
        public event EnrollError OnEnrollError;

        /// <summary>
        /// The url is logged before it is checked, so a null or empty url is still logged and then
        /// rejected with ArgumentNullException. All handlers are registered here, before StartAsync
        /// opens the connection.
        /// </summary>
        public SignalRClient(string url, Guid sessionId)
        {
            Logger.Info("SignalRClient entered url = " + url);
            Logger.Debug($"session id = {sessionId}");

            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException(nameof(url));
            }

            Connection = new HubConnectionBuilder()
                .WithUrl(url)
                .ConfigureLogging(logging =>
                {
                    logging.ClearProviders();
                    logging.AddNLog();
                    logging.SetMinimumLevel(LogLevel.Error);
                })
                .Build();

            _sessionId = sessionId;

            // Hub method names must match the server's exactly. Each handler only logs and
            // forwards, and a push that arrives with no subscriber is dropped by the
            // null-conditional invoke.
            Connection.On<bool>("PushConfirmationStatus", (success) =>
            {
                Logger.Info("Received PushConfirmationStatus");

                OnPushConfirmationStatus?.Invoke(success);
            });

            Connection.On<byte[]>("PushIssuedCertificate", (certificate) =>
            {
                Logger.Info("Received PushIssuedCertificate");

                OnPushIssuedCertificate?.Invoke(certificate);
            });

            Connection.On("PushStartIssuing", () =>
            {
                Logger.Info("Received PushStartIssuing");

                OnPushStartIssuing?.Invoke();
            });

            // The server sends an error code and an event id, but only the code reaches
            // subscribers.
            Connection.On<string, Guid>("SendEnrollError", (code, eventId) =>
            {
                Logger.Info("Received SendEnrollError");

                OnEnrollError?.Invoke(code);
            });

            Connection.Closed += Connection_Closed;

            _nonce = Guid.NewGuid();
        }

        /// <summary>
        /// A null exception means the close was requested, for example through StopAsync, and
        /// raises nothing. Any other cause is logged and surfaced as the "Disconnected" error code.
        /// </summary>
        private Task Connection_Closed(Exception ex)
        {
            Logger.Info("SignalR connection closed");
            if (ex != null)
            {
                Logger.Error("SignalR connection closed: " + ex.Message, ex);

                OnEnrollError?.Invoke("Disconnected");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// ConnectToSession runs only after the connection is up, because invoking a hub method on
        /// an inactive HubConnection throws.
        /// </summary>
        public async Task StartAsync()
        {
            await Connection.StartAsync();

            await ConnectToSession();
        }

        public async Task StopAsync()
        {
            if (Connection != null)
            {
                await Connection.StopAsync();
            }
        }

        /// <summary>
        /// Sends the given bytes under the session id. The task completes once the hub invocation
        /// finishes, and no value is returned.
        /// </summary>
        public async Task SendRequest(byte[] spkac)
        {
            Logger.Info("Sending PushSpkac");
            await Connection.InvokeAsync("PushSpkac", _sessionId, spkac);
        }

        public async Task ConnectToSession()
        {
            Logger.Info("Sending ConnectToSession");
            await Connection.InvokeAsync("ConnectToSession", _sessionId, _nonce);
        }

        /// <summary>
        /// Sends the success flag to the hub together with the session id.
        /// </summary>
        public async Task PushCertificatePaired(bool success)
        {
            Logger.Info($"Sending PushCertificatePaired: success = {success}");

            await Connection.InvokeAsync("PushCertificatePaired", _sessionId, success);
        }
    }
}
