/*
 * Drives the app through AppHost to check that startup shows the home screen with its title and
 * three action buttons, that the menu lists home, settings, help and about but not documents, and
 * that menu entries open their pages. Each test starts its own host and disposes it when done.
 */
using WebSigner.Screen;
using WebSignerResources;
using Xunit;

namespace WebSigner.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartShowsTheHomeScreenAndTheMenu()
        {
            using var app = AppHost.Start();
            Assert.IsType<HomeScreen>(app.Detail);
            var home = app.Screen;
            Assert.Contains(LocalizationResources.ApplicationTitle, home);
            // The "tap: " prefix checks that the label appears as a tappable element, not just as
            // text.
            Assert.Contains("tap: " + LocalizationResources.ZepLinkButtonLabel, home);
            Assert.Contains("tap: " + LocalizationResources.SignQrBtn, home);
            Assert.Contains("tap: " + LocalizationResources.CertEnrollBtn, home);

            app.Run("menu");
            var menu = app.Screen;
            foreach (var entry in new[] { LocalizationResources.LabelHome, LocalizationResources.LabelSettings,
                LocalizationResources.LabelHelp, LocalizationResources.LabelAbout })
            {
                Assert.Contains("tap: " + entry, menu);
            }
            Assert.DoesNotContain(LocalizationResources.LabelDocuments, menu);
        }

        [Fact]
        public void MenuEntriesOpenTheirPages()
        {
            using var app = AppHost.Start();
            app.OpenFromMenu(LocalizationResources.LabelSettings);
            // Settings is expected inside a NavigationPage used as the detail, so the check looks
            // at that page's current page.
            app.WaitUntil(() => App.MasterDetailPage.Detail is Xamarin.Forms.NavigationPage n && n.CurrentPage is SettingsPageMain);

            app.OpenFromMenu(LocalizationResources.LabelHelp);
            app.WaitUntil(() => ((Xamarin.Forms.NavigationPage)App.MasterDetailPage.Detail).CurrentPage is ContactsPage);

            app.OpenFromMenu(LocalizationResources.LabelAbout);
            // About is expected as one modal over the detail; after OK closes it, the detail
            // should still be the help page.
            app.WaitUntil(() => App.MasterDetailPage.Detail.Navigation.ModalStack.Count == 1);
            app.Tap(LocalizationResources.BtnOK);
            app.WaitUntil(() => App.MasterDetailPage.Detail.Navigation.ModalStack.Count == 0);
            Assert.IsType<ContactsPage>(app.Detail);
        }
    }
}
