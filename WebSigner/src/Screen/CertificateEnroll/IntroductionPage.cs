/*
 * Shows the first screen of certificate enrollment: two centered text labels and a green tile that
 * starts a QR scan when tapped. The constructor builds every view once but places none of them, so
 * the grid stays empty until OnSizeAllocated fills its rows, columns and children for one of four
 * layouts, picked by device idiom and orientation. Tapping the tile checks camera permission and
 * pushes a scanner page. A scan result is parsed into a QrCode, its Version is checked against
 * SignalRClient.Version, and this page is then replaced by CertEnrollPage. Errors are logged and
 * shown as alert dialogs.
 */
using FFImageLoading.Forms;
using System;
using System.Text.Json;
using WebSigner.Exceptions;
using WebSigner.SignalR;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Forms;

namespace WebSigner.Screen.CertificateEnroll
{
    public class IntroductionPage : DefaultContentPage
    {
        /// <summary>
        /// The views are kept in fields so that OnSizeAllocated can place them in new grid cells
        /// each time the layout is rebuilt.
        /// </summary>
        private readonly StackLayout _labelStack;
        private readonly Frame _signQrBackBox;
        /// <summary>
        /// A transparent box that holds the tap recognizer. Each layout adds it last, over the same
        /// cells as the tile, so it sits on top and takes taps on the image and label too.
        /// </summary>
        private readonly BoxView _signQrBox;
        private readonly CachedImage _signQrImg;
        private readonly Label _signQrLabel;
        private readonly Grid _grid;

        public IntroductionPage()
        {
            Title = LocalizationResources.CertEnrollIntoductionTitle;

            // The larger size on tablets is used only by the tile label; the two intro labels keep
            // commonTextSize.
            var labelSize = sizeMediumLabel;
            if (Device.Idiom == TargetIdiom.Tablet) labelSize = sizeLargeLabel;

            var introLabel = new Label
            {
                Text = LocalizationResources.CertEnrollIntroductionText,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // SetOnAppTheme picks the first color in the light theme and the second in the dark
            // theme, and switches when the system theme changes.
            introLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            var continueLabel = new Label
            {
                Text = LocalizationResources.CertEnrollContinueText,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            continueLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _labelStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 2 * spacingSize
            };
            _labelStack.Children.Add(introLabel);
            _labelStack.Children.Add(continueLabel);

            _signQrBackBox = new Frame
            {
                Style = AppStyles.MainTilesGreenBackgroundStyle
            };

            _signQrBox = new BoxView
            {
                BackgroundColor = Color.Transparent
            };

            // Only the transparent box gets the recognizer; the frame, image and label underneath
            // have none.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += QrButtonClicked;
            _signQrBox.GestureRecognizers.Add(tapGestureRecognizer);

            _signQrImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 15),
            };

            _signQrLabel = new Label
            {
                Text = LocalizationResources.CertEnrollContinueBtn,
                TextColor = AppColors.WhiteColor,
                FontSize = labelSize,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalTextAlignment=TextAlignment.Start,
                HorizontalOptions=LayoutOptions.StartAndExpand                
            };

            // No rows, columns or children are set here; OnSizeAllocated defines them once a size
            // is known.
            _grid = new Grid
            {
                RowSpacing = 2 * spacingSize,
                Padding = commonMargin
            };

            Content = _grid;
        }

