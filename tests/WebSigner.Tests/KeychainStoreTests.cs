using System;
using System.IO;
using DeviceHost;
using Servers;
using WebSigner.Screen;
using WebSigner.Settings;
using WebSignerResources;
using Xunit;

namespace WebSigner.Tests
{
    public class KeychainStoreTests
    {
        /// <summary>Installs a .p12 in the system credential storage: credentials/jana.p12 and its password file.</summary>
        static Org.BouncyCastle.X509.X509Certificate Install(string alias = "jana")
        {
            // Every test here calls this after AppHost.Start. The password file has the same base
            // name as the .p12 and ends with a newline.
            var cert = Certs.MakeP12(Path.Combine(DeviceFolder.Credentials, alias + ".p12"), "kc-secret", "Jana Keychain");
            File.WriteAllText(Path.Combine(DeviceFolder.Credentials, alias + ".password"), "kc-secret\n");
            return cert;
        }

        /// <summary>Settings → signing method "System certificate store" → signing method settings.</summary>
        static void OpenKeychainSettings(AppHost app)
        {
            app.OpenFromMenu(LocalizationResources.LabelSettings);
            app.WaitForScreen(LocalizationResources.StoreKeychain);
            // Option 3 of the signing method picker is the system certificate store.
            app.Run(app.Item("picker \"" + LocalizationResources.SettingsSignignMethodTitle) + " 3");
            // The store setting changes as soon as the option is picked.
            app.WaitUntil(() => app.Settings.Store == CertificateStore.Keychain);
            app.Tap(LocalizationResources.SettingsStoreBtn);
            app.WaitUntil(() => app.Detail is SettingsPageKeychain);
        }

        /// <summary>The alias stored as the picker stores it.</summary>
        static void StoreAlias(AppHost app, string alias)
        {
            // Writes the four settings directly instead of going through the picker UI.
            app.Settings.Store = CertificateStore.Keychain;
            app.Settings.KeychainCertificateAlias = alias;
            app.Settings.KeychainCertificateDescription = "Jana Keychain";
            app.Settings.KeychainUseLastStoredCertificate = true;
        }

        [Fact]
        public void KeychainIsOfferedAndOpensItsSettingsPage()
        {
            using var app = AppHost.Start();
            OpenKeychainSettings(app);
            Assert.Contains("tap: " + LocalizationResources.SettingsSelectCertificate, app.Screen);
            Assert.DoesNotContain("== ", app.Output.ToString());
            // Going Home and back to Settings shows that the store choice persists: the store
            // button still opens the keychain page.
            app.OpenFromMenu(LocalizationResources.LabelHome);
            app.OpenFromMenu(LocalizationResources.LabelSettings);
            app.Tap(LocalizationResources.SettingsStoreBtn);
            app.WaitUntil(() => app.Detail is SettingsPageKeychain);
        }

        [Fact]
        public void PickingACertificateStoresItAndShowsItsDetails()
        {
            using var app = AppHost.Start();
            var cert = Install();
            OpenKeychainSettings(app);
            app.Tap(LocalizationResources.SettingsSelectCertificate);
            // "1" picks the first and only installed credential.
            app.Answer("1");
            app.WaitUntil(() => app.Settings.KeychainCertificateAlias == "jana");
            Assert.Equal("Jana Keychain", app.Settings.KeychainCertificateDescription);
            Assert.Equal(cert.GetEncoded(), app.Settings.KeychainLastUsedCertificate);
            Assert.True(app.Settings.KeychainUseLastStoredCertificate);
            // The switch for using the last stored certificate is shown as on.
            app.WaitForScreen("switch: on");

            app.Tap(LocalizationResources.CertFormDetail);
            app.WaitUntil(() => app.Detail is CertificateDetailPage);
            // The details page shows the serial number as uppercase hex.
            Assert.Contains(cert.SerialNumber.ToString(16).ToUpperInvariant(), app.Screen);
        }

