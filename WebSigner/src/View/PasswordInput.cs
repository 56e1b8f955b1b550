/*
 * Wraps a password Entry with an eye icon overlaid on its right end in the same grid cell. Tapping
 * the icon toggles whether the text is masked and swaps the icon image. The colour, keyboard,
 * placeholder and text properties forward to the Entry, which is also exposed for direct use.
 */
using Xamarin.Forms;

namespace WebSigner.View
{
    public class PasswordInput
    {   
        public Grid View {get; private set;}
        public Color TextColor { get => PasswordEntry.TextColor;
            set => PasswordEntry.TextColor = value; }
        public Color PlaceholderColor { get => PasswordEntry.PlaceholderColor;
            set => PasswordEntry.PlaceholderColor = value; }
        public Color BackgroundColor { get => PasswordEntry.BackgroundColor;
            set => PasswordEntry.BackgroundColor = value; }
        public Keyboard Keyboard { get => PasswordEntry.Keyboard;
            set => PasswordEntry.Keyboard = value; }
        public string Placeholder { get => PasswordEntry.Placeholder;
            set => PasswordEntry.Placeholder = value; }
        public string Text { get => PasswordEntry.Text;
            set => PasswordEntry.Text = value; }
        public Entry PasswordEntry { get; private set; }

        public PasswordInput()
        {
            View = new Grid
            { 
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                }
            };

            // Starts masked, matching the visibility icon set below.
            PasswordEntry = new Entry()
            {
                IsPassword = true
            };
            
            View.Children.Add(PasswordEntry, 0, 0);

            // End alignment and the right margin place the icon just inside the entry's right
            // edge, vertically centred with 10 units above and below.
            var icon = new FFImageLoading.Forms.CachedImage()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 10, AppStyles.CommonMargin, 10),
                Aspect = Aspect.AspectFit
            };


            // Each pair of images is light then dark, and the current theme picks one.
            icon.SetOnAppTheme(FFImageLoading.Forms.CachedImage.SourceProperty, "baseline_visibility_light.png", "baseline_visibility_dark.png");
         
            
            icon.GestureRecognizers.Add(
                new TapGestureRecognizer()
                {
                    Command = new Command(()=> 
                    {
                        // Flipping IsPassword and then choosing the image from its new value keeps
                        // icon and state in step: masked shows visibility, unmasked shows
                        // visibility_off.
                        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;

                        if (PasswordEntry.IsPassword)
                        {
                            icon.SetOnAppTheme(FFImageLoading.Forms.CachedImage.SourceProperty, "baseline_visibility_light.png", "baseline_visibility_dark.png");
                        }
                        else
                        {
                            icon.SetOnAppTheme(FFImageLoading.Forms.CachedImage.SourceProperty, "baseline_visibility_off_light.png", "baseline_visibility_off_dark.png");
                        }
                    } )
                }
            );
            
            // Added after the Entry so it is drawn above it and receives taps in its area.
            View.Children.Add(icon, 0, 0);
        }
    }
}
