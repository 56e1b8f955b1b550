using FFImageLoading.Forms;
using WebSigner.View;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    public class AboutScreen : ModalContentPage
    {
        /// <summary>
        /// Last allocated size. Both fields start at 0, so the first real allocation always builds
        /// the layout, and later calls with an unchanged size skip clearing and refilling the grid.
        /// </summary>
        private double height;
        private double width;
        private Grid _grid;
        private CachedImage _logoImage;
        private FaButton _btnOk;
        private StackLayout _stack;
        /// <summary>
        /// Counts taps on the version label. It is never reset and has no time limit, so the taps
        /// need not be quick, and the count lasts only as long as this page instance.
        /// </summary>
        private int devModeTapCount;

        public AboutScreen()
        {
            InitializeViews();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;

                // Portrait on any device, and every orientation on a tablet, uses one column and
                // four star rows in ratio 3:1:1:1; for a height of 600 the rows get 300, 100, 100
                // and 100.
                if (height > width || Device.Idiom == TargetIdiom.Tablet)
                {
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // The logo covers rows 0 to 2 and the text stack sits over rows 1 and 2, so
                    // the labels overlap the lower part of the image; the button alone takes row
                    // 3.
                    _grid.Children.Add(_logoImage, 0, 0);
                    Grid.SetRowSpan(_logoImage, 3);

                    _stack.VerticalOptions = LayoutOptions.CenterAndExpand;
                    _grid.Children.Add(_stack, 0, 1);
                    Grid.SetRowSpan(_stack, 2);

                    _grid.Children.Add(_btnOk.View, 0, 3);

                    // Phones fill the cell and crop the image, while tablets fit the whole image
                    // inside it.
                    _logoImage.Aspect = Device.Idiom == TargetIdiom.Tablet ? Aspect.AspectFit : Aspect.AspectFill;
                    _logoImage.VerticalOptions = LayoutOptions.CenterAndExpand;

                    // This reads the page's Height and Width properties rather than the
                    // parameters, and picks the landscape artwork for a tablet whose page is wider
                    // than tall.
                    if (Height > Width)
                    {
                        _logoImage.SetOnAppTheme(CachedImage.SourceProperty, "WSM_about_screen.png",
                            "WSM_about_screen_dark.png");
                    }
                    else
                    {
                        _logoImage.SetOnAppTheme(CachedImage.SourceProperty, "WSM_about_screen_landscape.png",
                            "WSM_about_screen_landscape_dark.png");
                    }
                }
                else
                {
                    // Landscape on a phone uses two rows at 4:1 and four columns at 1:2:2:1, so
                    // for a width of 600 the columns are 100, 200, 200 and 100 and the content
                    // uses the middle 400.
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Logo, stack and button all start in column 1 and span the two middle
                    // columns, overlapping one another; the EndAndExpand options push the stack
                    // and the button toward the bottom of their cells.
                    _grid.Children.Add(_logoImage, 1, 0);
                    Grid.SetRowSpan(_logoImage, 2);
                    Grid.SetColumnSpan(_logoImage, 2);

                    _stack.VerticalOptions = LayoutOptions.EndAndExpand;
                    _grid.Children.Add(_stack, 1, 0);
                    Grid.SetColumnSpan(_stack, 2);

                    _grid.Children.Add(_btnOk.View, 1, 0);
                    Grid.SetRowSpan(_btnOk.View, 2);
                    Grid.SetColumnSpan(_btnOk.View, 2);

                    _logoImage.Aspect = Aspect.AspectFit;
                    _logoImage.VerticalOptions = LayoutOptions.StartAndExpand;

                    _logoImage.SetOnAppTheme(CachedImage.SourceProperty, "WSM_about_screen_landscape.png",
                        "WSM_about_screen_landscape_dark.png");
                }
            }
        }

        private void InitializeViews()
        {
            Title = WebSignerResources.LocalizationResources.AboutTitle;

            // No source is set here; OnSizeAllocated assigns the light and dark artwork once the
            // orientation is known.
            _logoImage = new CachedImage { Aspect = Aspect.AspectFill };

            var lblAppVersion = new Label
            {
                Text = string.Format(WebSignerResources.LocalizationResources.AboutVersionLabel, App.AppVersion),
                FontSize = sizeSmallLabel,
                HorizontalOptions = LayoutOptions.Center
            };

            lblAppVersion.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var lblAppCopyright = new Label
            {
                Text = WebSignerResources.LocalizationResources.AboutCopyrightLabel,
                FontSize = sizeSmallLabel,
                HorizontalOptions = LayoutOptions.Center
            };

            lblAppCopyright.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            _btnOk = new FaButton(WebSignerResources.LocalizationResources.BtnOK,
                null,
                FaButtonTextAlignment.CenterLeft)
            {
                Margin = commonMargin
            };

            _btnOk.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnOk.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            _btnOk.View.VerticalOptions = LayoutOptions.EndAndExpand;
            // Closes the screen by popping the top modal page of the master-detail page's detail
            // navigation, so this screen has to be shown as a modal there.
            _btnOk.Clicked = async (sender, args) => { await App.MasterDetailPage.Detail.Navigation.PopModalAsync(); };

            _grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            _stack = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 50, 0, 0),

                Children = { lblAppVersion, lblAppCopyright }
            };

            // increment developer mode by five taps on app version label
            var tapGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            // Taps one to four only raise the count to 4; the fifth tap and every tap after it set
            // DevMode and show the toast again.
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                if (devModeTapCount >= 4)
                {
                    AppData.GetInstance().DevMode = true;
                    Dialogs.ShowToast("Dev Mode activated");
                }
                else
                {
                    devModeTapCount++;
                }
            };

            lblAppVersion.GestureRecognizers.Add(tapGestureRecognizer);

            // The grid has no rows, columns or children yet; OnSizeAllocated fills it.
            Content = _grid;
        }
    }
}
