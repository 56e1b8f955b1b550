/*
 * Runs certificate enrollment for a session taken from a scanned QrCode. It connects a
 * SignalRClient, lets the user choose a PIN, generates a key pair and sends its SPKAC, then reacts
 * to server pushes until a PKCS#12 file is stored or the flow fails. The constructor builds five
 * views up front, and every later step only swaps which one is the page Content. Push handlers
 * make that swap on the main thread. Fields carry state between steps: the private key from
 * generation and the certificate from the issued push are read later, and _certificateChecked
 * gates PFX creation. The expected order is connect, generate and send the request, receive the
 * issued certificate, then receive the confirmation status; most server error codes clear that
 * state and go back to the introduction page.
 */
using System;
using Xamarin.Forms;
using FFImageLoading.Forms;
using WebSignerResources;
using WebSigner.View;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using WebSigner.SignalR;
using Org.BouncyCastle.Crypto;
using WebSigner.CertificateEnroll;
using WebSigner.Exceptions;
using Org.BouncyCastle.Asn1.Mozilla;
using Xamarin.Essentials;
using Xamarin.CommunityToolkit.Extensions;

namespace WebSigner.Screen.CertificateEnroll
{
    /// <summary>
    /// Page for one enrollment session. It is left either by the done button popping it or by
    /// ReturnOnIntroPage replacing it with the introduction page.
    /// </summary>
    public class CertEnrollPage : DefaultContentPage
    {

        /// <summary>
        /// First view shown. Its generate button starts key generation.
        /// </summary>
        private readonly ScrollView _passwordStack;
        /// <summary>
        /// The confirm entry is only compared with _passwordEntry. Only _passwordEntry's text
        /// becomes the PFX password.
        /// </summary>
        private readonly PasswordInput _passwordConfirmEntry;
        private readonly PasswordInput _passwordEntry;

        /// <summary>
        /// Shown after the SPKAC is sent. _labelHash receives the formatted key hash.
        /// </summary>
        private readonly ScrollView _hashStack;
        private readonly Label _labelHash;

        /// <summary>
        /// Shown while the server issues the certificate. Both the start-issuing push and the
        /// issued-certificate push switch to it.
        /// </summary>
        private readonly ScrollView _signConfirmationStack;

        /// <summary>
        /// End views: _goodEndStack after a PFX is written, _badEndStack after a failed
        /// confirmation or a PFX error.
        /// </summary>
        private readonly ScrollView _goodEndStack;
        private readonly ScrollView _badEndStack;

        /// <summary>
        /// Minimum PIN length checked in GenerateButtonClicked and inserted into the short-password
        /// message.
        /// </summary>
        private const int minPasswordLenght = 6;

        /// <summary>
        /// Set only after the issued certificate passes the check against the private key. A
        /// confirmation push that arrives without it ends on the failure view.
        /// </summary>
        bool _certificateChecked = false;

        /// <summary>
        /// Issued certificate bytes, kept from the issued-certificate push until CreatePfxFile
        /// writes them into the PKCS#12 file and settings.
        /// </summary>
        private byte[] _certificate;

        /// <summary>
        /// Assigned only after StartAsync succeeds and the handlers are attached. Null means the
        /// connection has not started yet, its start failed, or an error cleared it.
        /// </summary>
        private SignalRClient _signalRClient;

        /// <summary>
        /// Private key from the latest generation. Both the certificate check and the PFX build
        /// need it.
        /// </summary>
        private AsymmetricKeyParameter _certEnrollPrivateKey;

        /// <summary>
        /// Signed public key and challenge. Its DER encoding is sent as the enrollment request.
        /// </summary>
        private SignedPublicKeyAndChallenge _certEnrollSpkac;

        /// <summary>
        /// Cancelled in SignalRClient_OnEnrollError for every code that leads back to the
        /// introduction page, and never reset. A generation in progress then stops before sending,
        /// and later clicks skip generation entirely.
        /// </summary>
        private readonly CancellationTokenSource _genCancelToken = new CancellationTokenSource();

        public CertEnrollPage(QrCode qr)
        {
            Title = LocalizationResources.CertEnrollGenerateKeysTitle;
            string imageSource = "mobile_KC.png";

            // Tablets get a separate image for the confirmation view.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                imageSource = "mobile_KC_tablet.png";
            }

