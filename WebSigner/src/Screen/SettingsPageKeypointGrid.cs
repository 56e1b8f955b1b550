/*
 * Runs a settings page with four text fields (user name, password, KeyPoint URL, IAM URL), a QR
 * scan button that fills three of them from a settings link, and a certificate section with a
 * chooser button, a detail button and a use-stored-certificate switch. GetInstance hands out one
 * cached page and loads values from a fresh AppSettings into its views. Edits in any of the four
 * fields pass through a shared 500 ms debounce into SaveSettings. Picking a certificate copies the
 * fields onto the shared AppData settings, records the chosen certificate there and reloads the
 * views from them. A _firstLoad flag stops the first LoadSettings call from feeding its own field
 * updates back into settings.
 */
using System;

using Xamarin.Forms;
using WebSigner.View;
using WebSigner.Settings;
using WebSigner.Exceptions;
using WebSigner.Stores;
using ZXing.Mobile;
using System.Threading.Tasks;

namespace WebSigner.Screen
{
    /// <summary>
    /// Inherits commonTextSize and sizeMediumLabel from DefaultContentPage, which InitializeViews
    /// uses for every label.
    /// </summary>
    public class SettingsPageKeypointGrid : DefaultContentPage
    {
        /// <summary>
        /// Mirrors gcUseLastStoredCertificate. LoadSettings enables it only while a certificate
        /// description is shown.
        /// </summary>
        Switch _switcher;
        /// <summary>
        /// Read-only display of gcCertificateDescription. Its text changes only through
        /// LoadSettings, and an empty value disables the detail button and the switch.
        /// </summary>
        Entry _certDescription;
        FaButton _btnCertDetail;
        FaButton _btnCertChooser;

        Entry _gcUsername;
        PasswordInput _gcPassword;

        Entry _gcIamUrl;
        Entry _gcKeyPointUrl;

        StackLayout _stackGrid;

        /// <summary>
        /// Cached page returned by GetInstance. It stays null until the first call and again after
        /// ClearInstance.
        /// </summary>
        static SettingsPageKeypointGrid? _instance { get; set; }
        /// <summary>
        /// Creates the page on first use and then reloads it from a new AppSettings when asked.
        /// Example: the first GetInstance(false) builds the page and loads it anyway. A later
        /// GetInstance(false) returns the same page with whatever the fields hold, and
        /// GetInstance(true) overwrites them from settings.
        /// </summary>
        public static SettingsPageKeypointGrid GetInstance(bool reloadSettings)
        {
            if (_instance == null)
            {
                _instance = new SettingsPageKeypointGrid();
                // A newly built page has empty views, so it must be loaded whatever the caller
                // passed.
                reloadSettings = true;
            }
            if (reloadSettings)
            {
                _instance.LoadSettings(new AppSettings());
            }
            return _instance;
        }
        public static void ClearInstance()
        {
            // Drops the cached page so the next GetInstance builds new views and loads them.
            _instance = null; // next -> GetInstace
        }

        /// <summary>
        /// Text seen in the last TextChanged event. All four entries share it, so a later keystroke
        /// in any field cancels pending saves from earlier keystrokes.
        /// </summary>
        string _mostRecentText = String.Empty;
        /// <summary>
        /// Stays true until the first LoadSettings finishes. While it is true, the text and toggle
        /// handlers ignore the changes LoadSettings makes itself.
        /// </summary>
        bool _firstLoad = true;


        public SettingsPageKeypointGrid()
        {
            InitializeViews();
        }

