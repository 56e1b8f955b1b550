/*
 * Tests for the settings, help and about screens, each run on a freshly started AppHost. Language
 * and theme are chosen through pickers and must survive a relaunch. The portal language is checked
 * by reading the "lang" field the app posts to a throwaway local HTTP listener. Help actions are
 * checked through the device's intent log and output, and about-page taps through dev mode and the
 * log file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using DeviceHost;
using WebSigner.Screen;
using WebSignerResources;
using Xamarin.Forms;
using Xunit;

namespace WebSigner.Tests
{
    public class SettingsHelpAboutTests
    {
        /// <summary>
        /// Gets a resource string in Slovak by name, so the expected texts follow the resources
        /// rather than being copied into the tests.
        /// </summary>
        static string Sk(string name) => LocalizationResources.ResourceManager.GetString(name, new CultureInfo("sk"));

        /// <summary>
        /// Finds the picker on screen by its label and sends a command with the chosen index
        /// appended.
        /// </summary>
        static void Pick(AppHost app, string picker, int choice) =>
            app.Run(app.Item("picker \"" + picker) + " " + choice);

        /// <summary>
        /// Restarts the app with a signing link to a portal that fails the request and closes the
        /// app's error; gives the lang the app sent the portal.
        /// </summary>
        static string OpenLink(AppHost app, string lang)
        {
            // Binding to port 0 and reading the assigned port gives a free port number for the
            // HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var portal = new HttpListener();
            portal.Prefixes.Add($"http://127.0.0.1:{port}/");
            portal.Start();
            // Handles just the first request: it reads the posted form, answers 500 so the app
            // shows its error, and returns the form's "lang" value.
            var sent = Task.Run(async () =>
            {
                var context = await portal.GetContextAsync();
                var form = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = 500;
                context.Response.Close();
                return HttpUtility.ParseQueryString(form)["lang"];
            });
            app.Launch($"websigner://sign?serviceLink=http://127.0.0.1:{port}/&operationId=op1&lang={lang}");
            // The empty answer closes the error dialog caused by the 500 reply.
            app.Answer("");
            // Blocks until the listener has received and read the app's request.
            return sent.Result;
        }

        /// <summary>Taps the About page's version the number of times.</summary>
        static void TapVersion(AppHost app, int times)
        {
            app.OpenFromMenu(LocalizationResources.LabelAbout);
            // The label is matched with the current version filled in, as the About page shows it.
            for (var i = 0; i < times; i++) app.Tap(string.Format(LocalizationResources.AboutVersionLabel, App.AppVersion));
        }

        [Fact]
        public void SlovakIsAppliedToThePagesAndTheMenuAndKeptAfterARestart()
        {
            using var app = AppHost.Start();
            app.OpenFromMenu(LocalizationResources.LabelSettings);
            // Choice 2 of the language picker is Slovak, as the assertion on AppLanguage shows.
            Pick(app, LocalizationResources.SettingsLanguage, 2);
            app.Answer("y");
            app.WaitForScreen(Sk(nameof(LocalizationResources.HelpGuide)));
            Assert.Equal("sk", app.Settings.AppLanguage);
            app.Run("menu");
            Assert.Contains("tap: " + Sk(nameof(LocalizationResources.LabelHelp)), app.Screen);

            // Relaunching must still show the Slovak help text, because the language was saved in
            // settings.
            app.Launch();
            Assert.Contains(Sk(nameof(LocalizationResources.HelpGuide)), app.Screen);
        }

        [Fact]
        public void ThePortalsLanguageIsTheAppsForItsLinkUntilSwitchedOff()
        {
            using var app = AppHost.Start();
            // With the portal-language switch on, the app posts "sk" and shows its error title in
            // Slovak.
            Assert.Equal("sk", OpenLink(app, "sk"));
            Assert.Contains("== " + Sk(nameof(LocalizationResources.ErrorDialogTitle)) + " ==", app.Output.ToString());

            app.OpenFromMenu(LocalizationResources.LabelSettings);
            // Tapping the switch turns UsePortalLanguage off.
            app.Tap("switch: on");
            app.WaitUntil(() => !app.Settings.UsePortalLanguage);
            // Only output written after this point is searched, so the earlier Slovak dialog
            // cannot match.
            var before = app.Output.ToString().Length;
            Assert.Equal(App.LangEn, OpenLink(app, "sk"));
            Assert.Contains("== Error ==", app.Output.ToString().Substring(before));
        }

        [Fact]
        public void DarkThemeColoursThePagesAndIsKeptAfterARestart()
        {
            using var app = AppHost.Start();
            app.OpenFromMenu(LocalizationResources.LabelSettings);
            // Choice 3 of the theme picker is Dark, as the assertions on RequestedTheme and the
            // setting show.
            Pick(app, LocalizationResources.SettingsTheme, 3);
            app.WaitUntil(() => Application.Current.RequestedTheme == OSAppTheme.Dark);
            Assert.Equal(OSAppTheme.Dark, app.Settings.Theme);
            // Page elements are read through the app's loop, and the first label with the
            // portal-language text must use the dark text colour.
            var label = app.Loop.Invoke(() => ((IElementController)app.Detail).Descendants().OfType<Label>()
                .First(l => l.Text == LocalizationResources.SettingsPortalLanguage).TextColor).Result;
            Assert.Equal(AppStyles.CommonDarkTextColor, label);

            app.Launch();
            Assert.Equal(OSAppTheme.Dark, app.Loop.Invoke(() => Application.Current.UserAppTheme).Result);
        }

        [Fact]
        public void AQuestionOpensAMailToSupportWithTheDevice()
        {
            using var app = AppHost.Start();
            app.OpenFromMenu(LocalizationResources.LabelHelp);
            app.Tap(LocalizationResources.HelpSendQuestionBt);
            app.WaitForOutput("opened: mailto:" + LocalizationResources.HelpSupportEmailAddr);
            var mail = File.ReadAllText(DeviceFolder.IntentLog);
            Assert.Contains(LocalizationResources.HelpContactUsMailSubject.Split('{')[0], mail);
            Assert.Contains("Google Pixel", mail);
            // The question mail carries no attachment; only the error report attaches the log.
            Assert.DoesNotContain("attachment=", mail);
        }

        [Fact]
        public void AnErrorReportAttachesTheLog()
        {
            using var app = AppHost.Start();
            app.OpenFromMenu(LocalizationResources.LabelHelp);
            app.Tap(LocalizationResources.HelpSendReportBt);
            // The report asks twice for confirmation before the mail opens.
            app.Answer("y");
            app.Answer("y");
            app.WaitForOutput("attachment=");
            var attached = File.ReadAllText(Path.Combine(DeviceFolder.External, "Download", "websigner.log"));
            Assert.Contains("Showing Help screen via menu", attached);
            // The attached copy must be the start of the current log file, which can grow after
            // the copy is made.
            Assert.StartsWith(attached, File.ReadAllText(Logger.LogFilePath));
        }

        [Fact]
        public void TheWebPageAndTheStorePageOpen()
        {
            using var app = AppHost.Start();
            app.OpenFromMenu(LocalizationResources.LabelHelp);
            app.Tap(LocalizationResources.HelpVisitWebPageBt);
            app.WaitForOutput("opened: " + new Uri(LocalizationResources.AboutValrotraLink));
            app.Tap(LocalizationResources.HelpRateUsBt);
            app.WaitForOutput("opened: market://details?id=");
        }

        [Fact]
        public void AboutShowsTheVersionAndTheFifthTapTurnsDevModeOn()
        {
            using var app = AppHost.Start();
            // Four taps show the page but do not turn on dev mode yet.
            TapVersion(app, 4);
            Assert.Contains(LocalizationResources.AboutCopyrightLabel, app.Screen);
            Assert.DoesNotContain("Dev Mode activated", app.Output.ToString());
            app.Tap(string.Format(LocalizationResources.AboutVersionLabel, App.AppVersion));
            app.WaitForOutput("toast: Dev Mode activated");
            Assert.True(AppData.GetInstance().DevMode);
        }

        [Fact]
        public void InDevModeTheVersionOpensTheLogAndClearLogEmptiesIt()
        {
            using var app = AppHost.Start();
            // Five taps turn on dev mode, and the sixth opens the log view, whose lines include
            // this visit to About.
            TapVersion(app, 6);
            app.WaitForScreen("INFO Showing About screen via menu");
            app.Tap("Clear Log");
            app.WaitForScreen("Log was cleared");
            Assert.DoesNotContain("Showing About screen", app.Screen);
            // Clearing empties both the view and the log file on disk.
            Assert.DoesNotContain("Showing About screen", File.ReadAllText(Logger.LogFilePath));
        }

        [Fact]
        public void WhatsNewIsShownAtTheFirstStartAndOkStoresTheVersion()
        {
            using var app = AppHost.Start();
            Assert.Contains(LocalizationResources.NewsTitle, app.Output.ToString());
            // The first start shows the news dialog and stores the current version as the last one
            // seen.
            Assert.Equal(App.AppVersion, app.Settings.LastAppVersion);
        }

        [Fact]
        public void AnUnknownLanguageCodeGivesEnglish()
        {
            using var app = AppHost.Start();
            // "de" is not a supported code, so the app posts English and shows the English error
            // title.
            Assert.Equal(App.LangEn, OpenLink(app, "de"));
            Assert.Contains("== Error ==", app.Output.ToString());
        }

        [Fact]
        public void WithNoMailAppTheUserIsTold()
        {
            using var app = AppHost.Start();
            // The setting is changed after start, before the help action checks for a mail app.
            DeviceFolder.SetSetting("HasEmailApp", "false");
            app.OpenFromMenu(LocalizationResources.LabelHelp);
            app.Tap(LocalizationResources.HelpSendQuestionBt);
            app.WaitForOutput(LocalizationResources.HelpUnableToSendMail);
            // No intent is sent, so the intent log file is never created.
            Assert.False(File.Exists(DeviceFolder.IntentLog));
        }

        [Fact]
        public void WhatsNewIsNotShownTwice()
        {
            using var app = AppHost.Start();
            var before = app.Output.ToString().Length;
            app.Launch();
            // After the relaunch no modal page is open, so the news dialog was not shown again.
            Assert.Empty(app.Loop.Invoke(() => App.MasterDetailPage.Detail.Navigation.ModalStack).Result);
            Assert.DoesNotContain(LocalizationResources.NewsTitle, app.Output.ToString().Substring(before));
        }

        [Fact]
        public void TheRemoteSigningPasswordIsSavedEncrypted()
        {
            using var app = AppHost.Start();
            app.Settings.gcPassword = "grid-secret";
            // Setting the password writes it away, and no file under the device folder may hold it
            // in plain text.
            Assert.DoesNotContain(Directory.EnumerateFiles(app.DeviceDir, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("grid-secret"));
            // A new AppSettings reads the stored value back, proving it can be recovered.
            Assert.Equal("grid-secret", new AppSettings().gcPassword);
        }
    }
}
