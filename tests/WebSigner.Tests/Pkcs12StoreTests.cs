/*
 * Tests of the PKCS#12 signing method: importing .p12 files into the app's files folder, choosing
 * a file and certificate, password lockout, password change and biometric unlock.
 * StartWithImportedFile is the common setup. It makes a .p12 outside the app's folders, picks
 * PKCS#12 as the store, then imports and selects the file so jana.p12 is current. Most steps go
 * through AppHost's console commands, but some tests write settings directly to set up failure
 * counts or a lockout.
 */
using System;
using System.IO;
using System.Linq;
using DeviceHost;
using WebSigner.Screen;
using WebSigner.Settings;
using WebSignerResources;
using Xunit;

namespace WebSigner.Tests
{
    public class Pkcs12StoreTests
    {
        /// <summary>
        /// The password of every .p12 these tests generate.
        /// </summary>
        const string Password = "secret123";

        /// <summary>Settings → signing method PKCS#12 → its settings page.</summary>
        static void ChoosePkcs12(AppHost app)
        {
            app.OpenFromMenu(LocalizationResources.LabelSettings);
            app.WaitForScreen(LocalizationResources.StorePkcs12);
            // Option 2 of the signing method picker is PKCS#12.
            app.Run(app.Item("picker \"" + LocalizationResources.SettingsSignignMethodTitle) + " 2");
            // An empty line closes the alert about missing store settings that follows the pick.
            app.Answer("");
            app.WaitUntil(() => app.Detail is SettingsPageP12);
        }

        static void OpenFileList(AppHost app)
        {
            app.Tap(LocalizationResources.SettingsPkcs12SelectFile);
            // The file list is ready once its import button is on the screen.
            app.WaitForScreen(LocalizationResources.BtnImport);
        }

        static string Import(AppHost app, string p12)
        {
            OpenFileList(app);
            app.Tap(LocalizationResources.BtnImport);
            // The file path is the answer to the import question. The copy keeps its file name in
            // the files folder, which is the path returned.
            app.Answer(p12);
            app.WaitForScreen("item: " + Path.GetFileName(p12));
            return Path.Combine(DeviceFolder.Files, Path.GetFileName(p12));
        }

        static void SelectFile(AppHost app, string name)
        {
            app.Tap("item: " + name);
            app.Tap("tap: " + LocalizationResources.BtnOK);
            // Waits until the chosen file's path is stored in the settings.
            app.WaitUntil(() => app.Settings.P12FilePath == Path.Combine(DeviceFolder.Files, name));
        }

        static AppHost StartWithImportedFile(string commonName = "Jana Testova", DateTime? notAfter = null)
        {
            var app = AppHost.Start();
            var p12 = Path.Combine(app.DeviceDir, "outside", "jana.p12");
            // When notAfter is given, notBefore is one year earlier. For example, notAfter one day
            // ago gives a validity from a year and a day ago to yesterday; with no notAfter both
            // are null and MakeP12's defaults apply.
            Certs.MakeP12(p12, Password, commonName, notAfter: notAfter, notBefore: notAfter?.AddYears(-1));
            ChoosePkcs12(app);
            Import(app, p12);
            SelectFile(app, "jana.p12");
            return app;
        }

        static void SelectCertificate(AppHost app, string password)
        {
            app.Tap(LocalizationResources.SettingsSelectCertificate);
            // The password is the answer to the password dialog that follows the tap.
            app.Answer(password);
        }

        [Fact]
        public void ChoosingPkcs12AsksForItsSettingsAndIsStored()
        {
            using var app = AppHost.Start();
            ChoosePkcs12(app);
            Assert.Equal(CertificateStore.Pkcs12, app.Settings.Store);
            // The store is saved at once, even though the app reports that its settings are still
            // missing.
            Assert.Contains(LocalizationResources.ErrorStoreSettingsMissing, app.Output.ToString());
            app.OpenFromMenu(LocalizationResources.LabelHome);
            app.OpenFromMenu(LocalizationResources.LabelSettings);
            app.Tap(LocalizationResources.SettingsStoreBtn);
            app.WaitUntil(() => app.Detail is SettingsPageP12);
        }

