using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using WebSigner.Interfaces;
using WebSigner.Screen;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace WebSigner.Droid
{
    /// <summary>
    /// The app's only activity. It also receives the signing links (VIEW intents) that the
    /// browser or another app opens with the app's scheme.
    /// </summary>
    public class MainActivity : FormsAppCompatActivity
    {
        private static MainActivity _activity;

        public static MainActivity GetApplicationActivity()
        {
            return _activity;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            _activity = this;
            base.OnCreate(savedInstanceState);

            Forms.Init(this, savedInstanceState);
            DependencyService.Register<IAppUtilsPlatformSpecific, AppUtilsAndroid>();
            DependencyService.Register<IZXingHelper, ZXingHelperAndroid>();
            DependencyService.Register<Stores.IKeyChain, KeyChainAndroid>();

            LoadApplication(new App());
            HandleIntent(Intent);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// A signing link from outside the app: with a return URL it came from another app, else
        /// from the portal in the browser.
        /// </summary>
        private void HandleIntent(Intent intent)
        {
            if (intent?.Action != Intent.ActionView || string.IsNullOrEmpty(intent.DataString))
            {
                return;
            }
            var appData = AppData.GetInstance();
            try
            {
                AppUtils.ParseApplicationLink(intent.DataString, SigningScenario.QesPortal);
                if (!string.IsNullOrEmpty(appData.ReturnUrl))
                {
                    appData.SigningScenario = SigningScenario.ExternalApp;
                }
                App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(appData.ShowMainPage());
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                appData.FullClear(true);
                appData.InitializationErrorMessage = e.Message;
                App.GoToMainScreen();
            }
        }
    }
}
