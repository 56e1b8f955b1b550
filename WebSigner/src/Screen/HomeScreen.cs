/*
 * Builds the app's home page: a hero image, a help text and three tappable tiles that open the
 * portal, scan a signing QR code, or start certificate enrollment. The constructor creates every
 * view once through InitializeViews and shows any pending start-up error, but no view is placed in
 * the grid there. OnSizeAllocated places them each time the page size changes, picking one of four
 * grid layouts by device idiom (tablet or phone) and orientation. The QR tile's handler checks
 * camera permission, pushes a scanner page, and on a scan that contains the app scheme parses the
 * link and replaces the detail page with a signing page chosen by the parsed protocol. All
 * navigation goes through App.MasterDetailPage.Detail, and shared state is read from and written
 * to the AppData singleton.
 */
using System;
using FFImageLoading.Forms;
using WebSigner.QesPortalProxyClient.Protocols;
using WebSigner.Screen.CertificateEnroll;
using WebSigner.View;
using Xamarin.Forms;
using ZXing;
using static WebSigner.App;
using WebSigner.Exceptions;
using NLog;

namespace WebSigner.Screen
{
    /// <summary>
    /// Each tile is built from four views stacked in one grid cell area: a themed Frame as
    /// background, an image, a label, and a transparent BoxView that carries the tap recognizer.
    /// </summary>
    public class HomeScreen : DefaultContentPage
    {
        /// <summary>
        /// Singleton taken in the constructor; the page reads CurrentPortalUrl from it at tap time
        /// and clears its start-up flags and error message.
        /// </summary>
        public readonly AppData _appData;

        /// <summary>
        /// Root grid; its row and column definitions are rebuilt on every size change, so anything
        /// set on them elsewhere is overwritten.
        /// </summary>
        private Grid _mainLayout;        
        private Label _labelHelp;
        /// <summary>
        /// Tile background. The tablet layouts give it a row span of 2 so it covers both the image
        /// row and the label row; the portrait phone layout gives it a column span of 3 instead.
        /// </summary>
        private Frame _portalBackBox;        
        /// <summary>
        /// Transparent overlay that receives taps for the whole portal tile; it is added to the
        /// grid after the image and label so it sits on top of them.
        /// </summary>
        private BoxView _portalBox;
        private Label _portalLabel;
        private CachedImage _portalImg;
        private Frame _signQrBackBox;
        private BoxView _signQrBox;
        private Label _signQrLabel;
        private CachedImage _signQrImg;
        private Frame _certEnrollBackBox;
        private BoxView _certEnrollBox;
        private Label _certEnrollLabel;
        private CachedImage _certEnrollImg;
        private CachedImage _mainImg;
        
        /// <summary>
        /// Last size handled by OnSizeAllocated. Both start at 0, so the first real allocation
        /// always differs and triggers a layout pass; repeated calls with the same size do nothing.
        /// </summary>
        private double height, width;