        [Fact]
        public void ImportCopiesTheFileAndCancelImportsNothing()
        {
            using var app = AppHost.Start();
            var p12 = Path.Combine(app.DeviceDir, "outside", "jana.p12");
            Certs.MakeP12(p12, Password, "Jana Testova");
            ChoosePkcs12(app);
            var imported = Import(app, p12);
            // The imported file is a byte-for-byte copy of the original.
            Assert.Equal(File.ReadAllBytes(p12), File.ReadAllBytes(imported));

            app.Tap(LocalizationResources.BtnImport);
            // Cancelling the second import with an empty answer adds no file.
            app.Answer("");
            Assert.Single(Directory.GetFiles(DeviceFolder.Files, "*.p12"));
        }

        [Fact]
        public void SelectingAFileKeepsItsHashAndItsOwnLockoutRecord()
        {
            using var app = StartWithImportedFile();
            var path = Path.Combine(DeviceFolder.Files, "jana.p12");
            Assert.Equal(path, app.Settings.P12FilePath);
            // P12Hash is the hash of the selected file's contents.
            Assert.Equal(AppUtils.ComputeHashOfFile(path), app.Settings.P12Hash);

            // Two failures are recorded against jana.p12. Switching to other.p12 shows 0 and
            // switching back shows 2 again, so each file keeps its own failure count.
            app.Settings.P12FailedAttempts = 2;
            var other = Path.Combine(app.DeviceDir, "outside", "other.p12");
            Certs.MakeP12(other, Password, "Other");
            Import(app, other);
            SelectFile(app, "other.p12");
            Assert.Equal(0, app.Settings.P12FailedAttempts);
            OpenFileList(app);
            SelectFile(app, "jana.p12");
            Assert.Equal(2, app.Settings.P12FailedAttempts);
        }

        [Fact]
        public void LeavingTheFileListWithoutAChoiceKeepsTheFileAndItsCertificate()
        {
            using var app = StartWithImportedFile();
            app.Settings.P12CertificateAlias = "Jana Testova";
            OpenFileList(app);
            // Leaving the list with no choice reports that no file path was found, but the stored
            // file and certificate alias stay.
            app.Run("back");
            app.WaitForOutput(LocalizationResources.ErrorNoFilePathFound);
            Assert.Equal(Path.Combine(DeviceFolder.Files, "jana.p12"), app.Settings.P12FilePath);
            Assert.Equal("Jana Testova", app.Settings.P12CertificateAlias);
        }

        [Fact]
        public void DeletingTheCurrentFileResetsTheStoreSettings()
        {
            using var app = StartWithImportedFile();
            app.Tap(LocalizationResources.SettingsPkcs12SelectFile);
            app.Tap("item: jana.p12");
            app.Tap("tap: " + LocalizationResources.BtnDelete);
            // "y" answers the delete confirmation.
            app.Answer("y");
            app.WaitUntil(() => app.Settings.P12FilePath == null);
            Assert.False(File.Exists(Path.Combine(DeviceFolder.Files, "jana.p12")));
            Assert.Null(app.Settings.P12FilePath);
            Assert.Null(app.Settings.P12Hash);
            Assert.False(app.Settings.P12UseLastStoredCertificate);
        }

        [Fact]
        public void SelectingACertificateStoresItAndShowsItsDetails()
        {
            using var app = StartWithImportedFile();
            SelectCertificate(app, Password);
            app.WaitForScreen("item: Jana Testova");
            app.Tap("item: Jana Testova");
            // Confirms the choice in the certificate list dialog.
            app.Tap("tap: " + LocalizationResources.CertificateListDialogButton);
            app.WaitUntil(() => app.Settings.P12CertificateDescription == "Jana Testova");
            Assert.True(app.Settings.P12UseLastStoredCertificate);
            // The stored certificate is DER bytes; parsing them gives the serial and fingerprint
            // checked below.
            var cert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(app.Settings.P12LastUsedCertificate);

            app.Tap(LocalizationResources.CertFormDetail);
            app.WaitUntil(() => app.Detail is CertificateDetailPage);
            var details = app.Screen;
            Assert.Contains(cert.SerialNumber.ToString(16).ToUpperInvariant(), details);
            // The SHA-1 fingerprint is compared after stripping spaces and colons from the screen
            // and upper-casing it, so any grouping on the page matches.
            Assert.Contains(BitConverter.ToString(System.Security.Cryptography.SHA1.HashData(cert.GetEncoded())).Replace("-", ""),
                details.Replace(" ", "").Replace(":", "").ToUpperInvariant());
        }