        /// <summary>
        /// Runs on each tap of the tile. Each tap builds a new ScannerPage with its own handler.
        /// </summary>
        private async void QrButtonClicked(object sender, EventArgs e)
        {
            // Declared outside the permission branch so the scan callback's finally block can
            // capture it and remove that same page.
            ScannerPage scanner;
            if (await AppUtils.CheckCameraPermissions())
            {
                scanner = new ScannerPage(LocalizationResources.CertEnrollTitle, LocalizationResources.CertEnrollQrText);
                // The scan callback may arrive off the UI thread, so all work that shows dialogs
                // or changes navigation is posted to the main thread.
                scanner.OnScanResult += (result) =>
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            // The loading indicator is shown before the empty check. An empty or
                            // null result still reaches finally, which hides the indicator and
                            // closes the scanner without showing an error.
                            Dialogs.ShowLoading(LocalizationResources.LoadingAnalyzeScan);

                            if (result == null || string.IsNullOrEmpty(result.Text))
                            {
                                return;
                            }

                            // The unescaped text is used only for the debug log. QrCode receives
                            // the raw scanned text.
                            var code = Uri.UnescapeDataString(result.Text);
                            Logger.Debug("Scanned code = " + code);
                            // A JsonException raised while the code is handled is caught below and
                            // shown as the bad-QR message, not as its own text.
                            var qrCode = new QrCode(result.Text);

                            //kontrola kompatibility signalR klienta a servera
                            if (qrCode.Version != SignalRClient.Version)
                            {
                                // A version mismatch is turned into a WebSignerException, so the
                                // first catch shows the localized wrong-version message to the
                                // user.
                                Logger.Error("Wrong internal version of signalR protocol");
                                throw new WebSignerException(LocalizationResources.CertEnrollErrorWrongVersion);
                            }

                            // On success, this intro page is removed after the push, and finally
                            // also removes the scanner, so the enrollment page stays in the stack
                            // without the pages that led to it.
                            await App.MasterDetailPage.Detail.Navigation.PushAsync(new CertEnrollPage(qrCode));
                            //vymazem z navigation stacku predchadzajucu stranku, ak by ju users skusil otvorit pomocou tlacidiel operacneho systemu
                            App.MasterDetailPage.Detail.Navigation.RemovePage(this);
                        }
                        catch (WebSignerException ex)
                        {
                            // WebSignerException is caught first, and its own message is shown in
                            // the alert.
                            Logger.Error("WebSigner Error: " + ex.Message, ex);
                            await Dialogs.ShowAlert(
                                LocalizationResources.ErrorDialogTitle,
                                ex.Message);
                        }
                        catch (JsonException ex)
                        {
                            Logger.Error("json reader exception Error: " + ex.Message, ex);
                            await Dialogs.ShowAlert(
                                LocalizationResources.ErrorDialogTitle,
                                LocalizationResources.CertEnrollErrorBadQrCode);
                        }
                        catch (Exception ex)
                        {
                            // Any other exception shows the generic connection-error text,
                            // whatever its actual cause.
                            Logger.Error("SignalRClient Error: " + ex.Message, ex);
                            await Dialogs.ShowAlert(
                                LocalizationResources.ErrorDialogTitle,
                                LocalizationResources.CertEnrollErrorConnection);
                        }
                        finally
                        {
                            // Runs on success, failure and empty scans alike, so the scanner page
                            // is closed after every result it delivers.
                            Dialogs.HideLoading();
                            App.MasterDetailPage.Detail.Navigation.RemovePage(scanner);
                        }
                    });
                };
                // The handler is attached before the push, so the first result the scanner reports
                // is handled.
                await App.MasterDetailPage.Detail.Navigation.PushAsync(scanner);
            }
            else
            {
                // If camera permission is missing, the user can open the system settings or
                // cancel. Either way, no scanner is shown.
                if (await Dialogs.ShowConfirm(LocalizationResources.AccessToCameraTitle,
                                      LocalizationResources.ErrorAccessToCamera,
                                      LocalizationResources.BtnOpenSettings,
                                      LocalizationResources.BtnCancelDialog))
                    await AppUtils.OpenSystemSettings();
            }
        }

        /// <summary>
        /// The last size handled. Both start at 0, so the first real allocation always builds a
        /// layout. Later calls with an unchanged size, for example 768 by 1024 twice, skip the
        /// rebuild.
        /// </summary>
        double width = 0, height = 0;

        protected override void OnSizeAllocated(double width, double height)
        {
            // The base call runs on every allocation, even when the layout below is not rebuilt.
            base.OnSizeAllocated(width, height);

            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;

                // Tablet in portrait. The columns are 2:1:1:4:2, ten parts in all. The tile spans
                // columns 1 to 3, which is 6/10 of the width; inside it the icon gets 1/10 and the
                // label 4/10. The rows are 4:1:2, so the tile row gets 1/7 of the height left
                // after the 40-unit spacing.
                if (Device.Idiom == TargetIdiom.Tablet && height > width)
                {
                    _grid.RowSpacing = 40;
                    // Definitions are cleared so that the rows and columns added below replace the
                    // previous layout instead of adding to it.
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(4, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(2, GridUnitType.Star),
                    });

                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(2, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(4, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(2, GridUnitType.Star),
                    });

                    // The intro text fills the top row across all five columns. The bottom row
                    // stays empty and works as spacing below the tile.
                    _grid.Children.Add(_labelStack, 0, 0);
                    Grid.SetColumnSpan(_labelStack, 5);

                    // The green frame spans the same three columns as the tap box added later. The
                    // icon and label sit in columns 2 and 3, inside the frame.
                    _grid.Children.Add(_signQrBackBox, 1, 1);
                    Grid.SetColumnSpan(_signQrBackBox, 3);

                    _grid.Children.Add(_signQrImg, 2, 1);
                    // Tablet layouts use the tablet icon files, with a separate file for the dark
                    // theme.
                    _signQrImg.SetOnAppTheme(CachedImage.SourceProperty, "mobile_kc_icon_qrcode_tablet.png", "mobile_kc_icon_qrcode_tablet_dark.png");
                    _grid.Children.Add(_signQrLabel, 3, 1);

                    // Added last so it is drawn above the frame, icon and label in the same cells.
                    _grid.Children.Add(_signQrBox, 1, 1);
                    Grid.SetColumnSpan(_signQrBox, 3);
                }
                else if (Device.Idiom == TargetIdiom.Tablet && width > height)
                {
                    _grid.RowSpacing = 40;
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(3, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(2, GridUnitType.Star),
                    });

                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(2, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(4, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(2, GridUnitType.Star),
                    });

                    _grid.Children.Add(_labelStack, 0, 0);
                    Grid.SetColumnSpan(_labelStack, 5);

                    _grid.Children.Add(_signQrBackBox, 1, 1);
                    Grid.SetColumnSpan(_signQrBackBox, 3);

                    _grid.Children.Add(_signQrImg, 2, 1);
                    _signQrImg.SetOnAppTheme(CachedImage.SourceProperty, "mobile_kc_icon_qrcode_tablet.png", "mobile_kc_icon_qrcode_tablet_dark.png");
                    _grid.Children.Add(_signQrLabel, 3, 1);

                    _grid.Children.Add(_signQrBox, 1, 1);
                    Grid.SetColumnSpan(_signQrBox, 3);
                }
                else if (width > height)
                {
                    // Non-tablet in landscape, with 20-unit spacing. The rows are 3:1:1, so the
                    // tile row gets 1/5 of the remaining height, and the phone icon files are
                    // used.
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowSpacing = 20;

                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(3, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star),
                    });

                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(2, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(4, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(2, GridUnitType.Star),
                    });

                    _grid.Children.Add(_labelStack, 0, 0);
                    Grid.SetColumnSpan(_labelStack, 5);

                    _grid.Children.Add(_signQrBackBox, 1, 1);
                    Grid.SetColumnSpan(_signQrBackBox, 3);

                    _grid.Children.Add(_signQrImg, 2, 1);
                    _signQrImg.SetOnAppTheme(CachedImage.SourceProperty, "mobile_kc_icon_qrcode.png", "mobile_kc_icon_qrcode_dark.png");
                    _grid.Children.Add(_signQrLabel, 3, 1);

                    _grid.Children.Add(_signQrBox, 1, 1);
                    Grid.SetColumnSpan(_signQrBox, 3);
                }
                else
                {
                    // Used for phones in portrait, and for any device whose width equals its
                    // height, including a tablet. Neither tablet branch matches a square size, and
                    // width > height is false.
                    _grid.ColumnDefinitions.Clear();
                    _grid.RowDefinitions.Clear();

                    _grid.RowSpacing = 20;

                    // The rows are 4:1:3, giving the tile 1/8 of the height. The larger empty
                    // bottom row pushes the tile up toward the text.
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(4, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(3, GridUnitType.Star),
                    });

                    // Only three columns here, 1:1:4. The tile spans the full width from column 0,
                    // the icon takes 1/6 and the label 4/6, with no outer margin columns.
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    });
                    _grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(4, GridUnitType.Star),
                    });

                    _grid.Children.Add(_labelStack, 0, 0);
                    Grid.SetColumnSpan(_labelStack, 3);

                    _grid.Children.Add(_signQrBackBox, 0, 1);
                    Grid.SetColumnSpan(_signQrBackBox, 3);

                    _grid.Children.Add(_signQrImg, 1, 1);
                    _signQrImg.SetOnAppTheme(CachedImage.SourceProperty, "mobile_kc_icon_qrcode.png", "mobile_kc_icon_qrcode_dark.png");
                    _grid.Children.Add(_signQrLabel, 2, 1);

                    _grid.Children.Add(_signQrBox, 0, 1);
                    Grid.SetColumnSpan(_signQrBox, 3);
                }
            }           
        }

    }
}
