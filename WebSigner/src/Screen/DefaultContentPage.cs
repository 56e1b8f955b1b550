using Xamarin.Forms;

namespace WebSigner.Screen
{
    /// <summary>
    /// Base of the app's pages: a background that follows the app theme, and the font sizes,
    /// margin and spacing the pages lay out with. The sizes are read from the platform, so a page
    /// can only be built after Forms has been initialised.
    /// </summary>
    public class DefaultContentPage : ContentPage
    {
        protected readonly double sizeSmallLabel;
        protected readonly double sizeMediumLabel;
        protected readonly double sizeLargeLabel;

        /// <summary>
        /// Medium unless a page picks another size before building its views.
        /// </summary>
        protected double commonTextSize;

        protected readonly double spacingSize = AppStyles.CommonSpacing;
        protected readonly Thickness commonMargin = new Thickness(AppStyles.CommonMargin);

        public DefaultContentPage()
        {
            sizeSmallLabel = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            sizeMediumLabel = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            sizeLargeLabel = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            commonTextSize = sizeMediumLabel;

            // A page that assigns BackgroundColor itself (ScannerPage) replaces this binding.
            this.SetOnAppTheme(BackgroundColorProperty, AppStyles.CommonBackgroundColor, AppStyles.CommonDarkBackgroundColor);
        }
    }
}