        [Fact]
        public void AnExpiredCertificateIsRefused()
        {
            // The certificate expired yesterday.
            using var app = StartWithImportedFile(notAfter: DateTime.UtcNow.AddDays(-1));
            SelectCertificate(app, Password);
            app.WaitForScreen("item: Jana Testova");
            app.Tap("item: Jana Testova");
            app.Tap("tap: " + LocalizationResources.CertificateListDialogButton);
            // Closes the refusal alert.
            app.Answer("");
            Assert.Contains(LocalizationResources.CertificateListInvalidMessage, app.Output.ToString());
            // A refused certificate leaves nothing stored.
            Assert.Null(app.Settings.P12LastUsedCertificate);
        }

        [Fact]
        public void AWrongPasswordCountsAFailedAttempt()
        {
            using var app = StartWithImportedFile();
            SelectCertificate(app, "wrong");
            app.Answer("");
            // One wrong password gives a count of 1 and the lockout message for one attempt.
            Assert.Equal(1, app.Settings.P12FailedAttempts);
            Assert.Contains(AppUtils.PasswordLockoutMessage(1), app.Output.ToString());
        }

        [Fact]
        public void ChangePasswordResavesTheFileAndAWrongCurrentPasswordKeepsIt()
        {
            using var app = StartWithImportedFile();
            var path = app.Settings.P12FilePath;
            var before = File.ReadAllBytes(path);
            app.Tap(LocalizationResources.SettingsPkcs12ChangePasswordBtn);
            app.WaitUntil(() => app.Detail is ChangePasswordPage);
            // Collects the item numbers of the password entries in screen order: current, new and
            // confirmation. A line "[7] password \"…" gives "7".
            var entries = app.Screen.Split('\n').Where(l => l.Contains("password \"")).Select(l => l.Substring(1, l.IndexOf(']') - 1)).ToList();
            app.Run(entries[0] + " wrong");
            app.Run(entries[1] + " newsecret1");
            app.Run(entries[2] + " newsecret1");
            app.Tap("tap: " + LocalizationResources.BtnSubmit);
            app.Answer("");
            // Waits until no "<path>.tmp" file is left; after that, the file must still hold its
            // old bytes.
            app.WaitUntil(() => !File.Exists(path + ".tmp"));
            Assert.Equal(before, File.ReadAllBytes(path));
            Assert.Equal(1, app.Settings.P12FailedAttempts);

            // Only the current-password entry is retyped, while the new and confirmation entries
            // keep "newsecret1".
            app.Run(entries[0] + " " + Password);
            app.Tap("tap: " + LocalizationResources.BtnSubmit);
            app.Answer("");
            app.WaitUntil(() => app.Detail is SettingsPageP12);
            var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
            // Load succeeds only if the file was resaved under the new password.
            using (var stream = File.OpenRead(path)) store.Load(stream, "newsecret1".ToCharArray());
            // A successful change resets the failure count to 0.
            Assert.Equal(0, app.Settings.P12FailedAttempts);
        }
   