        /// <summary>
        /// Runs InitializeViews before touching AppData flags, so every field referenced later by
        /// OnSizeAllocated already exists when the first size allocation arrives.
        /// </summary>
        public HomeScreen()
        {
            Logger.Info("Constructing HomeScreen");

            _appData = AppData.GetInstance();

            InitializeViews();

            // The flag is only reset to false here; no other action is taken on it in this page.
            if (_appData.OpenKeypointGridSettings)
            {
                _appData.OpenKeypointGridSettings = false;                                               
            }

            // Both null and empty messages are skipped, so clearing the message to null after
            // display keeps later HomeScreen instances from showing it again.
            if (!string.IsNullOrEmpty(_appData.InitializationErrorMessage))
            {
                // Posted to the main thread queue rather than awaited in the constructor, so the
                // alert appears after the page is built; the message is cleared only after the
                // user dismisses the alert.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Dialogs.ShowAlert(WebSignerResources.LocalizationResources.ErrorDialogTitle, 
                        _appData.InitializationErrorMessage);
                    _appData.InitializationErrorMessage = null;
                });
            }
            
        }
        
        /// <summary>
        /// Async void because it is wired directly to TapGestureRecognizer.Tapped; exceptions
        /// inside the scan callback are caught there, but ones thrown by the permission check or
        /// navigation here are not.
        /// </summary>
        private async void QrButtonClicked(object sender, EventArgs e)
        {
            Logger.Info("Entered QrButtonClicked to scan data to sign");
            // When permission is granted the scanner page is pushed onto the detail navigation
            // stack; otherwise the user is offered a shortcut to the system settings.
            if (await AppUtils.CheckCameraPermissions())
            {                
                var scannerPage = new ScannerPage(WebSignerResources.LocalizationResources.ScannerPageTitle,
                                          WebSignerResources.LocalizationResources.ScanQrText);
                // The handler is attached before the page is pushed so no scan result can arrive
                // without a subscriber.
                scannerPage.OnScanResult += (result) =>
                {
                    // Scan results can arrive off the UI thread, so all dialog and navigation work
                    // is marshalled to the main thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            // The loading overlay is shown before the result is checked; the
                            // finally block hides it on every path, including a null or empty
                            // result, which leaves the scanner page open.
                            Dialogs.ShowLoading(WebSignerResources.LocalizationResources.LoadingAnalyzeScan);
                            if (result != null && !String.IsNullOrEmpty(result.Text))
                            {
                                // The scanner page is popped before the text is validated, so a
                                // rejected code returns the user to this page with the error alert
                                // rather than to the scanner.
                                await App.MasterDetailPage.Detail.Navigation.PopAsync();
                                String webSignerResultUrl = result.Text;
                                Logger.Debug("Scanned signature data result = " + webSignerResultUrl);
                                // A plain substring test: any text containing the app scheme
                                // anywhere passes. For example text without the scheme, such as a
                                // web address, throws the bad-QR-code exception, which the catch
                                // below turns into an alert.
                                if (webSignerResultUrl.Contains(App.AppSchemeApplication))
                                {
                                    // Percent-escapes are decoded before parsing, for example %2F
                                    // becomes / and %3D becomes =, so ParseApplicationLink
                                    // receives the link in readable form.
                                    webSignerResultUrl = Uri.UnescapeDataString(webSignerResultUrl);
                                    Logger.Debug("Scanned signature data link = " + webSignerResultUrl);
                                    // Parsing stores its results in the AppData singleton; the
                                    // protocol check on the next line reads them back from there,
                                    // so this call must come first.
                                    AppUtils.ParseApplicationLink(webSignerResultUrl,
                                        SigningScenario.QrCode);
                                    // Protocol2 routes to the multi-document page; every other
                                    // protocol value falls through to a new single SignPage.
                                    if (AppData.GetInstance().Protocol == Protocols.Protocol2)
                                    {           
                                        App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(MultiDocsSignPage.GetInstance(true));                             
                                    }
                                    else
                                    {
                                        App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SignPage());
                                    }
                                    // Closes the master (menu) pane so the new detail page is
                                    // visible at once.
                                    App.MasterDetailPage.IsPresented = false; 
                                } else {
                                    throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorBadQrCode);
                                }    
                            }            
                        }
                        catch (Exception ex)
                        {
                            // Any failure, whether a bad code, parse error or navigation error,
                            // ends here; the exception message itself is shown to the user as the
                            // alert text.
                            Logger.Error($"QR Scan signature data Error: {ex.Message}", ex);
                            await Dialogs.ShowAlert(WebSignerResources.LocalizationResources.ErrorDialogTitle, ex.Message);
                        }
                        finally {
                            // Runs after the alert has been awaited and dismissed, so the loading
                            // overlay stays hidden for the rest of the flow.
                            Dialogs.HideLoading();
                        }                        
                    });
                };
                // Pushed onto the current detail page's stack; the scan callback above pops it
                // again once a non-empty result arrives.
                await App.MasterDetailPage.Detail.Navigation.PushAsync(scannerPage);                
            } else {
                // ShowConfirm returns true only for the open-settings button; cancel leaves the
                // user on this page with nothing else done.
                if (await Dialogs.ShowConfirm(WebSignerResources.LocalizationResources.AccessToCameraTitle,
                    WebSignerResources.LocalizationResources.ErrorAccessToCamera,
                    WebSignerResources.LocalizationResources.BtnOpenSettings,
                    WebSignerResources.LocalizationResources.BtnCancelDialog))
                {                    
                    await AppUtils.OpenSystemSettings();
                }
            }
            
        }


        /// <summary>
        /// Creates and styles every view and the empty root grid, and attaches tap handlers; no
        /// child is added to the grid here because positions depend on size and are set in
        /// OnSizeAllocated.
        /// </summary>
        void InitializeViews()
        {
            Logger.Debug("Starting initializeViews");            
            // The tile label font size is the medium size on phones and the large size on tablets,
            // and is shared by all three tile labels.
            var greenTabletButtonLabelSize = sizeMediumLabel;
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                greenTabletButtonLabelSize = sizeLargeLabel;
            }

            this.Title = WebSignerResources.LocalizationResources.ApplicationTitle;


            // Help text shown above the tiles; wrapping and centering keep long localized text
            // inside its grid row.
            _labelHelp = new Label
            {                
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = WebSignerResources.LocalizationResources.HelpGuide,
                FontSize = commonTextSize            
            };
            _labelHelp.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, 
                AppStyles.CommonDarkTextColor);

            
            // SetOnAppTheme swaps between light and dark styles as the system theme changes,
            // without any code in this page reacting to it.
            _portalBackBox = new Frame { };
            _portalBackBox.SetOnAppTheme<Style>(StyleProperty, AppStyles.MainTilesBackgroundStyle, 
                AppStyles.MainTilesDarkBackgroundStyle);
            // Transparent so the Frame, image and label below it stay visible while this view
            // catches the taps.
            _portalBox = new BoxView { BackgroundColor = Color.Transparent };
            TapGestureRecognizer portalClick = new TapGestureRecognizer();
            // The portal URL is read from AppData on each tap, so a later change to
            // CurrentPortalUrl takes effect without rebuilding the page.
            portalClick.Tapped += async (s, e) =>
            {
                await App.MasterDetailPage.Detail.Navigation.PushAsync(new PortalPage(_appData.CurrentPortalUrl));
            };
            _portalBox.GestureRecognizers.Add(portalClick);
            
            // The image source is not set here; each layout branch in OnSizeAllocated assigns
            // either the tablet or the phone icon pair.
            _portalImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 15)
            };            
                
            _portalLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.ZepLinkButtonLabel,
                FontSize = greenTabletButtonLabelSize,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                FontAttributes = FontAttributes.Bold
            };
            _portalLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MainTitleTextColor, 
                AppStyles.MainTitleTextDarkColor);

            
            // The QR tile keeps one green style in both themes, unlike the other two tiles, so its
            // label uses a fixed white text color instead of a theme binding.
            _signQrBackBox = new Frame {
                Style = AppStyles.MainTilesGreenBackgroundStyle
            };
            _signQrBox = new BoxView { BackgroundColor = Color.Transparent };            
            TapGestureRecognizer qrClick = new TapGestureRecognizer();
            // Wired to the async handler above; the tap only starts the permission check and
            // scanner flow.
            qrClick.Tapped += QrButtonClicked;
            _signQrBox.GestureRecognizers.Add(qrClick);
            
            _signQrImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 15)
            };
            
            _signQrLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.SignQrBtn,
                TextColor = AppColors.WhiteColor,
                FontSize = greenTabletButtonLabelSize,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                FontAttributes = FontAttributes.Bold
            };
            
            _certEnrollBackBox = new Frame { };
            _certEnrollBackBox.SetOnAppTheme<Style>(StyleProperty, AppStyles.MainTilesBackgroundStyle,
                AppStyles.MainTilesDarkBackgroundStyle);
            _certEnrollBox = new BoxView { BackgroundColor = Color.Transparent };
            TapGestureRecognizer certEnrollClick = new TapGestureRecognizer();
            // The push is not awaited, so any error it raises is not observed by this handler.
            certEnrollClick.Tapped += (s, e) =>
            {
                App.MasterDetailPage.Detail.Navigation.PushAsync(new IntroductionPage());
            };
            _certEnrollBox.GestureRecognizers.Add(certEnrollClick);
            
            _certEnrollImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 15)
            };
            
            _certEnrollLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertEnrollBtn,
                FontSize = greenTabletButtonLabelSize,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                FontAttributes = FontAttributes.Bold
            };
            _certEnrollLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MainTitleTextColor, 
                AppStyles.MainTitleTextDarkColor);

            // Hero image used only in portrait layouts; the landscape branches remove it from the
            // grid.
            _mainImg = new CachedImage
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Aspect = Aspect.AspectFit
            };                     
            
            // Light and dark variants are bound once here and the image keeps them across layout
            // changes.
            _mainImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "WSM_home_light.png", 
                "WSM_home_dark.png");
            
            // The grid has no rows or columns yet; OnSizeAllocated defines them before it adds any
            // child.
            _mainLayout = new Grid
            {
                Padding = commonMargin,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent
            };

            // The grid is set as page content while still empty, so the page has a layout target
            // when the first size allocation arrives.
            this.Content = _mainLayout;

            Logger.Debug("End of initializeViews");
        }


        /// <summary>
        /// Lays out the page for the new size and re-places every view whenever width or height
        /// changes, for example on rotation.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            
            // Skips the layout work when the size is unchanged, because Xamarin.Forms can call
            // this many times with the same values.
            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;
                // Default tile label margin: 5 left and right, 10 below. The portrait tablet
                // branch overrides it with 20 below; the portrait phone branch uses its own margin
                // instead.
                Thickness pancardsMarg = new Thickness(5, 0, 5, 10);
                // Reset to 0 before branching; only the portrait tablet and portrait phone
                // branches raise it again.
                _mainLayout.RowSpacing = 0;

                // Branch order matters: the tablet checks come first, then any landscape device;
                // the final else covers phones in portrait and any size where width equals height.
                if (Device.Idiom == TargetIdiom.Tablet && height > width)
                {
                    // PORTRAIT TABLET
                    
                    _mainLayout.RowSpacing = 20;
                    _mainLayout.ColumnDefinitions.Clear();
                    _mainLayout.RowDefinitions.Clear();
                    // Portrait tablet rows by star weight 5:1:3:1:2: hero image, help text, tile
                    // image row, tile label row, bottom space. The label row is star on Android
                    // and Auto elsewhere, so on other platforms its height follows the label text.
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, Device.RuntimePlatform == Device.Android
                        ? GridUnitType.Star : GridUnitType.Auto) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    // Columns 1:4:4:4:1 give 14 star units: at 1400 units of width, before padding
                    // and spacing, the margins get 100 each and each tile column 400.
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    pancardsMarg = new Thickness(5, 0, 5, 20);
                    // Tiles start at row 2 and span rows 2 and 3; their labels sit in row 3 at the
                    // bottom of the tile.
                    var pancardsRow = 2;                    

                    // Spans all five columns so the hero image is centered across the full width.
                    _mainLayout.Children.Add(_mainImg, 0, 0);
                    Grid.SetColumnSpan(_mainImg, 5);
                    
                    _mainLayout.Children.Add(_labelHelp, 0, 1);
                    Grid.SetColumnSpan(_labelHelp, 5);

                    // Columns hold the portal tile in 1, certificate enrollment in 2 and QR
                    // signing in 3; the outer columns 0 and 4 stay empty as side margins.
                    _mainLayout.Children.Add(_portalBackBox, 1, pancardsRow);
                    Grid.SetRowSpan(_portalBackBox, 2);
                   
                    // Tablet icon pair; the phone portrait branch assigns smaller phone icons to
                    // the same image views.
                    _mainLayout.Children.Add(_portalImg, 1, pancardsRow);
                    _portalImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _portalImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _portalImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_portal_tablet.png",
                        "mobile_kc_icon_portal_tablet_dark.png");
                    
                    // EndAndExpand pushes the label to the bottom of its row in portrait, while
                    // the landscape branches use StartAndExpand to keep it just under the image.
                    _mainLayout.Children.Add(_portalLabel, 1, pancardsRow + 1);
                    _portalLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _portalLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _portalLabel.VerticalOptions = LayoutOptions.EndAndExpand;
                    _portalLabel.Margin = pancardsMarg;
                    
                    // Added last among the portal tile's views so it is topmost in the grid and
                    // catches taps on any part of the tile.
                    _mainLayout.Children.Add(_portalBox, 1, pancardsRow);
                    Grid.SetRowSpan(_portalBox, 2);

                    // The QR tile follows the same four-step order as the portal tile: background,
                    // image, label, then tap overlay.
                    _mainLayout.Children.Add(_signQrBackBox, 3, pancardsRow);
                    Grid.SetRowSpan(_signQrBackBox, 2);

                    _mainLayout.Children.Add(_signQrImg, 3, pancardsRow);
                    _signQrImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _signQrImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _signQrImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_qrcode_tablet.png",
                        "mobile_kc_icon_qrcode_tablet_dark.png");
                    
                    _mainLayout.Children.Add(_signQrLabel, 3, pancardsRow + 1);
                    _signQrLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _signQrLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _signQrLabel.VerticalOptions = LayoutOptions.EndAndExpand;
                    _signQrLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_signQrBox, 3, pancardsRow);
                    Grid.SetRowSpan(_signQrBox, 2);

                    // Same pattern for the certificate tile in the middle column; its image
                    // options are set after the source rather than before, with the same result.
                    _mainLayout.Children.Add(_certEnrollBackBox, 2, pancardsRow);
                    Grid.SetRowSpan(_certEnrollBackBox, 2);
                   
                    _mainLayout.Children.Add(_certEnrollImg, 2, pancardsRow);
                    
                    _certEnrollImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_cert_tablet.png",
                        "mobile_kc_icon_cert_tablet_dark.png");
                    
                    _certEnrollImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _mainLayout.Children.Add(_certEnrollLabel, 2, pancardsRow + 1);
                    _certEnrollLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _certEnrollLabel.VerticalOptions = LayoutOptions.EndAndExpand;
                    _certEnrollLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_certEnrollBox, 2, pancardsRow);
                    Grid.SetRowSpan(_certEnrollBox, 2);
                }
                else if (Device.Idiom == TargetIdiom.Tablet && width > height)
                {
                    // LANDSCAPE TABLET
                    
                    _mainLayout.ColumnDefinitions.Clear();
                    // Landscape tablet rows 4:4:2:3: help text, tile image row, tile label row
                    // (star on Android, Auto elsewhere), bottom space; there is no hero image row.
                    _mainLayout.RowDefinitions.Clear();
                    // Both tablet branches share the 1:4:4:4:1 column split and the same column
                    // per tile.
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, Device.RuntimePlatform == Device.Android
                        ? GridUnitType.Star : GridUnitType.Auto) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // Tiles start at row 1 here, one row higher than in portrait, because the hero
                    // image row is gone.
                    var pancardsRow = 1;                    
                    
                    // The hero image may still be in the grid from an earlier portrait pass; it is
                    // removed so it does not sit in a row that is now used by the help text.
                    if (_mainLayout.Children.Contains(_mainImg))
                    {
                        _mainLayout.Children.Remove(_mainImg);
                    }
                    
                    // The help text moves up to row 0, where the portrait layouts place the hero
                    // image.
                    _mainLayout.Children.Add(_labelHelp, 0, 0);
                    Grid.SetColumnSpan(_labelHelp, 5);

                    _mainLayout.Children.Add(_portalBackBox, 1, pancardsRow);
                    Grid.SetRowSpan(_portalBackBox, 2);
                   
                    _mainLayout.Children.Add(_portalImg, 1, pancardsRow);
                    _portalImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _portalImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _portalImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_portal_tablet.png",
                        "mobile_kc_icon_portal_tablet_dark.png");
                    
                    _mainLayout.Children.Add(_portalLabel, 1, pancardsRow + 1);
                    _portalLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _portalLabel.HorizontalTextAlignment = TextAlignment.Center;
                    // StartAndExpand keeps the label right under the icon, since the label row is
                    // short in landscape.
                    _portalLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _portalLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_portalBox, 1, pancardsRow);
                    Grid.SetRowSpan(_portalBox, 2);

                    _mainLayout.Children.Add(_signQrBackBox, 3, pancardsRow);
                    Grid.SetRowSpan(_signQrBackBox, 2);

                    _mainLayout.Children.Add(_signQrImg, 3, pancardsRow);
                    _signQrImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _signQrImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _signQrImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_qrcode_tablet.png",
                        "mobile_kc_icon_qrcode_tablet_dark.png");
                    
                    _mainLayout.Children.Add(_signQrLabel, 3, pancardsRow + 1);
                    _signQrLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _signQrLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _signQrLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _signQrLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_signQrBox, 3, pancardsRow);
                    Grid.SetRowSpan(_signQrBox, 2);

                    _mainLayout.Children.Add(_certEnrollBackBox, 2, pancardsRow);
                    Grid.SetRowSpan(_certEnrollBackBox, 2);
                   
                    _mainLayout.Children.Add(_certEnrollImg, 2, pancardsRow);

                    _certEnrollImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_cert_tablet.png",
                        "mobile_kc_icon_cert_tablet_dark.png");
                    
                    _certEnrollImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _mainLayout.Children.Add(_certEnrollLabel, 2, pancardsRow + 1);
                    _certEnrollLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _certEnrollLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _certEnrollLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_certEnrollBox, 2, pancardsRow);
                    Grid.SetRowSpan(_certEnrollBox, 2);
                }
                else if (width > height)
                {
                    // LANDSCAPE PHONE
                    
                    _mainLayout.ColumnDefinitions.Clear();
                    // Landscape phone rows: help text at 3 stars, tile image row at 4 stars, a
                    // label row, then a 1-star bottom band.
                    _mainLayout.RowDefinitions.Clear();
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        // On Android the label row has an absolute height of three times the
                        // medium label font size, so a medium font of 18 gives 54 units, room for
                        // about two wrapped lines of label text.
                        _mainLayout.RowDefinitions.Add(new RowDefinition
                        {
                            Height = new GridLength(Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * 3, 
                                GridUnitType.Absolute)
                        });                        
                    } 
                    else {
                        // On other platforms the label row is Auto, so it takes the height its
                        // labels need.
                        _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Auto) });
                    }
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var pancardsRow = 1;                    

                    if (_mainLayout.Children.Contains(_mainImg))
                    {
                        _mainLayout.Children.Remove(_mainImg);
                    }

                    // Clears any margin left by the portrait phone layout, which sets a 5-unit
                    // bottom margin on the help text.
                    _labelHelp.Margin = new Thickness(0);
                    _mainLayout.Children.Add(_labelHelp, 0, 0);
                    Grid.SetColumnSpan(_labelHelp, 5);

                    _mainLayout.Children.Add(_portalBackBox, 1, pancardsRow);
                    Grid.SetRowSpan(_portalBackBox, 2);
                   
                    _mainLayout.Children.Add(_portalImg, 1, pancardsRow);
                    _portalImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _portalImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _portalImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_portal_tablet.png",
                        "mobile_kc_icon_portal_tablet_dark.png");
                    
                    _mainLayout.Children.Add(_portalLabel, 1, pancardsRow + 1);
                    _portalLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _portalLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _portalLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _portalLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_portalBox, 1, pancardsRow);
                    Grid.SetRowSpan(_portalBox, 2);

                    _mainLayout.Children.Add(_signQrBackBox, 3, pancardsRow);
                    Grid.SetRowSpan(_signQrBackBox, 2);

                    _mainLayout.Children.Add(_signQrImg, 3, pancardsRow);
                    _signQrImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _signQrImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _signQrImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_qrcode_tablet.png",
                        "mobile_kc_icon_qrcode_tablet_dark.png");
                    
                    _mainLayout.Children.Add(_signQrLabel, 3, pancardsRow + 1);
                    _signQrLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _signQrLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _signQrLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _signQrLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_signQrBox, 3, pancardsRow);
                    Grid.SetRowSpan(_signQrBox, 2);

                    _mainLayout.Children.Add(_certEnrollBackBox, 2, pancardsRow);
                    Grid.SetRowSpan(_certEnrollBackBox, 2);
                   
                    _mainLayout.Children.Add(_certEnrollImg, 2, pancardsRow);

                    _certEnrollImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_cert_tablet.png",
                        "mobile_kc_icon_cert_tablet_dark.png");
                    
                    _certEnrollImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _mainLayout.Children.Add(_certEnrollLabel, 2, pancardsRow + 1);
                    _certEnrollLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _certEnrollLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _certEnrollLabel.Margin = pancardsMarg;
                    
                    _mainLayout.Children.Add(_certEnrollBox, 2, pancardsRow);
                    Grid.SetRowSpan(_certEnrollBox, 2);
                }
                else
                {
                    // PORTRAIT PHONE
                    
                    Thickness marg = new Thickness(10, 0, 0, 0);
                    // Portrait phone stacks the tiles vertically with 15 units between rows
                    // instead of placing them side by side.
                    _mainLayout.RowSpacing = 15;
                    _mainLayout.ColumnDefinitions.Clear();
                    _mainLayout.RowDefinitions.Clear();
                    // Rows 4:3:2:2:2: hero image, help text, then one row per tile (portal,
                    // certificate, QR from top to bottom).
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    // Columns 1:1:4: an empty left column, the icon column, then the wide label
                    // column; each tile background and overlay spans all three.
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

                    // Re-added here after a landscape pass has removed it, and placed at the top
                    // spanning all three columns.
                    _mainLayout.Children.Add(_mainImg, 0, 0);
                    Grid.SetColumnSpan(_mainImg, 3);

                    _labelHelp.Margin = new Thickness(0, 0, 0, 5);
                    _mainLayout.Children.Add(_labelHelp, 0, 1);
                    Grid.SetColumnSpan(_labelHelp, 3);

                    // Each tile occupies one row; the background spans all three columns rather
                    // than two rows as on tablets.
                    _mainLayout.Children.Add(_portalBackBox, 0, 2);
                    Grid.SetColumnSpan(_portalBackBox, 3);
                   
                    // Icon in the middle column with the phone-size icon pair.
                    _mainLayout.Children.Add(_portalImg, 1, 2);
                    _portalImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _portalImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _portalImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_portal.png", 
                        "mobile_kc_icon_portal_dark.png");
                    
                    // The label is left-aligned in the wide column with a 10-unit left margin so
                    // its text starts just after the icon.
                    _mainLayout.Children.Add(_portalLabel, 2, 2);
                    _portalLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
                    _portalLabel.HorizontalTextAlignment = TextAlignment.Start;
                    _portalLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                    _portalLabel.Margin = marg;
                    
                    // The overlay covers the whole row across all three columns and is added last
                    // so it is on top.
                    _mainLayout.Children.Add(_portalBox, 0, 2);
                    Grid.SetColumnSpan(_portalBox, 3);

                    // The QR tile goes to the bottom row 4 while certificate enrollment takes row
                    // 3, unlike the tablet layouts where the QR tile is in the rightmost column.
                    _mainLayout.Children.Add(_signQrBackBox, 0, 4);
                    Grid.SetColumnSpan(_signQrBackBox, 3);

                    _mainLayout.Children.Add(_signQrImg, 1, 4);
                    _signQrImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _signQrImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _signQrImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_qrcode.png",
                        "mobile_kc_icon_qrcode_dark.png");
                    
                    _mainLayout.Children.Add(_signQrLabel, 2, 4);
                    _signQrLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
                    _signQrLabel.HorizontalTextAlignment = TextAlignment.Start;
                    _signQrLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                    _signQrLabel.Margin = marg;
                    
                    _mainLayout.Children.Add(_signQrBox, 0, 4);
                    Grid.SetColumnSpan(_signQrBox, 3);

                    // The certificate tile fills row 3, between the portal and QR tiles.
                    _mainLayout.Children.Add(_certEnrollBackBox, 0, 3);
                    Grid.SetColumnSpan(_certEnrollBackBox, 3);
                   
                    _mainLayout.Children.Add(_certEnrollImg, 1, 3);

                    _certEnrollImg.SetOnAppTheme<string>(CachedImage.SourceProperty, "mobile_kc_icon_cert.png",
                        "mobile_kc_icon_cert_dark.png");
                    
                    _certEnrollImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollImg.VerticalOptions = LayoutOptions.CenterAndExpand;
                    
                    _mainLayout.Children.Add(_certEnrollLabel, 2, 3);
                    _certEnrollLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
                    _certEnrollLabel.HorizontalTextAlignment = TextAlignment.Start;
                    _certEnrollLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                    _certEnrollLabel.Margin = marg;
                    
                    _mainLayout.Children.Add(_certEnrollBox, 0, 3);
                    Grid.SetColumnSpan(_certEnrollBox, 3);
                }
            }
        }

    }
}
