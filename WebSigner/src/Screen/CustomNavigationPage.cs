/*
 * Wraps a page in a NavigationPage whose bar background and bar text colours follow the app's
 * light or dark theme.
 */
using Xamarin.Forms;

namespace WebSigner.Screen
{
    public class CustomNavigationPage : NavigationPage
    {
        private CustomNavigationPage(Page page) : base(page)
        {
            this.SetOnAppTheme(BarBackgroundColorProperty, AppStyles.BarColor, AppStyles.BarDarkColor);
            this.SetOnAppTheme(BarTextColorProperty, AppStyles.BarTextColor, AppStyles.BarDarkTextColor);
        }

        /// <summary>
        /// Since the constructor is private, this is the only way to create one.
        /// </summary>
        public static CustomNavigationPage GetInstance(Page page)
        {
            return new CustomNavigationPage(page);
        }
    }
}
