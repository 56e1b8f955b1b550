using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace WebSigner.Screen
{
    /// <summary>
    /// Base of the pages pushed with PushModalAsync (AboutScreen, NewsPage). They have no
    /// navigation bar, so the content keeps to the safe area on iOS, and the back button closes
    /// the page the same way their OK button does.
    /// </summary>
    public class ModalContentPage : DefaultContentPage
    {
        public ModalContentPage()
        {
            On<iOS>().SetUseSafeArea(true);
        }

        protected override bool OnBackButtonPressed()
        {
            // Not awaited: the platform needs the answer at once. Returning true stops it from
            // popping the page a second time.
            App.MasterDetailPage.Detail.Navigation.PopModalAsync();
            return true;
        }
    }
}
