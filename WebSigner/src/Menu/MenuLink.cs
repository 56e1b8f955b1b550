/*
 * Builds one tappable row of the side menu: an icon and a label laid side by side in a grid. The
 * constructor picks the tap handler and the light and dark icons from the given menu option. Most
 * handlers clear the shared store settings pages, swap in a new detail page and close the menu.
 * About instead keeps the current detail and pushes a modal screen over it.
 */
using Xamarin.Forms;
using FFImageLoading.Forms;
using System;
using WebSigner.Screen;

namespace WebSigner.Menu
{
    public class MenuLink : Grid
    {
        /// <summary>
        /// A left indent of 20 shared by every row, so the icons line up under one another.
        /// </summary>
        static Thickness DefaultMargin = new Thickness(20, 0, 0, 0);
        /// <summary>
        /// The platform's medium label size, which is used for both the text and the row height.
        /// </summary>
        readonly double fontSize;
        readonly Label _linkText;

        public MenuLink(string name, MenuPageOptions page)
        {
            // For example, a medium size of 18 gives a row height of 54 through HeightRequest
            // below.
            fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            _linkText = new Label
            {
                Text = name,
                FontSize = fontSize,
                VerticalTextAlignment = TextAlignment.Center,
            };
            // The first color is for the light theme and the second for the dark theme.
            _linkText.SetOnAppTheme(Label.TextColorProperty, AppStyles.MenuTextColor, AppStyles.MenuTextDarkColor);

            Margin = DefaultMargin;
            HorizontalOptions = LayoutOptions.Fill;
            HeightRequest = fontSize * 3;
            BackgroundColor = Color.Transparent;
            TapGestureRecognizer tgr = new TapGestureRecognizer();

            CachedImage image = new CachedImage
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit
            };

            // Each case attaches exactly one handler and one icon pair. An option not listed here
            // leaves the row with text only and no tap action.
            switch (page)
            {
                case MenuPageOptions.Home:
                    tgr.Tapped += HomeAction;
                    image.SetOnAppTheme(CachedImage.SourceProperty, "wsm_menuicon_home.png", "wsm_menuicon_home_dark.png");
                    break;
                case MenuPageOptions.Settings:
                    tgr.Tapped += SettingsAction;
                    image.SetOnAppTheme(CachedImage.SourceProperty, "wsm_menuicon_settings.png", "wsm_menuicon_settings_dark.png");
                    break;
                case MenuPageOptions.About:
                    tgr.Tapped += AboutAction;
                    image.SetOnAppTheme(CachedImage.SourceProperty, "wsm_menuicon_info.png", "wsm_menuicon_info_dark.png");
                    break;
                case MenuPageOptions.Help:
                    tgr.Tapped += HelpAction;
                    image.SetOnAppTheme(CachedImage.SourceProperty, "wsm_menuicon_mail.png", "wsm_menuicon_mail_dark.png");
                    break;
                case MenuPageOptions.Documents:
                    tgr.Tapped += DocumentsAction;
                    image.SetOnAppTheme(CachedImage.SourceProperty, "wsm_menuicon_documents.png", "wsm_menuicon_documents_dark.png");
                    break;
            }

            // The recognizer sits on the whole grid, so a tap anywhere in the row, not only on the
            // text, runs the handler.
            GestureRecognizers.Add(tgr);

            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition{Width = new GridLength(1, GridUnitType.Star)},
                new ColumnDefinition{Width = new GridLength(1, GridUnitType.Auto)},
            };
            // The single row has a fixed height equal to HeightRequest, which keeps the icon and
            // text vertically centred in a row three font sizes tall.
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition{Height = new GridLength(HeightRequest, GridUnitType.Absolute)}
            };
            // Fixed gap between the icon column and the text column.
            ColumnSpacing = 30;
            Children.Add(image, 0, 0);
            Children.Add(_linkText, 1, 0);
        }

        /// <summary>
        /// Changes only the label; the icon and tap action stay as the constructor set them.
        /// </summary>
        public void ChangeText(string text)
        {
            _linkText.Text = text;
        }

        /// <summary>
        /// The store settings pages are shared and belong to the detail that is being replaced, so
        /// the next GetInstance must build new ones.
        /// </summary>
        static void ClearStorePages()
        {
            SettingsPageP12.ClearInstance();
            SettingsPageKeychain.ClearInstance();
        }

        void HomeAction(object o, EventArgs e)
        {
            Logger.Info("Showing Home screen via menu");
            // The pages are cleared before the new detail is built, so nothing built for the new
            // detail is thrown away.
            ClearStorePages();
            App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new HomeScreen());
            // The menu is closed only after the new detail is in place.
            App.MasterDetailPage.IsPresented = false;
        }

        void SettingsAction(object o, EventArgs e)
        {
            Logger.Info("Showing Settings screen via menu");
            ClearStorePages();
            App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SettingsPageMain());
            App.MasterDetailPage.IsPresented = false;
        }
        void AboutAction(object o, EventArgs e)
        {
            Logger.Info("Showing About screen via menu");
            // The store pages are not cleared here, because the existing detail stays and the
            // About screen is shown modally on top of its navigation.
            App.MasterDetailPage.IsPresented = false;
            App.MasterDetailPage.Detail.Navigation.PushModalAsync(new AboutScreen());
        }

        void HelpAction(object o, EventArgs e)
        {
            Logger.Info("Showing Help screen via menu");
            ClearStorePages();
            App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new ContactsPage());
            App.MasterDetailPage.IsPresented = false;
        }

        void DocumentsAction(object o, EventArgs e)
        {
            Logger.Info("Showing Documents screen via menu");
            ClearStorePages();
            // The page to show comes from the shared AppData instance rather than being created
            // new here.
            App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(AppData.GetInstance().ShowMainPage());
            App.MasterDetailPage.IsPresented = false;
        }
    }
}
