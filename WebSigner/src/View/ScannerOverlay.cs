using Xamarin.Forms;

namespace WebSigner.View
{
    /// <summary>
    /// Drawn over the camera preview: dark bands above and below the scanning area, with
    /// TopText in the upper band. It lets taps through to the preview.
    /// </summary>
    public class ScannerOverlay : Grid
    {
        private readonly Label _topText;

        public string TopText
        {
            get => _topText.Text;
            set => _topText.Text = value;
        }

        public ScannerOverlay()
        {
            InputTransparent = true;
            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            RowSpacing = 0;
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _topText = new Label
            {
                TextColor = AppColors.WhiteColor,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(AppStyles.CommonMargin)
            };

            Children.Add(new BoxView { Color = AppColors.BlackColor, Opacity = 0.7 }, 0, 0);
            Children.Add(new BoxView { Color = AppColors.BlackColor, Opacity = 0.7 }, 0, 2);
            // Added after the band so the text is drawn over it.
            Children.Add(_topText, 0, 0);
        }
    }
}