        [Fact]
        public void APortalOperationIsSignedWithTheStoredAliasWithoutThePicker()
        {
            using var server = TestServers.Start();
            using var app = AppHost.Start();
            Install();
            StoreAlias(app, "jana");
            // No password is passed, so no password question is answered for the keychain
            // certificate.
            Assert.Equal("valid signature by CN=Jana Keychain", TestServers.SignByQr(app, server));
            // The stored alias is used directly, so no certificate choice is offered.
            Assert.DoesNotContain("choose a certificate", app.Output.ToString());
        }

        [Fact]
        public void AStoredAliasNoLongerInstalledIsNotFound()
        {
            using var server = TestServers.Start();
            using var app = AppHost.Start();
            StoreAlias(app, "jana");
            // Nothing is installed. With expectSigned false, SignByQr returns right after the sign
            // tap.
            TestServers.SignByQr(app, server, expectSigned: false);
            // Closes the error alert before the output is checked.
            app.Answer("");
            Assert.Contains(LocalizationResources.ErrorStoredCertificateNotFound, app.Output.ToString());
            // The portal wrote no result file for the operation.
            Assert.False(File.Exists(Path.Combine(server.OutDir, server.Operations[0].Id + "-doc.result")));
        }

        [Fact]
        public void ACancelledPickChangesNothing()
        {
            using var app = AppHost.Start();
            Install();
            OpenKeychainSettings(app);
            // The stored alias "other" is not installed, and the pick below is cancelled.
            StoreAlias(app, "other");
            app.Tap(LocalizationResources.SettingsSelectCertificate);
            app.Answer("");
            // Waits until the app has left the certificate-choosing state before reading the
            // settings.
            app.WaitUntil(() => AppData.GetInstance().ActualState.CurrentState != State.ChoosingCertificate);
            Assert.Equal("other", app.Settings.KeychainCertificateAlias);
            Assert.True(app.Settings.KeychainUseLastStoredCertificate);
            Assert.DoesNotContain("== ", app.Output.ToString());
        }
    }

    /// <summary>The portal and enrolment hub stand-in, in-process on a free port, with the app pointed at it.</summary>
    static class TestServers
    {
        /// <summary>
        /// Starts on port 0, so the system picks a free port.
        /// </summary>
        public static PortalServer Start()
        {
            var dir = Path.Combine(Path.GetTempPath(), "websigner-portal-" + Guid.NewGuid().ToString("N"));
            // A single document: a picture written by QrPicture.
            var doc = QrPicture.Write("a one-page document", Path.Combine(dir, "doc.png"));
            var server = PortalServer.Start(0, Path.Combine(dir, "out"), new[] { doc });
            // Both variables are process-wide, and every test starts the server before the app.
            Environment.SetEnvironmentVariable("WEBSIGNER_PORTAL_URL", server.PortalUrl);
            Environment.SetEnvironmentVariable("WEBSIGNER_TRUSTED_CA", server.CaPemPath);
            return server;
        }

        /// <summary>Home → Sign with QR code → the camera reads the first operation's QR → Sign (→ the password).
        /// Returns what the portal wrote about the signature.</summary>
        public static string SignByQr(AppHost app, PortalServer server, string password = null, bool expectSigned = true)
        {
            // Marks the camera permission as granted before the scan, as Scan does in the
            // enrolment tests.
            DeviceFolder.SetSetting("GrantedPermissions", "android.permission.CAMERA");
            app.Tap("tap: " + LocalizationResources.SignQrBtn);
            // The first operation's QR picture path is the answer to the camera's question.
            app.Answer(server.Operations[0].QrPath);
            // Waits for the page counter "1/1" before tapping Sign.
            app.WaitForScreen(LocalizationResources.PageLabel + ": 1/1");
            app.Tap("tap: " + LocalizationResources.SignButton);
            // A password is answered only when one is given; the keychain tests pass none.
            if (password != null) app.Answer(password);
            if (!expectSigned) return null;
            app.WaitForScreen(LocalizationResources.MsgDocumentSigned, 20000);
            // The result file is named after the operation id. Trim drops the line end, so callers
            // compare against the bare text.
            return File.ReadAllText(Path.Combine(server.OutDir, server.Operations[0].Id + "-doc.result")).Trim();
        }
    }
}
