using System.Globalization;
using WebSigner.Menu;
using WebSigner.Screen;
using WebSignerResources;
using Xamarin.Forms;

namespace WebSigner
{
    /// <summary>
    /// The application: a flyout with the menu and a navigation page that starts on the home
    /// screen. The static members are shared by all pages.
    /// </summary>
    public class App : Application
    {
        public const string AppSchemeApplication = "websigner://sign";
        public const string AppSchemeSettings = "websigner://settings";
        public const string LangEn = "en";

        public static MasterDetailPage MasterDetailPage { get; private set; }
        public static bool AppIsInBackground { get; private set; }
        public static OSAppTheme CurrentAppTheme { get; set; }
        public static string RuntimePlatform => Device.RuntimePlatform;
        public static string AppVersion => typeof(App).Assembly.GetName().Version.ToString(3);

        public App()
        {
            var settings = AppData.GetInstance().Settings;
            SetCulture(string.IsNullOrEmpty(settings.AppLanguage) ? AppUtils.GetDeviceLanguage() : settings.AppLanguage);
            CurrentAppTheme = settings.Theme;
            AppUtils.ChangeTheme(CurrentAppTheme);
            UserAppTheme = CurrentAppTheme;

            MasterDetailPage = new MasterDetailPage
            {
                Master = MenuPage.GetInstance(true),
                Detail = CustomNavigationPage.GetInstance(new HomeScreen())
            };
            MainPage = MasterDetailPage;

            // What's new is shown once after each update (NewsPage's OK stores the version).
            if (settings.LastAppVersion != AppVersion)
            {
                MasterDetailPage.Detail.Navigation.PushModalAsync(new NewsPage());
            }
        }

        /// <summary>
        /// Sets the language of the resources and of the app, and refreshes the menu texts. The app
        /// speaks English and Slovak: any other code gives English.
        /// </summary>
        public static void SetCulture(string language)
        {
            var culture = new CultureInfo(language == "sk" ? "sk" : LangEn);
            LocalizationResources.Culture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            MenuPage.GetInstance().Refresh();
        }

        public static void GoToMainScreen()
        {
            MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new HomeScreen());
            MasterDetailPage.IsPresented = false;
        }

        protected override void OnSleep() => AppIsInBackground = true;

        protected override void OnResume() => AppIsInBackground = false;
    }
}