            var topMargin = new Thickness { Bottom = spacingSize };
            var bottomMargin = new Thickness { Bottom = AppStyles.CommonSpacing };
            var passwordInfo_label = new Label
            {
                Text = LocalizationResources.CertEnrollPinText,
                FontSize = commonTextSize,
                Margin = topMargin,
            };
            passwordInfo_label.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            var password_label = new Label
            {
                Text = LocalizationResources.CertEnrollPin,
                Margin = bottomMargin,
                FontSize = sizeMediumLabel,
            };
            password_label.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _passwordEntry = new PasswordInput
            {
                Keyboard = Keyboard.Text,
                Placeholder = LocalizationResources.CertEnrollPinPlaceholder
            };
            _passwordEntry.PasswordEntry.SetOnAppTheme(Entry.TextColorProperty, AppStyles.EditBoxTextColor, AppStyles.EditBoxTextDarkColor);
            _passwordEntry.PasswordEntry.SetOnAppTheme(Entry.PlaceholderColorProperty, AppStyles.CommonPlaceholderColor, AppStyles.CommonDarkPlaceholderColor);
            if (Device.RuntimePlatform == Device.iOS)
            {
                _passwordEntry.PasswordEntry.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.EditBoxBackgroundColor, AppStyles.EditBoxBackgroundDarkColor);
            }
            _passwordEntry.View.Margin = topMargin;

