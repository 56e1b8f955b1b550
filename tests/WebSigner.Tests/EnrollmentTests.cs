using System;
using System.IO;
using System.Threading.Tasks;
using DeviceHost;
using Servers;
using WebSigner.Screen;
using WebSigner.Screen.CertificateEnroll;
using WebSigner.Settings;
using WebSignerResources;
using Xunit;

namespace WebSigner.Tests
{
    public class EnrollmentTests
    {
        /// <summary>
        /// Six digits, the minimum length that ThePinMustBeEnteredLongEnoughAndConfirmed expects in
        /// its short-PIN message.
        /// </summary>
        const string Pin = "246810";

        /// <summary>Home → certificate enrolment tile → introduction → scan: the camera reads the picture.</summary>
        static void Scan(AppHost app, string qrPath)
        {
            // Marks the camera permission as granted in the device settings before the scan is
            // started.
            DeviceFolder.SetSetting("GrantedPermissions", "android.permission.CAMERA");
            // After a fresh start the app is on Home; after an enrolment error it is back on the
            // introduction. That is why OnlyAnEnrolmentQrCodeOfVersion1IsAccepted can call Scan
            // twice in a row.
            app.WaitUntil(() => app.Detail is HomeScreen || app.Detail is IntroductionPage);
            if (app.Detail is HomeScreen) app.Tap("tap: " + LocalizationResources.CertEnrollBtn);
            app.WaitUntil(() => app.Detail is IntroductionPage);
            app.Tap("tap: " + LocalizationResources.CertEnrollContinueBtn);
            // The picture's file path is the answer to the camera's question.
            app.Answer(qrPath);
        }

        /// <summary>Scans the session's QR code: the enrolment page opens and the phone joins the session.</summary>
        static void Join(AppHost app, EnrollSession session)
        {
            Scan(app, session.QrPath);
            // Joining is proven on both sides: the app shows the enrolment page and the hub
            // reports the session as Connected.
            app.WaitUntil(() => app.Detail is CertEnrollPage && session.State == EnrollState.Connected);
        }

        static void EnterPins(AppHost app, string pin, string confirmation)
        {
            // Item finds the entry by the quote and placeholder on its line; the command is that
            // item number followed by the value.
            app.Run(app.Item("\"" + LocalizationResources.CertEnrollPinPlaceholder) + " " + pin);
            app.Run(app.Item("\"" + LocalizationResources.CertEnrollConfirmPinPlaceholder) + " " + confirmation);
            app.Tap("tap: " + LocalizationResources.CertEnrollGenerateBtn);
        }

        /// <summary>Closes the alert; the output so far.</summary>
        static string Alert(AppHost app)
        {
            // An empty line closes the alert. The returned output then holds the alert's text,
            // since everything the console shows goes to Output.
            app.Answer("");
            return app.Output.ToString();
        }

        [Fact]
        public void ScanningTheSessionQrJoinsTheSession()
        {
            using var server = TestServers.Start();
            var session = Enrollment.OpenSession(server);
            using var app = AppHost.Start();
            Join(app, session);
            app.WaitForScreen(LocalizationResources.CertEnrollGenerateBtn);
        }

        [Fact]
        public async Task TheEnrolledCertificateBecomesTheSigningStoreAndSignsUnderThePin()
        {
            using var server = TestServers.Start();
            var session = Enrollment.OpenSession(server);
            // With AutoConfirm off, the test confirms itself at session.Confirm below, after
            // checking the hash on the screen.
            session.AutoConfirm = false;
            using var app = AppHost.Start();
            Join(app, session);
            EnterPins(app, Pin, Pin);
            // Allows longer than the default 10 s before the hash text appears.
            app.WaitForScreen(LocalizationResources.CertEnrollHashText, 30000);
            // Hyphens become spaces, and the screen breaks the line before the last 11 characters.
            // For a hash ending "12-34-56-78-9A", the check expects "…12" followed by a newline,
            // two spaces and "34 56 78 9A".
            var hash = session.Hash.Replace('-', ' ');
            Assert.Contains(hash[..^12] + "\n  " + hash[^11..], app.Screen);

            await session.Confirm();
            app.WaitForScreen(LocalizationResources.CertEnrollSuccessText);
            // A true completion means the hub saw the enrolment finish.
            Assert.True(await session.Completion);
            Assert.Equal(CertificateStore.Pkcs12, app.Settings.Store);
            // The new signing store is a .p12 file placed directly in the device's files folder,
            // holding the certificate the hub issued.
            Assert.Equal(DeviceFolder.Files, Path.GetDirectoryName(app.Settings.P12FilePath));
            Assert.Equal(session.Certificate.GetEncoded(), app.Settings.P12LastUsedCertificate);

            app.Tap("tap: " + LocalizationResources.CertEnrollDoneBtn);
            // Signing a portal operation then works with the enrolled certificate, with the PIN
            // given as the password.
            Assert.Equal("valid signature by " + session.Certificate.SubjectDN, TestServers.SignByQr(app, server, Pin));
        }