        /// <summary>
        /// Needs camera permission. If permission is granted, it opens a scanner page whose result
        /// fills the fields. If not, it offers a jump to the system settings.
        /// </summary>
        async void QrButtonClicked(object sender, EventArgs e)
        {
            Logger.Info("Entered QrButtonClicked");
            if (await AppUtils.CheckCameraPermissions())
            {
                var scanPage = new ScannerPage(WebSignerResources.LocalizationResources.ScannerPageTitle, WebSignerResources.LocalizationResources.ScanQrText);

                // Subscribes before the scanner page is pushed, so the first result cannot be
                // missed.
                scanPage.OnScanResult += (result) =>
                {
                    // The scan result may come from a non-UI thread. Views and navigation are
                    // touched only on the main thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            Dialogs.ShowLoading(WebSignerResources.LocalizationResources.LoadingAnalyzeScan);
                            // On an empty result it returns before the pop, so the scanner stays
                            // open. The finally block below still hides the loading overlay.
                            if (result == null || String.IsNullOrEmpty(result.Text))
                                return;
                            // Closes the scanner page before the fields are filled and before any
                            // alert is shown.
                            await App.MasterDetailPage.Detail.Navigation.PopAsync();
                            var scanned_result = result.Text;
                            Logger.Debug("Scanned result = " + scanned_result);

                            // Accepts only text containing the app's settings scheme. Any other
                            // code goes to the else branch and ends in an error alert.
                            if (scanned_result.Contains(App.AppSchemeSettings))
                            {
                                // Decodes percent-escapes, for example %3A back to a colon, before
                                // the link is parsed.
                                scanned_result = Uri.UnescapeDataString(scanned_result);
                                Logger.Debug("Scanned link = " + scanned_result);

                                // ParseSettingsLink is expected to store what it reads. The fields
                                // are then refilled from a new AppSettings rather than from the
                                // link text.
                                AppUtils.ParseSettingsLink(scanned_result);

                                var settings = new AppSettings();

                                // Placeholders are cleared because the fields are about to hold
                                // real values.
                                _gcUsername.Placeholder = "";
                                _gcUsername.Text = settings.gcUserName;

                                _gcIamUrl.Placeholder = "";
                                _gcIamUrl.Text = settings.gcIAMUrl;

                                _gcKeyPointUrl.Placeholder = "";
                                _gcKeyPointUrl.Text = settings.gcKeyPointUrl;

                                // The password is not among the values copied back, so focus moves
                                // to the password entry for the user to type it.
                                await AppUtils.FocusTask(_gcPassword.PasswordEntry);

                            }
                            else
                            {
                                // Thrown inside the try so the catch below logs it and shows its
                                // localized message like any other failure.
                                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorBadQrCode);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("QR Scan signature data Error: " + ex.Message, ex);
                            await Dialogs.ShowAlert(WebSignerResources.LocalizationResources.ErrorDialogTitle, ex.Message);
                        }
                        finally
                        {
                            // Runs on every path, including the early return and the error alert,
                            // so the loading overlay never stays up.
                            Dialogs.HideLoading();
                        }
                    });
                };
                await App.MasterDetailPage.Detail.Navigation.PushAsync(scanPage);
            }
            else if (await Dialogs.ShowConfirm(WebSignerResources.LocalizationResources.AccessToCameraTitle, WebSignerResources.LocalizationResources.ErrorAccessToCamera,
                    WebSignerResources.LocalizationResources.BtnOpenSettings, WebSignerResources.LocalizationResources.BtnCancelDialog))
            {
                // Reached when camera permission is missing and the user confirms the dialog.
                await AppUtils.OpenSystemSettings();
            }

        }

        /// <summary>
        /// Debounces typing: each change records its text, waits 500 ms and saves only if no newer
        /// text has arrived. Example: typing "a" and then "ab" 100 ms later. The first handler
        /// wakes, sees "ab" stored, and skips. The second handler wakes 500 ms after "ab" and
        /// saves.
        /// </summary>
        async void Entry_textChanged(Object sender, EventArgs e)
        {
            // Ignores changes made while the first load fills the views, so loading does not
            // trigger a save.
            if (_firstLoad)
            {
                return;
            }

            var enteredText = (sender as Entry).Text;
            _mostRecentText = enteredText;

            await Task.Delay(500); // miliseconds

            // Compares against the shared field. A keystroke in another entry within the window
            // also cancels this save, but the later save reads all fields anyway.
            if (enteredText == _mostRecentText) // still the same text?
            {
                SaveSettings(sender, e);
            }
        }

        /// <summary>
        /// Copies all four field values and the switch state onto a new AppSettings. Errors from
        /// the setters are turned into a localized alert instead of escaping this async void
        /// handler.
        /// </summary>
        async void SaveSettings(object sender, EventArgs e)
        {
            Logger.Info("Entered SaveSettings");
            var settings = new AppSettings();
            String errorMessage = null;

            try
            {
                settings.gcUserName = _gcUsername.Text;
                settings.gcPassword = _gcPassword.Text;
                settings.gcKeyPointUrl = _gcKeyPointUrl.Text;
                settings.gcIAMUrl = _gcIamUrl.Text;
                settings.gcUseLastStoredCertificate = _switcher.IsToggled;
            }
            catch (Exception ex)
            {
                errorMessage = String.Format(WebSignerResources.LocalizationResources.ErrorSavingSettings, ex.Message);
                Logger.Error(errorMessage, ex);
            }

            // The alert is shown outside the catch, after logging, and only when a setter failed.
            if (!String.IsNullOrEmpty(errorMessage))
            {
                await Dialogs.ShowAlert(WebSignerResources.LocalizationResources.ErrorDialogTitle, errorMessage);
            }
        }


        /// <summary>
        /// Lets the user choose a signing certificate from the store built as StoreGridCard, using
        /// the credentials and URLs typed into the page. It writes the choice onto the shared
        /// AppData settings and refreshes the views.
        /// </summary>
        async void PickSigningCertificate(object sender, EventArgs e)
        {
            Logger.Info("Entered PickSigningCertificate");
            Dialogs.ShowLoading(WebSignerResources.LocalizationResources.LoadingStoreReading);

            var appData = AppData.GetInstance();
            // Saves the current app state so the finally block can restore it whatever the
            // outcome.
            var previousState = appData.ActualState.CurrentState;
            appData.ActualState.CurrentState = State.ChoosingCertificate;
            var settings = appData.Settings;

            String errorMessage = null;
            String warnMessage = null;

            try
            {
                CertificateInfo? info = null;

                // Copies the four typed values onto the shared settings before the store checks
                // them. The switch state is not copied here.
                settings.gcUserName = _gcUsername.Text;
                settings.gcPassword = _gcPassword.Text;
                settings.gcKeyPointUrl = _gcKeyPointUrl.Text;
                settings.gcIAMUrl = _gcIamUrl.Text;


                IStore store = new StoreGridCard();
                // A MissingSettingsException from this check or from the choice becomes a warning,
                // not an error.
                store.CheckSettings(settings);
                info = await store.ChooseCertificate(settings);

                // A null result keeps the earlier certificate fields. LoadSettings below still
                // runs and refreshes the views.
                if (info != null)
                {
                    Logger.Info("Chosen certificate from store: " + info.Certificate.Name);
                    settings.gcDeviceName = info.DeviceName;
                    settings.gcCertificateAlias = info.Certificate.Name;
                    settings.gcCertificateDescription = info.CertificateDescription;

                    settings.gcLastUsedCertificate = info.Certificate.Raw;

                    // Turning the switch on for a new choice makes that certificate the default.
                    settings.gcUseLastStoredCertificate = true;
                }
                // Reloads from the updated settings. A non-empty description then enables the
                // detail button and the switch.
                LoadSettings(settings);

            }
            catch (MissingSettingsException)
            {
                warnMessage = WebSignerResources.LocalizationResources.ErrorSettingMissing;
            }
            catch (CanceledByUserException ce)
            {
                // A cancel leaves an empty message, so neither alert below appears.
                errorMessage = string.Empty;
                Logger.Error(ce.Message, ce);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Logger.Error(ex.Message, ex);
            }
            finally
            {
                // Restores the state and hides the overlay before any alert, so an alert is never
                // hidden behind the loading screen.
                appData.ActualState.CurrentState = previousState;
                Dialogs.HideLoading();
            }

            // A warning and an error never both occur, because each catch sets only one of the two
            // messages.
            if (!string.IsNullOrEmpty(warnMessage))
            {
                await Dialogs.ShowAlert(warnMessage);
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                await Dialogs.ShowAlert(WebSignerResources.LocalizationResources.ErrorDialogTitle, errorMessage);
            }

        }

        /// <summary>
        /// Fills every view from settings. Each getter has its own try, so one failing property
        /// falls back to an empty or off value without stopping the rest. Null and empty values
        /// both become an empty string.
        /// </summary>
        void LoadSettings(ISettings settings)
        {
            try
            {
                _gcUsername.Text = string.IsNullOrEmpty(settings.gcUserName) ? string.Empty : settings.gcUserName;
            }
            catch
            {
                _gcUsername.Text = string.Empty;
            }

            try
            {
                _gcPassword.Text = string.IsNullOrEmpty(settings.gcPassword) ? string.Empty : settings.gcPassword;
            }
            catch
            {
                _gcPassword.Text = string.Empty;
            }


            try
            {
                _gcKeyPointUrl.Text = string.IsNullOrEmpty(settings.gcKeyPointUrl) ? String.Empty : settings.gcKeyPointUrl;
            }
            catch
            {
                _gcKeyPointUrl.Text = String.Empty;
            }

            try
            {
                _gcIamUrl.Text = string.IsNullOrEmpty(settings.gcIAMUrl) ? String.Empty : settings.gcIAMUrl;
            }
            catch
            {
                _gcIamUrl.Text = String.Empty;
            }

            try
            {
                _certDescription.Text = String.IsNullOrEmpty(settings.gcCertificateDescription) ? String.Empty : settings.gcCertificateDescription;
            }
            catch
            {
                _certDescription.Text = String.Empty;
            }

            try
            {
                _switcher.IsToggled = settings.gcUseLastStoredCertificate;
            }
            catch
            {
                _switcher.IsToggled = false;
            }

            // Example: an empty description gives enabled = false, which disables the detail
            // button and the switch. The switch's toggled value was already set from settings
            // above.
            var enabled = !String.IsNullOrEmpty(_certDescription.Text);

            _btnCertDetail.IsEnabled = enabled;
            _switcher.IsEnabled = enabled;

            // Cleared only after all fields are filled, so the TextChanged and Toggled events
            // fired above were ignored.
            _firstLoad = false;
        }

        /// <summary>
        /// Builds all views and hooks up their handlers. It runs once from the constructor, so the
        /// fields are set before LoadSettings can touch them.
        /// </summary>
        void InitializeViews()
        {
            Title = WebSignerResources.LocalizationResources.StoreGrid;

            // Labels use the medium size; the entries keep their style's size.
            commonTextSize = sizeMediumLabel;

            var mLeft = AppStyles.CommonMargin;
            var mRight = AppStyles.CommonMargin;
            var mTop = AppStyles.CommonMargin;
            // A fixed 10 is used for the bottom margin. Group labels use half of it, which is 5.
            var mBottom = 10d;
            var mainControlsMargin = new Thickness(mLeft, 0, mRight, 0);

            _switcher = new Switch()
            {
                Margin = new Thickness(0, 0, mRight, 0),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            AppStyles.SetSwitcherStyle(_switcher);
            // Writes the toggle straight into the shared AppData settings. SaveSettings also
            // writes the switch state, when it runs, onto a new AppSettings.
            _switcher.Toggled += (object? s, ToggledEventArgs e) =>
            {
                if (_firstLoad)
                {
                    return;
                }

                AppData.GetInstance().Settings.gcUseLastStoredCertificate = _switcher.IsToggled;
            };

            Label settingsGroupLabel = new Label()
            {
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold,
                Text = WebSignerResources.LocalizationResources.SettingsHelpLabel,
                Margin = new Thickness(mLeft, mTop, mRight, mBottom / 2)
            };
            settingsGroupLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.SettingsGroupColor, AppStyles.SettingsGroupDarkColor);


            Label userNameLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.SettingsUserNameLabel,
                Margin = mainControlsMargin,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Start
            };
            userNameLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            Label passwordLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.SettingsPasswordLabel,
                Margin = mainControlsMargin,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Start
            };
            passwordLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            Label kpUrlLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.SettingsKeyPointUrlLabel,
                Margin = mainControlsMargin,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Start
            };
            kpUrlLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            Label iamUrlLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.SettingsIamUrlLabel,
                Margin = mainControlsMargin,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Start
            };
            iamUrlLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _gcUsername = new Entry
            {
                Keyboard = Keyboard.Text,
                Placeholder = WebSignerResources.LocalizationResources.SettingsUserNamePlaceholder,
                Margin = mainControlsMargin,
                VerticalOptions = LayoutOptions.Start
            };
            // On iOS the entries use styles with a background; other platforms use the plain
            // edit-box styles. Each style has a light and a dark variant.
            if (Device.RuntimePlatform == Device.iOS)
            {
                _gcUsername.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                _gcUsername.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }
            // CheckCertBrowseButton is registered before the debounce handler on each entry, so
            // the chooser button updates on every keystroke, even during the first load.
            _gcUsername.TextChanged += CheckCertBrowseButton;
            _gcUsername.TextChanged += Entry_textChanged;

            _gcPassword = new PasswordInput()
            {
                Keyboard = Keyboard.Text,
                Placeholder = WebSignerResources.LocalizationResources.SettingsPasswordPlaceholder
            };
            if (Device.RuntimePlatform == Device.iOS)
            {
                _gcPassword.PasswordEntry.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                _gcPassword.PasswordEntry.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }
            // PasswordInput is a wrapper. Margin and layout go on its View, while text, style and
            // events go on its PasswordEntry.
            _gcPassword.View.Margin = mainControlsMargin;
            _gcPassword.PasswordEntry.TextChanged += CheckCertBrowseButton;
            _gcPassword.PasswordEntry.TextChanged += Entry_textChanged;

            _gcKeyPointUrl = new Entry
            {
                Keyboard = Keyboard.Url,
                Placeholder = WebSignerResources.LocalizationResources.SettingsUrlPlaceholder,
                Margin = mainControlsMargin,
                VerticalOptions = LayoutOptions.Start
            };
            if (Device.RuntimePlatform == Device.iOS)
            {
                _gcKeyPointUrl.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                _gcKeyPointUrl.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }
            _gcKeyPointUrl.TextChanged += CheckCertBrowseButton;
            _gcKeyPointUrl.TextChanged += Entry_textChanged;

            _gcIamUrl = new Entry
            {
                Keyboard = Keyboard.Url,
                Placeholder = WebSignerResources.LocalizationResources.SettingsUrlPlaceholder,
                Margin = mainControlsMargin,
                VerticalOptions = LayoutOptions.Start
            };
            if (Device.RuntimePlatform == Device.iOS)
            {
                _gcIamUrl.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                _gcIamUrl.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }
            _gcIamUrl.TextChanged += CheckCertBrowseButton;
            _gcIamUrl.TextChanged += Entry_textChanged;

            var btnScan = new FaButton(WebSignerResources.LocalizationResources.BtnScan)
            {
                Margin = mainControlsMargin
            };
            btnScan.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            btnScan.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);

            // Clicked is assigned, not added, so this is the button's single handler.
            btnScan.Clicked = QrButtonClicked;

            // The credential section: a group label, then label-and-input pairs for the four
            // fields, then the scan button.
            _stackGrid = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Spacing = AppStyles.CommonSettingsSpacing,
                Children =
                {
                    settingsGroupLabel,
                    userNameLabel, _gcUsername,
                    passwordLabel, _gcPassword.View,
                    kpUrlLabel, _gcKeyPointUrl,
                    iamUrlLabel, _gcIamUrl,
                    btnScan.View
                }
            };
            var certGroupLabel = new Label()
            {
                Text = WebSignerResources.LocalizationResources.SettingsCertificateGroupLabel,
                Margin = new Thickness(mLeft, mTop, mRight, mBottom / 2),
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start
            };
            certGroupLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.SettingsGroupColor, AppStyles.SettingsGroupDarkColor);

            Label certDescriptionLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.SettingsCertificateDescription,
                Margin = mainControlsMargin,
                FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Start
            };
            certDescriptionLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            Label storedCertLabel = new Label
            {
                Text = WebSignerResources.LocalizationResources.SettingsUseStoredCertificate,
                Margin = mainControlsMargin,
                FontSize = commonTextSize,
                VerticalOptions = LayoutOptions.Center
            };
            storedCertLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            // Read-only, so its text comes only from the chosen certificate's description.
            _certDescription = new Entry
            {
                Keyboard = Keyboard.Text,
                Margin = mainControlsMargin,
                VerticalOptions = LayoutOptions.Start,
                IsReadOnly = true,
                Placeholder = WebSignerResources.LocalizationResources.NoCertificatePlaceholder
            };
            if (Device.RuntimePlatform == Device.iOS)
            {
                _certDescription.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                _certDescription.SetOnAppTheme<Style>(Entry.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }

            _btnCertDetail = new FaButton(WebSignerResources.LocalizationResources.CertFormDetail)
            {
                Margin = new Thickness(mLeft / 2, 0, mRight, 0)
            };
            _btnCertDetail.SetButtonStyle(AppStyles.ButtonSecondaryStyle, AppStyles.ButtonSecondaryDarkStyle);
            _btnCertDetail.SetLabelStyle(AppStyles.LabelSecondaryButtonStyle, AppStyles.LabelSecondaryButtonDarkStyle);

            _btnCertDetail.Clicked = ShowCertDetailClicked;

            _btnCertChooser = new FaButton(WebSignerResources.LocalizationResources.SettingsSelectCertificate)
            {
                Margin = new Thickness(mLeft, 0, mRight / 2, 0)
            };
            _btnCertChooser.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnCertChooser.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            _btnCertChooser.Clicked = PickSigningCertificate;

            // Columns are 2:1:1 stars. Example for a 400-point width: the chooser gets 200 in
            // column 0, and the detail button spans columns 1 and 2 for the other 200. Five
            // auto-height rows hold the label, the description label, the description, the buttons
            // and the switch row.
            var certParams = new Grid()
            {
                Margin = new Thickness(0, 0, 0, AppStyles.CommonMargin),
                ColumnSpacing = 0,
                RowSpacing = AppStyles.CommonSettingsSpacing,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },

                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                }
            };
            certParams.Children.Add(certGroupLabel, 0, 0);
            Grid.SetColumnSpan(certGroupLabel, 3);
            certParams.Children.Add(certDescriptionLabel, 0, 1);
            Grid.SetColumnSpan(certDescriptionLabel, 3);
            certParams.Children.Add(_certDescription, 0, 2);
            Grid.SetColumnSpan(_certDescription, 3);

            // The half-margins on the inner sides of the two buttons add up to one common gap
            // between them.
            certParams.Children.Add(_btnCertChooser.View, 0, 3);
            certParams.Children.Add(_btnCertDetail.View, 1, 3);
            Grid.SetColumnSpan(_btnCertDetail.View, 2);

            // The label spans three quarters of the width and the switch takes the last quarter,
            // right-aligned by its End option.
            certParams.Children.Add(storedCertLabel, 0, 4);
            Grid.SetColumnSpan(storedCertLabel, 2);
            certParams.Children.Add(_switcher, 2, 4);


            // Both sections sit in one scroll view, so all fields stay reachable on small screens
            // or with the keyboard open.
            ScrollView scrollView = new ScrollView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    Children =
                    {
                        _stackGrid,
                        certParams
                    }
                }
            };

            // Build the page.
            Content = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    scrollView
                }
            };
        }

        /// <summary>
        /// Enables the chooser only when all four inputs hold text. Example: clearing the IAM URL
        /// disables it until a character is typed again.
        /// </summary>
        void CheckCertBrowseButton(object sender, TextChangedEventArgs e)
        {
            _btnCertChooser.IsEnabled = !String.IsNullOrEmpty(_gcUsername.Text) && !String.IsNullOrEmpty(_gcPassword.Text)
                && !String.IsNullOrEmpty(_gcKeyPointUrl.Text) && !String.IsNullOrEmpty(_gcIamUrl.Text);
        }

        /// <summary>
        /// Opens the detail page for the stored raw certificate, read from a new AppSettings. When
        /// no certificate is stored, nothing happens.
        /// </summary>
        private async void ShowCertDetailClicked(object sender, EventArgs e)
        {
            Logger.Info("Entered ShowCertDetailClicked");
            var cert = new AppSettings().gcLastUsedCertificate;
            if (cert != null)
            {
                await App.MasterDetailPage.Detail.Navigation.PushAsync(
                    new CertificateDetailPage(cert)
                );
            }
        }

    }
}