        [Fact]
        public void LockoutBlocksThePasswordForATimeAfterTheFreeAttempts()
        {
            // The two arguments are the failure count and the ticks of the last failure. Two
            // failures just now are not blocked, and three failures just now are. Three failures
            // two minutes ago pass again, but four failures a minute and a half ago are still
            // blocked.
            var now = DateTime.UtcNow.Ticks;
            AppUtils.CheckPasswordLockout(2, now);
            Assert.Throws<Exceptions.PasswordBlockedException>(() => AppUtils.CheckPasswordLockout(3, now));
            AppUtils.CheckPasswordLockout(3, DateTime.UtcNow.AddMinutes(-2).Ticks);
            Assert.Throws<Exceptions.PasswordBlockedException>(() => AppUtils.CheckPasswordLockout(4, DateTime.UtcNow.AddMinutes(-1.5).Ticks));
            // Up to two failures give the plain wrong-password text; from three on, the message
            // includes the blocked text.
            Assert.Equal(LocalizationResources.ErrorWrongPassword, AppUtils.PasswordLockoutMessage(2));
            Assert.Contains(LocalizationResources.ErrorPinBlocked, AppUtils.PasswordLockoutMessage(3));
        }

        [Fact]
        public void ABlockedPasswordIsNotAskedFor()
        {
            using var app = StartWithImportedFile();
            // Sets up the blocked state directly: three failures, the last one just now.
            app.Settings.P12FailedAttempts = 3;
            app.Settings.P12LastFailedAttemptInTicks = DateTime.UtcNow.Ticks;
            app.Tap(LocalizationResources.SettingsSelectCertificate);
            // Closes the alert; the password dialog never appeared in the output.
            app.Answer("");
            Assert.Contains(LocalizationResources.ErrorPinBlocked, app.Output.ToString());
            Assert.DoesNotContain(LocalizationResources.PasswordDialogLabel, app.Output.ToString());
        }

        static void TurnOnBiometrics(AppHost app)
        {
            // Turning the switch on asks questions answered in this order: "y", the password, "r",
            // then an empty line to close.
            app.Tap("switch: off");
            app.Answer("y");
            app.Answer(Password);
            app.Answer("r");
            app.Answer("");
            app.WaitUntil(() => app.Settings.P12UseBiometrics);
        }

        [Fact]
        public void AFingerUnlocksTheSecuredPassword()
        {
            using var app = StartWithImportedFile();
            // Marks a finger as enrolled on the device, then reopens the settings page after the
            // change.
            DeviceFolder.SetSetting("Biometrics", "Enrolled");
            app.Run("back");
            app.Tap(LocalizationResources.SettingsStoreBtn);
            TurnOnBiometrics(app);
            // The biometric data is kept under the hash of the current file.
            Assert.True(app.Settings.P12BiometricsInfos.ContainsKey(app.Settings.P12Hash));

            // Only output written after this point is searched for the password dialog.
            var before = app.Output.ToString().Length;
            // "r" is given where a password would be answered, as in TurnOnBiometrics after the
            // password.
            SelectCertificate(app, "r");
            app.WaitForScreen("item: Jana Testova");
            Assert.DoesNotContain(LocalizationResources.PasswordDialogLabel, app.Output.ToString().Substring(before));
        }

        [Fact]
        public void ANewFingerInvalidatesTheKeyAndTurnsBiometricsOff()
        {
            using var app = StartWithImportedFile();
            DeviceFolder.SetSetting("Biometrics", "Enrolled");
            app.Run("back");
            app.Tap(LocalizationResources.SettingsStoreBtn);
            TurnOnBiometrics(app);
            // The device now reports a change in enrolled fingers.
            DeviceFolder.SetSetting("BiometricEnrollmentChanged", "true");

            app.Tap(LocalizationResources.SettingsSelectCertificate);
            app.Answer("");
            Assert.Contains(LocalizationResources.BiometricsKeyInvalidated, app.Output.ToString());
            // After the key is reported invalidated, biometrics are turned off in the settings.
            Assert.False(app.Settings.P12UseBiometrics);
        }

        [Fact]
        public void WithoutAFingerBiometricsCannotBeTurnedOn()
        {
            using var app = StartWithImportedFile();
            // With no finger enrolled on the device, the biometrics switch is shown off and
            // disabled.
            Assert.Contains("switch: off (disabled)", app.Screen);
        }
    }
}