            var confirmPassword_label = new Label
            {
                Text = LocalizationResources.CertEnrollConfirmPin,
                Margin = bottomMargin,
                FontSize = sizeMediumLabel,
            };
            confirmPassword_label.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _passwordConfirmEntry = new PasswordInput
            {
                Keyboard = Keyboard.Text,
                Placeholder = LocalizationResources.CertEnrollConfirmPinPlaceholder
            };
            _passwordConfirmEntry.PasswordEntry.SetOnAppTheme(Entry.TextColorProperty, AppStyles.EditBoxTextColor, AppStyles.EditBoxTextDarkColor);
            _passwordConfirmEntry.PasswordEntry.SetOnAppTheme(Entry.PlaceholderColorProperty, AppStyles.CommonPlaceholderColor, AppStyles.CommonDarkPlaceholderColor);
            if (Device.RuntimePlatform == Device.iOS)
            {
                _passwordConfirmEntry.PasswordEntry.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.EditBoxBackgroundColor, AppStyles.EditBoxBackgroundDarkColor);
            }
            _passwordConfirmEntry.View.Margin = topMargin;

            var formattedStringInfo = new FormattedString();
            formattedStringInfo.Spans.Add(new Span
            {
                Text = AppStyles.FaInfoCircle + " ",
                FontFamily = AppStyles.FontAwesome,
                FontSize = commonTextSize,
                TextColor = AppColors.BlueGrayColor
            });
            var infoText = new Span
            {
                Text = LocalizationResources.CertEnrollGenerateWarning,
                FontSize = commonTextSize,
            };
            infoText.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
            formattedStringInfo.Spans.Add(infoText);
            var generateInfo_label = new Label
            {
                FormattedText = formattedStringInfo,
                Margin = topMargin
            };

            var generateButton = new FaButton(LocalizationResources.CertEnrollGenerateBtn);
            generateButton.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            generateButton.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            generateButton.Clicked = GenerateButtonClicked;

            // The PasswordInput wrappers contribute their View to the layout, not the entry
            // itself.
            _passwordStack = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = commonMargin,
                    Spacing = 0,
                    Children = {
                        passwordInfo_label,
                        password_label,
                        _passwordEntry.View,
                        confirmPassword_label,
                        _passwordConfirmEntry.View,
                        generateInfo_label,
                        generateButton.View
                    }
                }
            };



            var hash_label = new Label
            {
                Text = LocalizationResources.CertEnrollHashText,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Start
            };
            hash_label.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
            var hashBackgroundBox = new BoxView
            {
                BackgroundColor = AppColors.LightGrayColor,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            _labelHash = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(spacingSize),
                BackgroundColor = Color.Transparent,
                TextColor = AppColors.BlackColor
            };
            // One-cell grid that layers the gray box and the hash label in the same cell. The
            // label is added last, so it draws on top. Its text color is fixed black rather than
            // theme-based because its background is always the gray box.
            Grid grid = new Grid
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                ColumnSpacing = 0.0,
                ColumnDefinitions =
                {
                    new ColumnDefinition {
                        Width = new GridLength(1.0, GridUnitType.Star)
                    }
                },
                RowDefinitions =
                {
                    new RowDefinition {
                        Height = new GridLength (1.0, GridUnitType.Star)
                    }
                }
            };
            grid.Children.Add(hashBackgroundBox, 0, 0);
            grid.Children.Add(_labelHash, 0, 0);

            _hashStack = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = commonMargin,
                    Spacing = spacingSize,
                    Children = {
                        hash_label,
                        grid
                    }
                }
            };


            var cachedImage = new CachedImage { Source = imageSource, Margin = new Thickness(40), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start };

            var signingText_label = new Label
            {
                Text = LocalizationResources.CertEnrollSigningText,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Start
            };
            signingText_label.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
            _signConfirmationStack = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = commonMargin,
                    Spacing = spacingSize,
                    Children = {
                        cachedImage,
                        signingText_label
                    }
                }
            };



            // Used both as the corner radius of the colored boxes and as the spacing of their
            // grids.
            int radius = 10;
            var goodEndImage = new CachedImage { Source = "success_arrow.png", Margin = new Thickness(top: 10, bottom: 10, left: 10, right: 10), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start };

            var checkMarkBox = new BoxView
            {
                BackgroundColor = AppColors.GreenColor,
                CornerRadius = radius
            };
            // Auto-sized single cell. The rounded green box fills the cell, and the arrow image
            // added after it sits on top; the image's 10-unit margin leaves green showing around
            // it.
            var goodEndCheckMarkGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                RowSpacing = radius,
                ColumnSpacing = radius,
                BackgroundColor = Color.Transparent,
                Margin = new Thickness(40),
                ColumnDefinitions =
                {
                    new ColumnDefinition {
                        Width = new GridLength(1.0, GridUnitType.Auto)
                    }
                },
                RowDefinitions =
                {
                    new RowDefinition {
                        Height = new GridLength (1.0, GridUnitType.Auto)
                    }
                }
            };
            goodEndCheckMarkGrid.Children.Add(checkMarkBox, 0, 0);
            goodEndCheckMarkGrid.Children.Add(goodEndImage, 0, 0);

            var successText = new Label
            {
                Text = LocalizationResources.CertEnrollSuccessText,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            successText.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
            var okButton = new FaButton(LocalizationResources.CertEnrollDoneBtn);
            okButton.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            okButton.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            // Stops the session before leaving, then pops this page off the detail navigation
            // stack.
            okButton.Clicked = async (s, e) =>
            {
                if (_signalRClient != null)
                {
                    await _signalRClient?.StopAsync();
                }
                await App.MasterDetailPage.Detail.Navigation.PopAsync();
            };
            _goodEndStack = new ScrollView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    Padding = commonMargin,
                    Spacing = spacingSize,
                    Children = {
                        goodEndCheckMarkGrid,
                        successText,
                        okButton.View
                    }
                }
            };
            _goodEndStack.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.CommonBackgroundColor, AppStyles.CommonDarkBackgroundColor);

            // Font Awesome glyph at three times the large label size. It is drawn in white over
            // the red box that shares its cell in badEndXGrid.
            var badEndIcon = new Label { Text = AppStyles.FaTimesCircle, Margin = new Thickness(top: 10, bottom: 10, left: 10, right: 10), FontSize = sizeLargeLabel * 3, FontFamily = AppStyles.FontAwesome, HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.StartAndExpand, TextColor = AppColors.WhiteColor };
            var backgroundRedBox = new BoxView
            {
                BackgroundColor = AppColors.RedColor,
                CornerRadius = radius
            };
            var badEndXGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                RowSpacing = radius,
                ColumnSpacing = radius,
                BackgroundColor = Color.Transparent,
                Margin = new Thickness(40),
                ColumnDefinitions =
                {
                    new ColumnDefinition {
                        Width = new GridLength(1.0, GridUnitType.Auto)
                    }
                },
                RowDefinitions =
                {
                    new RowDefinition {
                        Height = new GridLength (1.0, GridUnitType.Auto)
                    }
                }
            };
            badEndXGrid.Children.Add(backgroundRedBox, 0, 0);
            badEndXGrid.Children.Add(badEndIcon, 0, 0);

            var badEndMessage_label = new Label
            {
                Text = LocalizationResources.CertEnrollFailureText,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            badEndMessage_label.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
            var reportErrorButton = new FaButton(LocalizationResources.CertEnrollReportError)
            {
                ButtonStyle = AppStyles.ButtonSecondaryStyle,
                LabelStyle = AppStyles.LabelSecondaryButtonStyle,
            };
            // Stops the session first, then composes a support mail.
            reportErrorButton.Clicked = async (s, e) =>
            {
                if (_signalRClient != null)
                {
                    await _signalRClient?.StopAsync();
                }
                Logger.Info("Sending error report entered");

                try
                {
                    // The body template is filled with the device model, manufacturer, platform,
                    // OS version and app version, in that order.
                    var mailBody = String.Format(
                            LocalizationResources.HelpReportMailTextTemplate,
                            DeviceInfo.Model,
                            DeviceInfo.Manufacturer,
                            DeviceInfo.Platform,
                            DeviceInfo.Version,
                            App.AppVersion);

                    // The subject gets a fresh Guid for each report. A false result, rather than
                    // an exception, is what triggers the unable-to-send alert.
                    if (!await AppUtils.SendMail(
                            LocalizationResources.HelpSupportEmailAddr,
                            String.Format(
                                LocalizationResources.HelpReportErrorMailSubject, Guid.NewGuid()),
                            mailBody,
                            true))
                    {
                        await Dialogs.ShowAlert(
                            LocalizationResources.ErrorDialogTitle,
                            LocalizationResources.HelpUnableToSendMail);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from composing or sending is logged, and its message is shown
                    // to the user.
                    Logger.Error("sendind mail error", ex);
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message);
                }
            };
            _badEndStack = new ScrollView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    Padding = commonMargin,
                    Spacing = spacingSize,
                    Children = {
                        badEndXGrid,
                        badEndMessage_label,
                        reportErrorButton.View
                    }
                }
            };
            _badEndStack.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.CommonBackgroundColor, AppStyles.CommonDarkBackgroundColor);

            // The password view is shown first; the connection starts right after.
            Content = _passwordStack;

            // Not awaited, so the constructor returns while the connection is made under a loading
            // dialog. Initialize handles its own failures.
            Initialize(qr);
        }

        /// <summary>
        /// Connects to the hub and session named in the QR code. Handlers are attached and the
        /// field is set only after StartAsync, so a failed start leaves _signalRClient null. The
        /// failure goes through TryParseServerError, which either maps a HubException code or
        /// returns to the introduction page with the connection error.
        /// </summary>
        private async Task Initialize(QrCode qr)
        {
            try
            {
                Dialogs.ShowLoading(LocalizationResources.CertEnrollPairLoading);

                Dialogs.ShowLoading(LocalizationResources.CertEnrollPairLoading);
                var client = new SignalRClient(qr.Hub, qr.EnrollSessionId);
                await client.StartAsync();

                client.OnPushIssuedCertificate += SignalRClient_OnPushIssuedCertificate;
                client.OnEnrollError += SignalRClient_OnEnrollError;
                client.OnPushConfirmationStatus += SignalRClient_OnPushConfirmationStatus;
                client.OnPushStartIssuing += SignalRClient_OnPushStartIssuing;

                // Published last, so other methods never see a client whose handlers are missing.
                _signalRClient = client;
            }
            catch (Exception ex)
            {
                Logger.Error("SignalRClient Error: " + ex.Message, ex);
                await TryParseServerError(ex, LocalizationResources.CertEnrollErrorConnection);
            }
            finally
            {
                Dialogs.HideLoading();
            }
        }

        /// <summary>
        /// Server reports that issuing has begun. The title and view change is marshalled to the
        /// main thread.
        /// </summary>
        private void SignalRClient_OnPushStartIssuing()
        {
            Logger.Info("SignalRClient_OnPushStartIssuing triggered");
            Device.BeginInvokeOnMainThread(() =>
            {
                Title = LocalizationResources.CertEnrollSignReceiptTitle;
                Content = _signConfirmationStack;
            });
        }

        /// <summary>
        /// Takes the text after the last "HubException:" marker as an error code and routes it to
        /// SignalRClient_OnEnrollError. For example, "... HubException: NotSigned" yields
        /// "NotSigned". A message without the marker, or with it only at index 0, goes back to the
        /// introduction page and shows defaultErrorMessage instead.
        /// </summary>
        private async Task TryParseServerError(Exception ex, String defaultErrorMessage)
        {
            var hubExceptionPos = ex.Message.LastIndexOf("HubException:");
            if (hubExceptionPos > 0)
            {
                // 13 is the length of "HubException:", so the substring starts just after the
                // marker; Trim drops the surrounding spaces.
                var errorCode = ex.Message.Substring(hubExceptionPos + 13).Trim();
                SignalRClient_OnEnrollError(errorCode);
            }
            else
            {
                await ReturnOnIntroPage();
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, defaultErrorMessage);
            }
        }


        /// <summary>
        /// Stops the session without awaiting, because this override returns synchronously. The
        /// base call decides the back navigation itself.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                if (_signalRClient != null)
                {
                    _ = _signalRClient?.StopAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error closing SignalR client from back button: " + ex.Message);
            }
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Handles a server error code, or an exception message passed in by other methods, on the
        /// main thread. It stops and drops the client and clears all enrollment state before
        /// mapping the code. Even the code that returns early has therefore already lost the client
        /// and key.
        /// </summary>
        private void SignalRClient_OnEnrollError(string code)
        {
            Logger.Info("SignalRClient_OnEnrollError triggered");
            Logger.Error("Certificate enrollment error: code = " + code);

            Device.BeginInvokeOnMainThread(async () =>
            {
                Logger.Info("clear enrollment state");

                try
                {
                    // Stopping can throw. The error is only logged, so the state reset below still
                    // runs.
                    if (_signalRClient != null)
                    {
                        await _signalRClient?.StopAsync();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Error closing SignalR client: " + e.Message);
                }

                AppData.GetInstance();
                _signalRClient = null;
                _certEnrollPrivateKey = null;
                _certEnrollSpkac = null;
                _certificate = null;
                _certificateChecked = false;
                // Error from server
                string errorMessage;
                // Unknown codes fall to the default unexpected-error text. This includes exception
                // messages that match no listed code.
                switch (code)
                {
                    case "NotSigned":
                        errorMessage = LocalizationResources.CertEnrollErrorNotSigned;
                        break;
                    case "MobileEnrollSessionNotExistsException":
                        errorMessage = LocalizationResources.CertEnrollErrorMobileEnrollSessionNotExistsException;
                        break;
                    case "MobileInvalidStateEnrollException":
                        errorMessage = LocalizationResources.CertEnrollErrorMobileInvalidStateEnrollException;
                        break;
                    case "MobileEnrollException":
                        errorMessage = LocalizationResources.CertEnrollErrorMobileEnrollException;
                        break;
                    case "UnexpectedException":
                        errorMessage = LocalizationResources.CertEnrollErrorUnexpectedException;
                        break;
                    case "BadMessage":
                        errorMessage = LocalizationResources.CertEnrollErrorBadMessage;
                        break;
                    case "CertificateNotValid":
                        errorMessage = LocalizationResources.CertEnrollErrorCertificateNotValid;
                        break;
                    case "CertificateNotMatch":
                        errorMessage = LocalizationResources.CertEnrollErrorCertificateNotMatch;
                        break;
                    case "Disconnected":
                        errorMessage = LocalizationResources.CertEnrollErrorDisconnected;
                        break;
                    // Ends handling without cancelling generation, navigating or showing an alert.
                    case "MobileEnrollCertificateNotPairedException":
                        return;
                    default:
                        errorMessage = LocalizationResources.CertEnrollErrorUnexpectedException;
                        break;
                }
                // Cancelled before navigating, so a generation still running on the thread pool
                // returns instead of sending its request.
                _genCancelToken.Cancel();
                await ReturnOnIntroPage();
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
            });
        }

        /// <summary>
        /// Pushes the introduction page, then removes this one, so going back from there skips the
        /// enrollment page. Alerts shown after this call appear over the introduction page.
        /// </summary>
        private async Task ReturnOnIntroPage()
        {
            await App.MasterDetailPage.Detail.Navigation.PushAsync(new IntroductionPage());
            App.MasterDetailPage.Detail.Navigation.RemovePage(this);
        }

        /// <summary>
        /// Final push from the server. Success counts only if this device also accepted the issued
        /// certificate; in that case the PFX is written. A false status, an unchecked certificate
        /// or a failure while writing all end on _badEndStack.
        /// </summary>
        private void SignalRClient_OnPushConfirmationStatus(bool success)
        {
            Logger.Info("SignalRClient_OnPushConfirmationStatus triggered");

            Device.BeginInvokeOnMainThread(() =>
            {
                Title = LocalizationResources.CertEnrollFinishTitle;
                if (success && _certificateChecked)
                {
                    Logger.Info("Documents are signed properly and pfx file can be created");
                    try
                    {
                        CreatePfxFile();
                        Logger.Info("Certificate enrollment ended successfully");
                        Content = _goodEndStack;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("PFX file create error", e);
                        // The alert is started without waiting for it to close, and the view
                        // switches right away.
                        Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.CertEnrollErrorCreatingPfx);
                        Content = _badEndStack;
                    }
                }
                else
                {
                    Logger.Info(string.Format("Certificate enrollment ended without success. Result = {0}, cert created = {1}", success, _certificateChecked));
                    Content = _badEndStack;
                }
            });
        }

        /// <summary>
        /// Receives the issued certificate. It shows the confirmation view, checks the certificate
        /// against the private key generated here, stores it and reports the pairing result to the
        /// server. Only the view change is marshalled to the main thread; the check and the pushes
        /// run on the calling thread.
        /// </summary>
        private async void SignalRClient_OnPushIssuedCertificate(byte[] certificate)
        {
            Logger.Info("SignalRClient_OnPushIssuedCertificate triggered");

            Device.BeginInvokeOnMainThread(() =>
            {
                Title = LocalizationResources.CertEnrollSignReceiptTitle;
                Content = _signConfirmationStack;
            });
            try
            {
                Logger.Info("Checking issued certificate");
                // If the check throws, the lines below are skipped, so neither _certificate nor
                // _certificateChecked is set.
                AppUtils.CheckIssuedCertificate(_certEnrollPrivateKey, certificate);
                _certificate = certificate;
                _certificateChecked = true;
                // Success is reported only after both fields are set, because the confirmation
                // push that may follow reads them.
                await _signalRClient.PushCertificatePaired(true);
                Logger.Info("Issued certificate is valid");
            }
            catch (WebSignerException ex)
            {
                Logger.Error("Certificate check error: " + ex.Message, ex);
                await _signalRClient.PushCertificatePaired(false);
                // The exception message is passed as a code. Unless it equals one of the listed
                // codes, the generic unexpected-error text is shown.
                SignalRClient_OnEnrollError(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("Checking issued certificate error", ex);
                // Other failures tell the server the pairing failed and show the message, but
                // leave the page on the confirmation view. When the failure was the connection
                // itself, that push fails too and only the message is shown.
                try
                {
                    await _signalRClient.PushCertificatePaired(false);
                }
                catch (Exception pushEx)
                {
                    Logger.Error("Pairing failure could not be sent", pushEx);
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message);
                });
            }
        }

        /// <summary>
        /// Writes the certificate and private key into a PKCS#12 file protected by the PIN from
        /// _passwordEntry, and makes it the active certificate store in settings. Exceptions
        /// propagate to SignalRClient_OnPushConfirmationStatus, which then shows the failure view.
        /// </summary>
        private void CreatePfxFile()
        {
            Logger.Info("Creating PFX file");

            var appData = AppData.GetInstance();
            (string p12File, string alias, string description) = AppUtils.CreatePfxFile(_certificate, _certEnrollPrivateKey, _passwordEntry.Text);
            appData.Settings.P12FilePath = p12File;
            appData.Settings.P12LastUsedCertificate = _certificate;
            appData.Settings.P12UseLastStoredCertificate = true;
            appData.Settings.P12CertificateAlias = alias;
            appData.Settings.P12CertificateDescription = description;
            appData.Settings.Store = Settings.CertificateStore.Pkcs12;

            //Biometric
            var oldHash = appData.Settings.P12Hash;
            // P12Hash is read before and after this call because the call can change it. The
            // biometrics call receives both values.
            AppUtils.SaveLoadPasswordLockdownInfo(appData.Settings, p12File);
            var newHash = appData.Settings.P12Hash;
            AppUtils.SaveLoadBiometricsInfo(appData.Settings, oldHash, newHash);

            Logger.Info("PFX file created and preset in settings");
        }

        /// <summary>
        /// Validates the PIN in order: present, at least minPasswordLenght characters, and equal to
        /// the confirmation. It stops at the first failure with an alert. Then it generates the key
        /// pair off the UI thread, sends the DER-encoded SPKAC and shows the hash view. An
        /// HttpRequestException only shows the connection-lost alert and keeps the password view.
        /// Any other exception goes through TryParseServerError.
        /// </summary>
        private async void GenerateButtonClicked(object sender, EventArgs e)
        {
            string password = _passwordEntry.Text;
            if (String.IsNullOrEmpty(password))
            {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.CertEnrollErrorPinNotEntered);
                return;
            }

            // With a minimum of 6, for example, "abc12" (5 characters) is rejected here.
            if (password.Length < minPasswordLenght)
            {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, String.Format(LocalizationResources.CertEnrollErrorShortPassword, minPasswordLenght));
                return;
            }

            if (!password.Equals(_passwordConfirmEntry.Text))
            {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.CertEnrollErrorPinNotMatch);
                return;
            }

            try
            {
                Logger.Info("Generate Key pair");
                Dialogs.ShowLoading(LocalizationResources.CertEnrollGenerateLoading);
                // The previous key is cleared first, so a failed or cancelled generation leaves no
                // earlier key behind for the certificate check.
                _certEnrollPrivateKey = null;
                _certEnrollSpkac = null;
                if (!_genCancelToken.IsCancellationRequested)
                {
                    // Runs on the thread pool while the loading dialog stays up, so the UI thread
                    // is not blocked.
                    var generatedKey = await Task.Run(() => AppUtils.GenerateKey());

                    // Checked again because an error push may have cancelled the token while
                    // generation ran.
                    if (_genCancelToken.IsCancellationRequested)
                    {
                        Logger.Info("Generate keys was cancelled");
                        return;
                    }

                    Logger.Info("SignedPublicKeyAndChallenge is generated");
                    _certEnrollPrivateKey = generatedKey.PrivateKey;
                    _certEnrollSpkac = generatedKey.Spkac;
                    Logger.Info("sending SPKAC via SignalR");
                    // The client can still be null if the connection never started or an error
                    // cleared it. The thrown message then reaches the user through
                    // TryParseServerError, which returns to the introduction page.
                    if (_signalRClient == null)
                    {
                        throw new WebSignerException(LocalizationResources.CertEnrollErrorConnectionLost);
                    }

                    await _signalRClient.SendRequest(_certEnrollSpkac.GetDerEncoded());
                    var formattedText = new FormattedString();
                    // For example, a hash "AB-CD-EF-01-23-45" becomes "AB CD EF 01 23 45". Its
                    // first part is "AB CD " and its last 11 characters are "EF 01 23 45". A hash
                    // shorter than 11 characters makes the ranges throw, and the catch below
                    // handles it.
                    var hash = generatedKey.Hash.Replace('-', ' ');
                    formattedText.Spans.Add(new Span { Text = hash[..^11], FontSize = commonTextSize });
                    formattedText.Spans.Add(new Span { Text = "\n", FontSize = commonTextSize });
                    // The last 11 characters are shown on their own line, in bold at double size.
                    formattedText.Spans.Add(new Span { Text = hash[^11..], FontSize = commonTextSize * 2, FontAttributes = FontAttributes.Bold });
                    _labelHash.FormattedText = formattedText;
                    Logger.Info("showing hash stack");
                    Title = LocalizationResources.CertEnrollSignRequestTitle;
                    Content = _hashStack;
                }
            }
            catch (HttpRequestException ex)
            {
                Logger.Error("Connection error", ex);
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.CertEnrollErrorConnectionLost);
            }
            catch (Exception ex)
            {
                Logger.Error("Generating key pair Error: " + ex.Message, ex);
                await TryParseServerError(ex, ex.Message);
            }
            finally
            {
                // Runs on every path, including early returns and caught errors, so the loading
                // dialog never stays open.
                Dialogs.HideLoading();
            }
        }
    }
}
