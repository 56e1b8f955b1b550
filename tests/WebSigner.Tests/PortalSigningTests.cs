/*
 * End-to-end tests that drive the signing app on a simulated device against a local portal server.
 * One PortalFixture is shared by every test in the class: it writes document images to a fresh
 * temp folder and starts the server on a free port. It also points the app at the server through
 * environment variables and captures console output as the server log. Each test starts an
 * AppHost, usually with a signing link built from a server operation, and steers it by tapping
 * screen text and answering prompts. Faults injected into the server persist across tests, so
 * tests that inject them reset the count to 0 at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DeviceHost;
using Servers;
using WebSigner.Screen;
using WebSigner.Settings;
using WebSignerResources;
using Xamarin.Forms;
using Xunit;

namespace WebSigner.Tests
{
    /// <summary>The portal stand-in with a one-page document and a two-page one, on a free port.</summary>
    public sealed class PortalFixture : IDisposable
    {
        public PortalServer Server { get; }
        public StringWriter ServerLog { get; } = new StringWriter();

        public PortalFixture()
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives each fixture its own folder,
            // so runs never share documents or results.
            var dir = Path.Combine(Path.GetTempPath(), "websigner-portal-" + Guid.NewGuid().ToString("N"));
            // The same image bytes are written to all three document files; only the folder layout
            // matters for how many pages a document has.
            var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
            Directory.CreateDirectory(Path.Combine(dir, "docs", "annex"));
            File.WriteAllBytes(Path.Combine(dir, "docs", "contract.png"), png);
            File.WriteAllBytes(Path.Combine(dir, "docs", "annex", "1.png"), png);
            File.WriteAllBytes(Path.Combine(dir, "docs", "annex", "2.png"), png);
            // Console is process-wide, so every Console write, including the server's lines such
            // as "p2-single: MobileSignInit", lands in ServerLog. Synchronized guards it against
            // writes from several threads.
            Console.SetOut(TextWriter.Synchronized(ServerLog));
            // Port 0 lets the server pick a free port. The single file becomes the one-page
            // document and the folder with 1.png and 2.png the two-page one. Signing results go
            // under "out".
            Server = PortalServer.Start(0, Path.Combine(dir, "out"),
                new[] { Path.Combine(dir, "docs", "contract.png"), Path.Combine(dir, "docs", "annex") });
            // These process environment variables are set before any test starts an app, so each
            // app started later sees this server's URL and CA file.
            Environment.SetEnvironmentVariable("WEBSIGNER_PORTAL_URL", Server.PortalUrl);
            Environment.SetEnvironmentVariable("WEBSIGNER_TRUSTED_CA", Server.CaPemPath);
        }

        /// <summary>
        /// Reads the result the server wrote for one document of one operation. For example,
        /// Result("p1-contract", "contract") reads OutDir/p1-contract-contract.result, and
        /// File.ReadAllText throws if the server never wrote it.
        /// </summary>
        public string Result(string operation, string document) =>
            File.ReadAllText(Path.Combine(Server.OutDir, $"{operation}-{document}.result"));

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// IClassFixture gives every test here the same PortalFixture instance, so server state such as
    /// injected faults carries from one test to the next.
    /// </summary>
    public class PortalSigningTests : IClassFixture<PortalFixture>
    {
        /// <summary>
        /// Used both to protect the generated PKCS#12 file and as the answer to the app's password
        /// prompt in Sign.
        /// </summary>
        const string Password = "secret123";
        readonly PortalFixture _portal;

        public PortalSigningTests(PortalFixture portal) => _portal = portal;

        /// <summary>
        /// The extra text is appended as is, so it must begin with "&amp;". For example,
        /// Link("p1-annex", "&amp;viewMode=true") adds view mode to that operation's link.
        /// </summary>
        string Link(string operation, string extra = "") => _portal.Server.Find(operation).Link + extra;

        /// <summary>A device whose signing store is a PKCS#12 file with a chosen certificate; started with the link.</summary>
        static AppHost StartSigner(string link, bool ec = false)
        {
            var app = AppHost.Start();
            // The store is created inside the device's files folder, and the alias set below must
            // match the name passed to MakeP12.
            var path = Path.Combine(DeviceFolder.Files, "signer.p12");
            Certs.MakeP12(path, Password, "Jana Testova", ec: ec);
            app.Settings.Store = CertificateStore.Pkcs12;
            app.Settings.P12FilePath = path;
            app.Settings.P12CertificateAlias = "Jana Testova";
            app.Settings.P12UseLastStoredCertificate = true;
            // A null link leaves the app on its start screen for tests that navigate by hand.
            return link == null ? app : app.Launch(link);
        }

        /// <summary>Signs once the page has loaded (a document's page, or the list's count).</summary>
        static void Sign(AppHost app, string loaded = "Page: ")
        {
            // The default "Page: " matches any page counter of a single document. Multi-document
            // lists pass "(2)", their document count, instead.
            app.WaitForScreen(loaded);
            app.Tap("tap: " + LocalizationResources.SignButton);
            app.Answer(Password);
        }

        [Fact]
        public void AScannedQrCodeOpensTheSigningPageAndAForeignOneIsRefused()
        {
            // Started without a link, so the QR flow begins from the home screen's button.
            using var app = StartSigner(null);
            app.Tap(LocalizationResources.SignQrBtn);
            app.Answer("y");
            // The answer is the path of the QR picture the server made for the operation, which is
            // fed to the scanner prompt.
            app.Answer(_portal.Server.Find("p1-contract").QrPath);
            app.WaitUntil(() => app.Detail is SignPage);

            // A QR picture for a URL outside the portal is written into the device folder to be
            // refused.
            var foreign = QrPicture.Write("https://example.com/", Path.Combine(app.DeviceDir, "foreign.png"));
            app.OpenFromMenu(LocalizationResources.LabelHome);
            app.Tap(LocalizationResources.SignQrBtn);
            app.Answer(foreign);
            app.Answer("");
            // The refusal shows up as the localized bad-QR error in the app's output.
            Assert.Contains(LocalizationResources.ErrorBadQrCode, app.Output.ToString());
        }

        [Fact]
        public void ALinkFromAnotherAppIsSignedAndItsReturnUrlOpens()
        {
            // The return URL is percent-encoded (%3A, %2F, %3F, %3D, %26), and the intent log must
            // later hold it decoded, with %26 turned back into & between its two parameters.
            using var app = StartSigner(Link("p1-contract", "&returnUrl=https%3A%2F%2Fshop.example.com%2Fdone%3Forder%3D42%26status%3Dok"));
            Assert.IsType<SignPage>(app.Detail);
            Sign(app);
            app.WaitUntil(() => app.Detail is SuccessPageInternal);
            // The server checks the uploaded signature and records who signed it in the result
            // file.
            Assert.StartsWith("valid signature by CN=Jana Testova", _portal.Result("p1-contract", "contract"));
            app.Tap("tap: " + LocalizationResources.BtnOK);
            // Tapping OK hands the return URL to another app, which the device records in its
            // intent log.
            app.WaitUntil(() => File.Exists(DeviceFolder.IntentLog) && File.ReadAllText(DeviceFolder.IntentLog).Contains("https://shop.example.com/done?order=42&status=ok"));
        }

        [Fact]
        public void ALinkFromThePortalInTheBrowserEndsOnTheSuccessPageAndSignsViaMobile()
        {
            // Asks for signing to be started through the mobile flow, with a relative return URL.
            using var app = StartSigner(Link("p2-single", "&initializeSigningViaMobile=true&returnUrl=%2Fdone"));
            app.WaitUntil(() => app.Detail is MultiDocsSignPage);
            Sign(app, "(2)");
            // Either success page is accepted here, as the assertions only need the server log
            // lines.
            app.WaitUntil(() => app.Detail is SuccessPageInternal || app.Detail is SuccessPage);
            Assert.Contains("p2-single: MobileSignInit", _portal.ServerLog.ToString());
            Assert.Contains("p2-single: MobileSignFinished", _portal.ServerLog.ToString());
            // A second app, this time with the ec flag passed to the certificate maker, signs the
            // one-page operation and must land on SuccessPage.
            using var browser = StartSigner(Link("p1-contract"), ec: true);
            Sign(browser);
            browser.WaitUntil(() => browser.Detail is SuccessPage);
            Assert.StartsWith("valid signature by CN=Jana Testova", _portal.Result("p1-contract", "contract"));
        }

        [Fact]
        public void ThePortalPageShowsItsLinksAndADownloadOpensTheBrowser()
        {
            using var app = StartSigner(null);
            app.Tap(LocalizationResources.ZepLinkButtonLabel);
            // The portal page is loaded once the server's "Sign p1-contract" link appears.
            app.WaitForScreen("link: Sign p1-contract");
            // The intent log check shows the download link was handed out to the browser.
            app.Tap("/download/");
            app.WaitUntil(() => File.Exists(DeviceFolder.IntentLog) && File.ReadAllText(DeviceFolder.IntentLog).Contains("/download/"));
        }

        [Fact]
        public void ASigningLinkInThePortalSignsAndReturnsToThePortal()
        {
            using var app = StartSigner(null);
            app.Tap(LocalizationResources.ZepLinkButtonLabel);
            app.Tap("link: Sign p1-contract");
            app.WaitUntil(() => app.Detail is SignPage);
            Sign(app);
            app.WaitUntil(() => app.Detail is SuccessPageInternal);
            app.Tap("tap: " + LocalizationResources.BtnOK);
            // After OK the app returns to the portal page rather than home, and that page shows
            // its links again.
            app.WaitUntil(() => app.Detail is PortalPage);
            app.WaitForScreen("link: Sign p1-contract");
        }

        [Fact]
        public void ASigningLinkInThePortalWithoutItsOperationEndsOnHome()
        {
            using var app = StartSigner(null);
            app.Tap(LocalizationResources.ZepLinkButtonLabel);
            app.WaitForScreen("link: Sign p1-contract");
            // Reflection reads PortalPage's private "_view" field, so renaming that field breaks
            // this test.
            var view = (WebView)typeof(PortalPage).GetField("_view", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Detail);
            // A signing link with an operation id but no service link, raised as if the portal
            // page itself navigated to it.
            var link = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, "websigner://sign?protocol=1&operationId=x1");
            // The condition is true at once, so the navigation event is sent a single time.
            app.WaitUntil(() => { ((IWebViewController)view).SendNavigating(link); return true; });
            app.WaitForOutput(LocalizationResources.ErrorInitialization);
            app.Answer("");
            Assert.IsType<HomeScreen>(app.Detail);
            // The link must be refused before initialization starts: no loading text is shown, and
            // the app state never reaches Initialized.
            Assert.DoesNotContain(LocalizationResources.LoadingInitializingApp, app.Output.ToString());
            Assert.NotEqual(State.Initialized, AppData.GetInstance().ActualState.CurrentState);
        }

        [Fact]
        public void TheDocumentIsReadPageByPageAndViewModeHasNoSignButton()
        {
            using var app = StartSigner(Link("p1-annex"));
            // The two-page document opens on page 1 of 2.
            app.WaitForScreen("Page: 1/2");
            // "icon f078" is the next-page control, and tapping the page label opens a prompt
            // where "1" jumps back to page 1.
            app.Tap("icon f078");
            app.WaitForScreen("Page: 2/2");
            app.Tap("Page: 2/2");
            app.Answer("1");
            app.WaitForScreen("Page: 1/2");

            // Relaunching the same operation with viewMode=true must show the pages without a sign
            // button.
            app.Launch(Link("p1-annex", "&viewMode=true"));
            app.WaitForScreen("Page: 1/2");
            Assert.DoesNotContain("tap: " + LocalizationResources.SignButton, app.Screen);
        }

        [Fact]
        public void APageThatCannotBeLoadedIsReported()
        {
            using var app = StartSigner(Link("p1-annex"));
            app.WaitForScreen("Page: 1/2");
            Exception crash = null;
            // Any unhandled exception on the app's loop is kept so the test can check afterwards
            // that none occurred.
            app.Loop.Unhandled += e => crash = e;
            // Count 1 means only the next GetDocumentPage reply is wrong, namely the one for the
            // page the next tap asks for.
            _portal.Server.Inject(Fault.WrongPage, "GetDocumentPage", 1);
            app.Tap("icon f078");
            // The expected text is the page-mismatch message formatted with 3 and 2, and it must
            // match what the app shows exactly.
            app.WaitForOutput(string.Format(LocalizationResources.ErrorCommunicationMismatchPage, 3, 2));
            app.Answer("");
            Assert.Null(crash);
        }

        [Fact]
        public void AMultiDocumentOperationListsOpensAndSignsEachDocument()
        {
            using var app = StartSigner(Link("p2-batch"));
            app.WaitForScreen("(2)");
            app.Tap("item: annex");
            app.WaitUntil(() => app.Detail is DocumentPage);
            app.WaitForScreen("Page: 1/2");
            app.Run("back");
            app.WaitUntil(() => app.Detail is MultiDocsSignPage);
            Sign(app, "(2)");
            app.WaitUntil(() => app.Detail is SuccessPage || app.Detail is SuccessPageInternal);
            Assert.StartsWith("valid signature", _portal.Result("p2-batch", "contract"));
            Assert.StartsWith("valid signature", _portal.Result("p2-batch", "annex"));
        }

        [Fact]
        public void TheDocumentsMenuBringsBackTheSigningPageAtItsPage()
        {
            using var app = StartSigner(Link("p1-annex"));
            app.WaitForScreen("Page: 1/2");
            app.Tap("icon f078");
            app.WaitForScreen("Page: 2/2");
            app.OpenFromMenu(LocalizationResources.LabelHome);
            app.WaitUntil(() => app.Detail is HomeScreen);
            app.OpenFromMenu(LocalizationResources.DocumentTitle);
            app.WaitUntil(() => app.Detail is SignPage);
            app.WaitForScreen("Page: 2/2");
        }

        [Theory]
        [InlineData(Fault.UntrustedSigner, null, "ErrorCommunicationMismatchUntrustedServer")]
        [InlineData(Fault.WrongNonce, null, "ErrorCommunicationMismatchNonce")]
        [InlineData(Fault.WrongSession, "GetDocumentPage", "ErrorCommunicationMismatchSession")]
        [InlineData(Fault.WrongPage, "GetDocumentPage", "ErrorCommunicationMismatchPage")]
        public void AReplyThatFailsItsChecksStopsTheOperation(Fault fault, string action, string error)
        {
            // Count 5 faults every reply the check sees while the app opens the operation. A null
            // action applies the fault without naming a server action.
            _portal.Server.Inject(fault, action, 5);
            using var app = StartSigner(Link("p1-contract"));
            // The resource is looked up by property name, so each InlineData string must be an
            // existing LocalizationResources property.
            var message = typeof(LocalizationResources).GetProperty(error).GetValue(null).ToString();
            // Only the text before the first placeholder is matched. For example, "Page {0} of
            // {1}" is matched as "Page ".
            app.WaitForOutput(message.Split('{')[0]);
            // Reset to 0 because the fixture and its faults are shared with the other tests.
            _portal.Server.Inject(fault, action, 0);
        }

        [Fact]
        public void ADocumentWhoseInfoIsRefusedEndsTheOperationOnHome()
        {
            using var app = StartSigner(Link("p2-batch"));
            app.WaitForScreen("(2)");
            Exception crash = null;
            app.Loop.Unhandled += e => crash = e;
            // GetDocumentInfo replies now carry a wrong session, so opening a listed document
            // fails.
            _portal.Server.Inject(Fault.WrongSession, "GetDocumentInfo", 5);
            app.Tap("item: annex");
            app.WaitForOutput(LocalizationResources.ErrorCommunicationMismatchSession);
            // The operation ends once the alert is closed.
            app.WaitUntil(() => ConsoleScreen.HasOpenQuestion);
            // While the alert is still open, the list page stays as the detail page.
            Assert.IsType<MultiDocsSignPage>(app.Detail);
            app.Answer("");
            app.WaitUntil(() => app.Detail is HomeScreen);
            _portal.Server.Inject(Fault.WrongSession, "GetDocumentInfo", 0);
            app.WaitUntil(() => true);
            Assert.Null(crash);
        }

        [Fact]
        public void ARevokedResponseSigningCertificateIsNotTrusted()
        {
            // The fault is set before the app starts, so the very first checked reply is signed by
            // a revoked certificate.
            _portal.Server.Inject(Fault.RevokedSigner, null, 5);
            using var app = StartSigner(Link("p2-single"));
            app.WaitForOutput(LocalizationResources.ErrorDialogTitle);
            // No document list is shown, because the operation stops before the list could be
            // filled.
            Assert.DoesNotContain("item: contract.png", app.Screen);
            _portal.Server.Inject(Fault.RevokedSigner, null, 0);
        }

        [Fact]
        public void ALinkWithoutItsOperationIsRefused()
        {
            // The link names the service but has no operationId, so initialization fails and the
            // app stays on home.
            using var app = StartSigner("websigner://sign?protocol=1&serviceLink=" + Uri.EscapeDataString(_portal.Server.ServiceLink));
            app.WaitForOutput(LocalizationResources.ErrorInitialization);
            Assert.IsType<HomeScreen>(app.Detail);
        }

        [Fact]
        public void AReceiveFailureIsRetried()
        {
            // Two receive failures on GetDocumentInfo still let the one-page document load.
            _portal.Server.Inject(Fault.ReceiveFailure, "GetDocumentInfo", 2);
            using var app = StartSigner(Link("p1-contract"));
            app.WaitForScreen("Page: 1/1");
            // Four failures on the next operation end in the error dialog instead.
            _portal.Server.Inject(Fault.ReceiveFailure, "GetDocumentInfo", 4);
            app.Launch(Link("p1-annex"));
            app.WaitForOutput(LocalizationResources.ErrorDialogTitle);
        }
    }
}
