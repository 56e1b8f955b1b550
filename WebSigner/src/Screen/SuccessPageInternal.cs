/*
 * Shows the signing confirmation for signing started inside the app, with an OK button that leaves
 * the screen. The constructor builds the views and picks the prompt text from the current signing
 * scenario in AppData. It puts the content grid and the button into the same single cell of an
 * outer grid. A picture and a cover box are created only when the device idiom is tablet.
 * OnSizeAllocated rebuilds the content grid on each size change, with separate landscape and
 * portrait arrangements for tablets and for other devices, and the grid stays empty until the
 * first allocation.
 */
using System;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using WebSigner.View;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    public class SuccessPageInternal : DefaultContentPage
    {
        readonly Label _messageSuccess;
        readonly Label _messageNavigateBack;
        readonly BoxView _borderToSuccessMessage;
        readonly CachedImage _imgSuccess;
        readonly Grid _mainLayout;
        /// <summary>
        /// Its handler resets navigation to the home screen and may then send the user on through
        /// the return URL stored in AppData.
        /// </summary>
        readonly FaButton _btnDone;
        /// <summary>
        /// Stays null unless the device idiom is tablet, and is used only inside the tablet branch
        /// of OnSizeAllocated.
        /// </summary>
        readonly CachedImage _imgNavigateBack;
        /// <summary>
        /// Also created only on tablets. It is placed in the same cell as the picture, above it.
        /// </summary>
        readonly BoxView _boxCover;
        /// <summary>
        /// Last allocated size, starting at 0. OnSizeAllocated compares against it to skip
        /// rebuilding when the size has not changed.
        /// </summary>
        double height;
        double width;

        public SuccessPageInternal()
        {
            Logger.Info("Entered Success internal page");
            Title = WebSignerResources.LocalizationResources.ApplicationTitle;

            _messageSuccess = new Label
            {
                Text = WebSignerResources.LocalizationResources.MsgDocumentSigned,
                FontSize = sizeMediumLabel,
                FontAttributes = FontAttributes.Bold,
                TextColor = AppColors.WhiteColor,
                Margin = new Thickness(0, 10, 10, 10),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            // The text is chosen once, from AppData's SigningScenario. QrCode gets its own
            // message, and every other scenario gets the internal-portal one.
            _messageNavigateBack = new Label
            {
                Text = AppData.GetInstance().SigningScenario == SigningScenario.QrCode ? WebSignerResources.LocalizationResources.MsgNavigateBackAfterQrSign : WebSignerResources.LocalizationResources.MsgNavigateBackInternalPortal,
                FontSize = sizeMediumLabel,
                Margin = new Thickness(10, 10, 10, 10),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            _messageNavigateBack.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
            _imgSuccess = new CachedImage
            {
                Source = "success_arrow.png",
                Margin = new Thickness(0, 10, 0, 10)
            };
            const int borderRadius = 10;
            _borderToSuccessMessage = new BoxView
            {
                BackgroundColor = AppColors.GreenColor,
                CornerRadius = borderRadius
            };
            _mainLayout = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                RowSpacing = 10,
                BackgroundColor = Color.Transparent
            };

            _btnDone = new FaButton(WebSignerResources.LocalizationResources.BtnOK, null, FaButtonTextAlignment.CenterLeft);
            _btnDone.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnDone.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            _btnDone.View.VerticalOptions = LayoutOptions.EndAndExpand;
            // Always replaces the detail page with a fresh navigation stack rooted at HomeScreen
            // and closes the side menu, then acts on the scenario. Any other scenario, or an empty
            // return URL, ends at the home screen.
            _btnDone.Clicked = async (s, e) =>
            {
                App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new HomeScreen());
                App.MasterDetailPage.IsPresented = false;
                var appData = AppData.GetInstance();
                if (appData.SigningScenario == SigningScenario.InternalPortal)
                {
                    // The return URL is copied to a local before AppData's fields are cleared, so
                    // PortalPage still receives it.
                    var returnUrl = appData.ReturnUrl;
                    if (!string.IsNullOrEmpty(returnUrl))
                    {
                        appData.CurrentPortalUrl = null;
                        appData.ReturnUrl = null;
                        // The portal page is pushed onto the new home stack, so going back from it
                        // lands on HomeScreen. ConfigureAwait(true) resumes on the captured
                        // context.
                        await App.MasterDetailPage.Detail.Navigation.PushAsync(new PortalPage(returnUrl)).ConfigureAwait(true);
                    }
                }
                else if (appData.SigningScenario == SigningScenario.ExternalApp && !string.IsNullOrEmpty(appData.ReturnUrl))
                {
                    // For ExternalApp, the return URL is opened through the system launcher and
                    // stays set in AppData.
                    await Launcher.OpenAsync(appData.ReturnUrl).ConfigureAwait(true);
                }
            };

            // A single 1* cell holds both the content grid and the button. The button's
            // EndAndExpand option keeps it at the bottom of that cell, while the centered content
            // grid shares the same space.
            var mainGrid = new Grid
            {
                RowSpacing = spacingSize,
                Padding = commonMargin,
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star)
                    }
                },
                ColumnDefinitions = {
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)

                    }
                }
            };
            mainGrid.Children.Add(_mainLayout, 0, 0);
            mainGrid.Children.Add(_btnDone.View, 0, 0);

            // Tablet-only views; on other idioms both fields stay null.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                _imgNavigateBack = new CachedImage
                {
                    Source = "success_back.png",
                    Margin = new Thickness(10, 10, 10, 10)
                };

                _boxCover = new BoxView
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };
                // The background switches between AppStyles' light and dark background colors as
                // the app theme changes.
                _boxCover.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.CommonBackgroundColor, AppStyles.CommonDarkBackgroundColor);
            }

            Content = mainGrid;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Rebuilds only when the size changed. A square size goes to the portrait branches,
            // because they test width > height.
            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;
                // Definitions and shared views are cleared first so each pass starts from an empty
                // grid and no view is added twice.
                _mainLayout.ColumnDefinitions.Clear();
                _mainLayout.RowDefinitions.Clear();

                _mainLayout.Children.Remove(_messageSuccess);
                _mainLayout.Children.Remove(_messageNavigateBack);
                _mainLayout.Children.Remove(_borderToSuccessMessage);
                _mainLayout.Children.Remove(_imgSuccess);

                // The tablet views are removed only here because they are null on other idioms.
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    _mainLayout.Children.Remove(_imgNavigateBack);
                    _mainLayout.Children.Remove(_boxCover);

                    if (width > height)
                    {
                        // Tablet landscape uses columns 2:9 and rows 2:4, so the band takes 2 of 6
                        // shares of height and the lower row takes the other 4.
                        _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                        _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9, GridUnitType.Star) });
                        _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                        _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                        _mainLayout.Children.Add(_borderToSuccessMessage, 0, 0);
                        Grid.SetColumnSpan(_borderToSuccessMessage, 2);
                        _mainLayout.Children.Add(_imgSuccess, 0, 0);
                        _mainLayout.Children.Add(_messageSuccess, 1, 0);

                        // The picture, cover and prompt share row 1 in that order, and later
                        // children draw over earlier ones. So the cover, whose background fills
                        // the cell, lies above the picture, and the prompt shows on top of both.
                        _mainLayout.Children.Add(_imgNavigateBack, 0, 1);
                        Grid.SetColumnSpan(_imgNavigateBack, 2);
                        _mainLayout.Children.Add(_boxCover, 0, 1);
                        Grid.SetColumnSpan(_boxCover, 2);
                        _mainLayout.Children.Add(_messageNavigateBack, 0, 1);
                        Grid.SetColumnSpan(_messageNavigateBack, 2);
                    }
                    else
                    {
                        // Tablet portrait uses rows 2:4:6, out of 12 shares. The prompt takes row
                        // 1, and the picture with its cover takes the larger row 2.
                        _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                        _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                        _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Star) });
                        _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                        _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                        _mainLayout.Children.Add(_borderToSuccessMessage, 0, 0);
                        Grid.SetColumnSpan(_borderToSuccessMessage, 2);
                        _mainLayout.Children.Add(_imgSuccess, 0, 0);
                        _mainLayout.Children.Add(_messageSuccess, 1, 0);

                        _mainLayout.Children.Add(_imgNavigateBack, 0, 2);
                        Grid.SetColumnSpan(_imgNavigateBack, 2);
                        _mainLayout.Children.Add(_boxCover, 0, 2);
                        Grid.SetColumnSpan(_boxCover, 2);

                        _mainLayout.Children.Add(_messageNavigateBack, 0, 1);
                        Grid.SetColumnSpan(_messageNavigateBack, 2);
                    }
                    // Returning here keeps the non-tablet layout below from being applied on top
                    // of the tablet one.
                    return;
                }

                _mainLayout.Children.Remove(_btnDone.View);

                // Other idioms show no picture. Landscape uses three equal rows of 2 shares, with
                // the band in row 0 and the prompt in row 1, which leaves row 2 with no view but a
                // third of the height.
                if (width > height)
                {
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9, GridUnitType.Star) });
                    _mainLayout.Children.Add(_borderToSuccessMessage, 0, 0);
                    Grid.SetColumnSpan(_borderToSuccessMessage, 2);
                    _mainLayout.Children.Add(_imgSuccess, 0, 0);
                    _mainLayout.Children.Add(_messageSuccess, 1, 0);
                    _mainLayout.Children.Add(_messageNavigateBack, 0, 1);
                    Grid.SetColumnSpan(_messageNavigateBack, 2);
                }
                else
                {
                    // Portrait keeps the 2:4:6 rows. The prompt fills row 1, and row 2, which is
                    // half of the 12 shares, holds no view.
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.Children.Add(_borderToSuccessMessage, 0, 0);
                    Grid.SetColumnSpan(_borderToSuccessMessage, 2);
                    _mainLayout.Children.Add(_imgSuccess, 0, 0);
                    _mainLayout.Children.Add(_messageSuccess, 1, 0);

                    _mainLayout.Children.Add(_messageNavigateBack, 0, 1);
                    Grid.SetColumnSpan(_messageNavigateBack, 2);
                }
            }
        }
    }
}
