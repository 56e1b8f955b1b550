/*
 * Builds the app's side menu page: a logo, five navigation links and a background image, laid out
 * in a grid that is rebuilt whenever the page size changes. GetInstance hands out one stored page,
 * and callers use it to re-read the localized link labels through Refresh and to show or hide the
 * documents link through EnableDocsMenu. Those two methods share the _multipleDocs flag, so both
 * pick the same docs label. The grid starts with no children; the scroll view and image are placed
 * only in OnSizeAllocated, so the menu content appears after the first size pass.
 */
using FFImageLoading.Forms;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ScrollView = Xamarin.Forms.ScrollView;
using iOS = Xamarin.Forms.PlatformConfiguration.iOS;

namespace WebSigner.Menu
{
    /// <summary>
    /// Menu.
    /// It is a singleton.
    /// </summary>
    public class MenuPage : ContentPage
    {

        /// <summary>
        /// Page returned by GetInstance; null until the first call.
        /// </summary>
        private static MenuPage _menuInstance;

        /// <summary>
        /// Creates the page on the first call, or when newInstance is true, and replaces the stored
        /// one; otherwise it returns the stored page, so link visibility and labels set earlier
        /// carry over.
        /// </summary>
        public static MenuPage GetInstance(bool newInstance = false)
        {
            if ((_menuInstance == null) || (newInstance))
            {
                _menuInstance = new MenuPage();
            }
            return _menuInstance;
        }

        private readonly MenuLink _homeMenuLink;
        private readonly MenuLink _settingsMenuLink;
        private readonly MenuLink _aboutMenuLink;
        private readonly MenuLink _helpMenuLink;
        private readonly MenuLink _docsMenuLink;

        private readonly Grid _grid;

        private readonly ScrollView _scrollView;
        private readonly CachedImage _cubesImg;
        private readonly CachedImage _valrotraLogo;

        /// <summary>
        /// Re-reads every label from the localization resources; the docs link uses _multipleDocs,
        /// so it keeps the plural or single title chosen by the last EnableDocsMenu call.
        /// </summary>
        public void Refresh()
        {
            _homeMenuLink.ChangeText(WebSignerResources.LocalizationResources.LabelHome);
            _settingsMenuLink.ChangeText(WebSignerResources.LocalizationResources.LabelSettings);
            _aboutMenuLink.ChangeText(WebSignerResources.LocalizationResources.LabelAbout);
            _helpMenuLink.ChangeText(WebSignerResources.LocalizationResources.LabelHelp);
            _docsMenuLink.ChangeText(_multipleDocs ? WebSignerResources.LocalizationResources.LabelDocuments : WebSignerResources.LocalizationResources.DocumentTitle);
        }

        public MenuPage()
        {
            _valrotraLogo = new CachedImage()
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Source = ImageSource.FromFile("app_icon.png"),
            };

            _cubesImg = new CachedImage()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.End,
                Source = ImageSource.FromFile("background_squares.png"),
            };

            _homeMenuLink = new MenuLink(WebSignerResources.LocalizationResources.LabelHome, MenuPageOptions.Home);
            _settingsMenuLink = new MenuLink(WebSignerResources.LocalizationResources.LabelSettings, MenuPageOptions.Settings);
            _aboutMenuLink = new MenuLink(WebSignerResources.LocalizationResources.LabelAbout, MenuPageOptions.About);
            _helpMenuLink = new MenuLink(WebSignerResources.LocalizationResources.LabelHelp, MenuPageOptions.Help);
            _docsMenuLink = new MenuLink(WebSignerResources.LocalizationResources.LabelDocuments, MenuPageOptions.Documents);
            // Stays hidden until EnableDocsMenu is called with enabled set to true.
            _docsMenuLink.IsVisible = false;

            // Child order is the top-to-bottom menu order, and the logo scrolls together with the
            // links.
            _scrollView = new ScrollView()
            {
                BackgroundColor = Color.Transparent,
                Content = new StackLayout()
                {
                    Children =
                    {
                        _valrotraLogo,
                        _homeMenuLink,
                        _docsMenuLink,
                        _settingsMenuLink,
                        _helpMenuLink,
                        _aboutMenuLink,
                    }
                }
            };

            // Starts with one column and two equal rows but no children; OnSizeAllocated clears
            // these definitions and adds the scroll view and image.
            _grid = new Grid()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        },
                RowDefinitions =
                        {
                            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                        }
            };

            Content = _grid;

            Title = WebSignerResources.LocalizationResources.LabelMenu;
            IconImageSource = "htmenu.png";

            // Background follows the light or dark app theme.
            this.SetOnAppTheme(BackgroundColorProperty, AppStyles.MenuColor, AppStyles.MenuDarkColor);

            On<iOS>().SetUseSafeArea(true);
        }

        /// <summary>
        /// Defaults to true, so until EnableDocsMenu is called the docs link shows the plural
        /// documents label.
        /// </summary>
        bool _multipleDocs = true;

        /// <summary>
        /// Updates the text even when enabled is false, so the right title is already in place when
        /// the link is shown later.
        /// </summary>
        public void EnableDocsMenu(bool enabled, bool multipleDocs = true)
        {
            _multipleDocs = multipleDocs;
            _docsMenuLink.ChangeText(_multipleDocs ? WebSignerResources.LocalizationResources.LabelDocuments : WebSignerResources.LocalizationResources.DocumentTitle);
            _docsMenuLink.IsVisible = enabled;
        }

        /// <summary>
        /// Last allocated size, kept so that a repeated size skips the re-layout.
        /// </summary>
        double width;
        double height;
        /// <summary>
        /// Height of the previous layout pass; it starts at 0, so the first positive height takes
        /// the two-row layout.
        /// </summary>
        double lastUsedHeight;

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;

                // Compares against the previous layout's height only: 800 then 400 picks the
                // compact three-row layout, and going back to 800 picks the two-row one again; a
                // width-only change at an equal height also falls to the compact branch.
                if (height > lastUsedHeight)
                {
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    _valrotraLogo.Margin = new Thickness(20, 40, 0, 20);

                    // Image sits in the bottom row, the lower half of the page.
                    _grid.Children.Add(_cubesImg, 0, 1);

                    // Added after the image and spanning both rows, so the links lie over the
                    // image area.
                    _grid.Children.Add(_scrollView, 0, 0);
                    Grid.SetRowSpan(_scrollView, 2);
                }
                else
                {
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                    _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Smaller logo margins for the compact layout.
                    _valrotraLogo.Margin = new Thickness(20, 20, 0, 10);

                    // Image covers rows 1 and 2, the lower two thirds, while the scroll view spans
                    // all three rows.
                    _grid.Children.Add(_cubesImg, 0, 1);
                    Grid.SetRowSpan(_cubesImg, 2);

                    _grid.Children.Add(_scrollView, 0, 0);
                    Grid.SetRowSpan(_scrollView, 3);
                }

                // Stored so the next size change is compared with this pass.
                lastUsedHeight = height;
            }
        }
    }
}