        [Fact]
        public void AnErrorOfTheHubShowsItsTextAndReturnsToTheIntroduction()
        {
            using var server = TestServers.Start();
            // A version 1 code with the real hub address but a random session id that the hub
            // never opened.
            var qr = QrPicture.Write($"{{\"v\":1,\"h\":\"{Enrollment.Of(server).HubUrl}\",\"s\":\"{Guid.NewGuid()}\"}}",
                Path.Combine(server.OutDir, "unknown.png"));
            using var app = AppHost.Start();
            Scan(app, qr);
            Assert.Contains(LocalizationResources.CertEnrollErrorMobileEnrollSessionNotExistsException, Alert(app));
            app.WaitUntil(() => app.Detail is IntroductionPage);
        }

        [Fact]
        public async Task WhenTheCertificateCannotBeSavedReportErrorOffersTheMail()
        {
            using var server = TestServers.Start();
            var session = Enrollment.OpenSession(server);
            session.AutoConfirm = false;
            using var app = AppHost.Start();
            Join(app, session);
            EnterPins(app, Pin, Pin);
            app.WaitForScreen(LocalizationResources.CertEnrollHashText, 30000);
            // The app's files folder (SpecialFolder.Personal) where no file can be created.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", "/proc");
            try
            {
                await session.Confirm();
                // The error alert is read while the variable still points at /proc.
                Assert.Contains(LocalizationResources.CertEnrollErrorCreatingPfx, Alert(app));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", DeviceFolder.Files); }
            app.WaitForScreen(LocalizationResources.CertEnrollFailureText);
            app.Tap("tap: " + LocalizationResources.CertEnrollReportError);
            app.Answer("y"); // storage permissions, to attach the log
            app.Answer("y");
            // Opening the mail link shows up in the output as an "opened:" line.
            app.WaitForOutput("opened: mailto:" + LocalizationResources.HelpSupportEmailAddr);
            // The log file name appears in the output along with the mail.
            Assert.Contains("websigner.log", app.Output.ToString());
            // No .p12 path is stored after the failed save.
            Assert.Null(app.Settings.P12FilePath);
        }

        [Fact]
        public void OnlyAnEnrolmentQrCodeOfVersion1IsAccepted()
        {
            using var server = TestServers.Start();
            var session = Enrollment.OpenSession(server);
            // The real session's payload with only the version changed from 1 to 2.
            var v2 = QrPicture.Write(session.Payload.Replace("\"v\":1", "\"v\":2"), Path.Combine(server.OutDir, "v2.png"));
            using var app = AppHost.Start();
            Scan(app, v2);
            Assert.Contains(LocalizationResources.CertEnrollErrorWrongVersion, Alert(app));
            // The portal's signing QR is not an enrolment code, so it is refused as a bad QR code
            // rather than a wrong version.
            Scan(app, server.Operations[0].QrPath);
            Assert.Contains(LocalizationResources.CertEnrollErrorBadQrCode, Alert(app));
            app.WaitUntil(() => app.Detail is IntroductionPage);
            // Neither refused scan joined the session, so the hub still has it Open.
            Assert.Equal(EnrollState.Open, session.State);
        }

        [Fact]
        public void ThePinMustBeEnteredLongEnoughAndConfirmed()
        {
            using var server = TestServers.Start();
            var session = Enrollment.OpenSession(server);
            using var app = AppHost.Start();
            Join(app, session);
            // Tapping generate with both fields still empty.
            app.Tap("tap: " + LocalizationResources.CertEnrollGenerateBtn);
            Assert.Contains(LocalizationResources.CertEnrollErrorPinNotEntered, Alert(app));
            // Five digits, one short of the minimum of 6.
            EnterPins(app, "12345", "12345");
            Assert.Contains(string.Format(LocalizationResources.CertEnrollErrorShortPassword, 6), Alert(app));
            // A confirmation that differs from the PIN.
            EnterPins(app, Pin, "135790");
            Assert.Contains(LocalizationResources.CertEnrollErrorPinNotMatch, Alert(app));
            // None of the three refusals made the app leave the session.
            Assert.Equal(EnrollState.Connected, session.State);
        }

        [Fact]
        public async Task ACertificateForAnotherKeyIsRefused()
        {
            using var server = TestServers.Start();
            // No confirm delay on the hub, so the refusal comes quickly.
            Enrollment.Of(server).ConfirmDelay = TimeSpan.Zero;
            var session = Enrollment.OpenSession(server);
            // The hub answers with a certificate for a different key than the one the app sent.
            session.MismatchCertificate = true;
            using var app = AppHost.Start();
            Join(app, session);
            EnterPins(app, Pin, Pin);
            // WaitAsync throws if the session does not complete within 30 s; a false completion
            // means the enrolment failed.
            Assert.False(await session.Completion.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Contains(LocalizationResources.CertEnrollErrorCertificateNotMatch, Alert(app));
            app.WaitUntil(() => app.Detail is IntroductionPage);
            // After the refusal no .p12 is left and the signing store is not switched to PKCS#12.
            Assert.Empty(Directory.GetFiles(DeviceFolder.Files, "*.p12"));
            Assert.NotEqual(CertificateStore.Pkcs12, app.Settings.Store);
        }
    }
}
