/*
 * Settings screen for a PKCS#12 file-based signing store: the user picks a certificate file,
 * chooses a certificate from it, opens the change-password and certificate-detail pages, and can
 * protect the file password with biometrics. One shared page instance is handed out by
 * GetInstance, and LoadSettings copies an ISettings into the controls and decides which controls
 * are enabled. Handlers write changes into AppData.GetInstance().Settings and then call
 * LoadSettings again to refresh the view. MessagingCenter messages "FileDeleted" and
 * "ReloadSettings" trigger the same refresh on the main thread. The HasBeenProgrammaticallyToggled
 * flag is shared between code that sets the biometrics switch and the switch's Toggled handler, so
 * that code-driven changes skip the interactive enable flow.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using WebSigner.Exceptions;
using WebSigner.Settings;
using WebSigner.Stores;
using WebSigner.View;
using WebSignerResources;

using Xamarin.Forms;

namespace WebSigner.Screen {
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public class SettingsPageP12 : DefaultContentPage {
        /// <summary>
        /// Returns the shared page, creating it on first use; a new page is reloaded even when
        /// reloadSettings is false, so GetInstance(false) on the first call still reads a fresh
        /// AppSettings.
        /// </summary>
        public static SettingsPageP12 GetInstance(bool reloadSettings) {
            if (_instance == null) {
                _instance = new SettingsPageP12();
                reloadSettings = true;
            }
            if (reloadSettings) {
                _instance.LoadSettings(new AppSettings());
            }
            return _instance;
        }

        /// <summary>
        /// Drops the shared page so that the next GetInstance call builds and loads a new one.
        /// </summary>
        public static void ClearInstance() {
            _instance = null;
        }

        /// <summary>
        /// Full path of the selected file; the entry shows only the file name, so this field is
        /// what is passed to the change-password page and what the enable rules in LoadSettings
        /// test.
        /// </summary>
        private string _p12FilePath;
        private static SettingsPageP12 _instance { get; set; }

        private Entry _entryP12Path;
        private Switch _switcher;
        private Entry _certDescription;

        private FaButton _btnCertDetail;
        private FaButton _btnCertChooser;
        private FaButton _btnChangePassword;
        private Switch _biometricsSwitcher;

        /// <summary>
        /// Set just before code changes _biometricsSwitcher.IsToggled, so the next Toggled event
        /// returns early instead of starting the confirmation and password flow; the handler clears
        /// it again.
        /// </summary>
        private bool HasBeenProgrammaticallyToggled = false;

        private StackLayout _stackP12;
        private Grid _biometricsGrid;
        private FaButton _btnBrowseP12;

        /// <summary>
        /// The inner margins of side-by-side buttons are halved elsewhere, so two adjacent buttons
        /// leave one CommonMargin between them (half from each).
        /// </summary>
        private readonly double marginLeft = AppStyles.CommonMargin;
        private readonly double marginRight = AppStyles.CommonMargin;
        private readonly double marginTop = AppStyles.CommonMargin;
        private readonly double marginBottom = 10;
        private Label _labelUseBiometrics;

        public SettingsPageP12() {
            InitializeViews();

            // The handler runs on the main thread because FileDeleted and LoadSettings touch UI
            // controls.
            MessagingCenter.Subscribe<SettingsPageP12, string>(this, "FileDeleted", (sender, arg) => {
                Device.BeginInvokeOnMainThread(() => {
                    FileDeleted(arg);
                });
            });
            // Reloads from the shared AppData settings, unlike GetInstance, which reads a new
            // AppSettings object.
            MessagingCenter.Subscribe<SettingsPageP12>(this, "ReloadSettings", (sender) => {
                Device.BeginInvokeOnMainThread(() => {
                    LoadSettings(AppData.GetInstance().Settings);
                });
            });
        }

        /// <summary>
        /// Compares the deleted path with the stored path by exact string equality; a different
        /// path leaves everything unchanged.
        /// </summary>
        private void FileDeleted(string deletedFilePath) {
            var appData = AppData.GetInstance();
            if (deletedFilePath.Equals(appData.Settings.P12FilePath)) {
                appData.Settings.P12FilePath = null;
                appData.Settings.P12LastUsedCertificate = null;
                appData.Settings.P12UseLastStoredCertificate = false;
                appData.Settings.P12CertificateAlias = null;
                appData.Settings.P12CertificateDescription = null;
                appData.Settings.P12UseBiometrics = false;
                // Uses P12Hash before SaveLoadPasswordLockdownInfo runs; FilePickHandle reads
                // P12Hash before and after that call as old and new values, so this order keeps
                // the secure password lookup on the value of the deleted file.
                AppUtils.DeleteSecurePassword(appData.Settings.P12Hash);
                AppUtils.SaveLoadPasswordLockdownInfo(appData.Settings, null);
                // Refreshing after clearing the path disables the chooser, change-password and
                // biometrics controls, because LoadSettings ties them to a non-empty file path.
                this.LoadSettings(appData.Settings);
            }
        }

        /// <summary>
        /// Opens the certificate chooser of the PKCS#12 store, stores the chosen certificate in the
        /// settings, and reports failures after the loading indicator has been hidden.
        /// </summary>
        async private void PickSigningCertificate(object sender, EventArgs e) {
            Logger.Info("Entered PickSigningCertificate");
            Dialogs.ShowLoading(WebSignerResources.LocalizationResources.LoadingStoreReading);
            var appData = AppData.GetInstance();
            // The previous state is kept so the finally block can restore it whatever the outcome
            // of the chooser.
            State previousState = appData.ActualState.CurrentState;
            String errorMessage = null;
            String warnMessage = null;
            appData.ActualState.CurrentState = State.ChoosingCertificate;
            try {
                IStore store = new StorePkcs12();
                store.CheckSettings(appData.Settings);
                // A null result leaves the stored certificate and the view as they were.
                CertificateInfo chosenCert = await store.ChooseCertificate(appData.Settings);
                if (chosenCert != null) {
                    Logger.Info("Chosen certificate from store: " + chosenCert.Certificate.Name);
                    appData.Settings.P12CertificateAlias = chosenCert.Certificate.Name;
                    appData.Settings.P12CertificateDescription = chosenCert.CertificateDescription;
                    appData.Settings.P12LastUsedCertificate = chosenCert.Certificate.Raw;
                    // Choosing a certificate also turns on reuse of the stored certificate, and
                    // LoadSettings then shows the switch as on.
                    appData.Settings.P12UseLastStoredCertificate = true;
                    this.LoadSettings(appData.Settings);
                }
            }
            catch (MissingSettingsException) {
                warnMessage = LocalizationResources.ErrorSettingMissing;
            }
            catch (CanceledByUserException ex) {
                // An empty message suppresses the error alert below, so a cancel only gets logged.
                errorMessage = string.Empty;
                Logger.Error(ex.Message, ex);
            }
            catch (WrongPinException ex) {
                Logger.Error(ex.Message, ex);
                // A wrong password counts as a failed attempt with a UTC timestamp; the warning
                // text comes from the updated attempt count.
                appData.Settings.P12FailedAttempts++;
                appData.Settings.P12LastFailedAttemptInTicks = DateTime.UtcNow.Ticks;
                warnMessage = AppUtils.PasswordLockoutMessage(appData.Settings.P12FailedAttempts);
            }
            catch (Exception ex) {
                errorMessage = ex.Message;
                Logger.Error(errorMessage, ex);
            }
            finally {
                appData.ActualState.CurrentState = previousState;
                Dialogs.HideLoading();
            }
            
            // Alerts are shown only after the finally block, so the loading indicator is gone
            // before the dialog appears.
            if (!string.IsNullOrEmpty(warnMessage)) {
                await Dialogs.ShowAlert(warnMessage);
            }
            
            if (!string.IsNullOrEmpty(errorMessage)) {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
            }
        }

        /// <summary>
        /// Each setting is applied in its own try block, so a failure on one control falls back to
        /// an empty or off value without stopping the rest.
        /// </summary>
        private void LoadSettings(ISettings settings) {
            try {
                if (string.IsNullOrEmpty(settings.P12FilePath)) {
                    _p12FilePath = string.Empty;
                    _entryP12Path.Text = string.Empty;
                } else {
                    _p12FilePath = settings.P12FilePath;
                    _entryP12Path.Text = Path.GetFileName(settings.P12FilePath);
                }
            }
            catch {
                _p12FilePath = string.Empty;
                _entryP12Path.Text = string.Empty;
            }

            try {
                _certDescription.Text = string.IsNullOrEmpty(settings.P12CertificateDescription) ? string.Empty : settings.P12CertificateDescription;
            }
            catch {
                _certDescription.Text = string.Empty;
            }

            try {
                _switcher.IsToggled = settings.P12UseLastStoredCertificate;
            }
            catch {
                _switcher.IsToggled = false;
            }

            try {
                // The flag is set only when the value actually changes, because setting IsToggled
                // to its current value raises no Toggled event and the flag would stay set for the
                // next user toggle.
                if (_biometricsSwitcher.IsToggled ^ settings.P12UseBiometrics) {
                    HasBeenProgrammaticallyToggled = true;
                }
                _biometricsSwitcher.IsToggled = settings.P12UseBiometrics;
            }
            catch {
                _biometricsSwitcher.IsToggled = false;
            }

            // Enable rules: the detail button and the stored-certificate switch need a certificate
            // description, and the chooser and change-password buttons need a file path. For
            // example, with a path set and no description, only the chooser, change password and
            // (if biometrics allow it) the biometrics switch are enabled.
            bool descriptionIsEmpty = string.IsNullOrEmpty(_certDescription.Text);

            _btnCertDetail.IsEnabled = !descriptionIsEmpty;
            _switcher.IsEnabled = !descriptionIsEmpty;

            bool filepathIsEmpty = string.IsNullOrEmpty(_p12FilePath);

            _btnCertChooser.IsEnabled = !filepathIsEmpty;
            _btnChangePassword.IsEnabled = !filepathIsEmpty;

            var biometryStatus = AppUtils.CheckAvailabilityOfBiometrics();
            // The switch stays enabled when biometry is not allowed, so the user can still reach
            // the prompt that offers the system settings.
            _biometricsSwitcher.IsEnabled = (biometryStatus == BiometryStatus.BiometryReady ||
                                            biometryStatus == BiometryStatus.BiometryNotAllowed) && !filepathIsEmpty;
            // With biometry not allowed and a file selected, a switch that is on is forced off and
            // the setting is cleared.
            if ((biometryStatus == BiometryStatus.BiometryNotAllowed & !filepathIsEmpty) && _biometricsSwitcher.IsToggled) {
                HasBeenProgrammaticallyToggled = true;
                _biometricsSwitcher.IsToggled = false;
                settings.P12UseBiometrics = false;
            }
        }

        /// <summary>
        /// Takes the path returned by the file dialog, stores it as the new PKCS#12 file and clears
        /// any certificate chosen from the previous file.
        /// </summary>
        public void FilePickHandle(string filepath) {
            Logger.Info("Entered file pick handle: filepath = " + filepath);

            // A null path, such as from the file dialog, or a file that no longer exists shows an
            // alert that is not awaited and leaves the settings untouched.
            if ((filepath == null) || (!File.Exists(filepath))) {
                _ = Dialogs.ShowAlert(WebSignerResources.LocalizationResources.ErrorDialogTitle, WebSignerResources.LocalizationResources.ErrorNoFilePathFound);
                return;
            }

            var appData = AppData.GetInstance();
            appData.Settings.P12FilePath = filepath;
            appData.Settings.P12CertificateAlias = null;
            appData.Settings.P12CertificateDescription = null;
            appData.Settings.P12LastUsedCertificate = null;
            appData.Settings.P12UseLastStoredCertificate = false;
            // The hash before and after SaveLoadPasswordLockdownInfo is given to
            // SaveLoadBiometricsInfo so the biometric data can follow the newly selected file.
            var oldHash = appData.Settings.P12Hash;
            AppUtils.SaveLoadPasswordLockdownInfo(appData.Settings, filepath);
            var newHash = appData.Settings.P12Hash;
            AppUtils.SaveLoadBiometricsInfo(appData.Settings, oldHash, newHash);
            LoadSettings(appData.Settings);
        }

        private void InitializeViews() {
            Title = WebSignerResources.LocalizationResources.StorePkcs12;

            commonTextSize = sizeMediumLabel;
            Thickness margin = new Thickness(marginLeft, 0, marginRight, 0);

            _switcher = new Switch() { Margin = new Thickness(0, 0, marginRight, 0), HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
            AppStyles.SetSwitcherStyle(_switcher);
            // The stored-certificate switch writes straight into the shared settings on every
            // toggle, whether by the user or by LoadSettings.
            _switcher.Toggled += (s, e) => {
                AppData.GetInstance().Settings.P12UseLastStoredCertificate = _switcher.IsToggled;
            };

            Label settingsHelpLabel = new Label() {
                FontSize = commonTextSize, FontAttributes = FontAttributes.Bold,
                Text = LocalizationResources.SettingsHelpLabel,
                Margin = new Thickness(marginLeft, marginTop, marginRight, marginBottom / 2),
            };
            settingsHelpLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.SettingsGroupColor, AppStyles.SettingsGroupDarkColor);

            Label labelP12FileName = new Label() {
                Text = LocalizationResources.SettingsPkcs12FileName, Margin = margin, FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Start
            };
            labelP12FileName.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _entryP12Path = new Entry() {
                Keyboard = Keyboard.Text,
                Placeholder = LocalizationResources.SettingsPkcs12FileNamePlaceholder,
                Margin = margin, IsReadOnly = true,
                VerticalOptions = LayoutOptions.Start,
            };
            if (Device.RuntimePlatform == Device.iOS) {
                _entryP12Path.SetOnAppTheme<Style>(VisualElement.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            } else {
                _entryP12Path.SetOnAppTheme<Style>(VisualElement.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }

            _btnBrowseP12 = new FaButton(LocalizationResources.SettingsPkcs12SelectFile);
            _btnBrowseP12.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnBrowseP12.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            // The picked path goes to FilePickHandle, which checks it for null and for an existing
            // file.
            _btnBrowseP12.Clicked = async (sender, args) => {
                FilePickHandle(await Dialogs.FileListDialogAsync());
            };

            _btnChangePassword = new FaButton(LocalizationResources.SettingsPkcs12ChangePasswordBtn) {
                Clicked = async (s, e) => {
                    // The page receives the full path held in _p12FilePath, not the file name
                    // shown in the entry.
                    await App.MasterDetailPage.Detail.Navigation.PushAsync(new ChangePasswordPage(_p12FilePath));
                }
            };
            _btnChangePassword.SetButtonStyle(AppStyles.ButtonSecondaryStyle, AppStyles.ButtonSecondaryDarkStyle);
            _btnChangePassword.SetLabelStyle(AppStyles.LabelSecondaryButtonStyle, AppStyles.LabelSecondaryButtonDarkStyle);

            _biometricsSwitcher = new Switch() { Margin = new Thickness(0, 0, marginRight, 0), HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
            AppStyles.SetSwitcherStyle(_biometricsSwitcher);
            // Turning the switch on runs confirmation, a biometry check and password verification,
            // and any path that does not end in success turns the switch back off.
            _biometricsSwitcher.Toggled += async (s, e) => {
                // Skips events caused by code, and clears the flag so the next user toggle is
                // handled.
                if (HasBeenProgrammaticallyToggled) {
                    HasBeenProgrammaticallyToggled = false;
                    return;
                }
                var appData = AppData.GetInstance();
                if (_biometricsSwitcher.IsToggled) {
                    Logger.Info("Securing password with biometrics");
                    if (await Dialogs.ShowConfirm(
                        LocalizationResources.BiometryEnableTitle,
                        LocalizationResources.BiometricsInfo,
                        LocalizationResources.BtnEnable, LocalizationResources.BtnCancelDialog) == false) {
                        HasBeenProgrammaticallyToggled = true;
                        _biometricsSwitcher.IsToggled = false;
                        return;
                    }

                    // When access to biometry is not allowed, the user can open the system
                    // settings, but the switch is turned off either way.
                    if (AppUtils.CheckAvailabilityOfBiometrics() == BiometryStatus.BiometryNotAllowed) {
                        if (await Dialogs.ShowConfirm(
                            LocalizationResources.AccessToBiometryTitle,
                            LocalizationResources.ErrorAccessToBiometry,
                            LocalizationResources.BtnOpenSettings, LocalizationResources.BtnCancelDialog)) {
                            await AppUtils.OpenSystemSettings();
                        }
                        HasBeenProgrammaticallyToggled = true;
                        _biometricsSwitcher.IsToggled = false;
                        return;
                    }
                    bool success = false;
                    try {
                        // Checks the lockout from the stored attempt count and time before the
                        // password dialog is shown.
                        AppUtils.CheckPasswordLockout(appData.Settings.P12FailedAttempts, appData.Settings.P12LastFailedAttemptInTicks);
                        var filePath = appData.Settings.P12FilePath;
                        var password = await Dialogs.PasswordDialogAsync(Path.GetFileName(filePath));
                        // A cancelled password dialog returns here; the finally block still runs
                        // and turns the switch off because success is false.
                        if (password == null) {
                            return;
                        }
                        // The password is verified by loading the file into a BouncyCastle PKCS#12
                        // store; Load throws on a wrong password, so the lines after it run only
                        // for a correct one.
                        var store = new Pkcs12StoreBuilder().Build();
                        using (var fstream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                            store.Load(fstream, password.ToCharArray());
                            // A correct password resets the failed-attempt counter and its
                            // timestamp.
                            appData.Settings.P12FailedAttempts = 0;
                            appData.Settings.P12LastFailedAttemptInTicks = 0;

                            // The verified password is passed to the biometric storage dialog; its
                            // result decides both the alert and the saved P12UseBiometrics value.
                            bool result = await Dialogs.BiometricsSetPasswordDialogAsync(password);
                            if (result) {
                                success = true;
                                await Dialogs.ShowAlert(LocalizationResources.BiometricsActivated);
                            } else {
                                await Dialogs.ShowAlert(LocalizationResources.BiometricsDeactivated);
                            }
                            appData.Settings.P12UseBiometrics = result;
                        }
                    } catch (WebSignerException ex) {
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message);
                    } catch (PasswordBlockedException ex) {
                        await Dialogs.ShowAlert(ex.Message);
                    } catch (Exception ex) {
                        string errorMessage = ex.Message;
                        // Only an exception message containing "wrong password" is counted as a
                        // failed attempt; any other message is shown as a titled error.
                        if (ex.Message.Contains("wrong password")) {
                            appData.Settings.P12FailedAttempts++;
                            appData.Settings.P12LastFailedAttemptInTicks = DateTime.UtcNow.Ticks;
                            errorMessage = AppUtils.PasswordLockoutMessage(appData.Settings.P12FailedAttempts);
                            await Dialogs.ShowAlert(errorMessage);
                        } else {
                            await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
                        }
                    } finally {
                        // Turns the switch off by code after cancel, refusal, a wrong password or
                        // any error, using the flag so that change does not restart this handler.
                        if (!success) {
                            HasBeenProgrammaticallyToggled = true;
                            _biometricsSwitcher.IsToggled = false;
                        }
                    }
                } else {
                    // Turning the switch off only clears the setting.
                    appData.Settings.P12UseBiometrics = false;
                }
            };
            _labelUseBiometrics = new Label() { Text = LocalizationResources.BiometricsLabelSettings, Margin = margin, FontSize = commonTextSize, VerticalOptions = LayoutOptions.Center };
            _labelUseBiometrics.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);
            // Three star-sized columns in a 2:1:1 ratio; its rows and children are added in
            // OnSizeAllocated, which chooses between a side-by-side and a stacked layout.
            _biometricsGrid = new Grid() { ColumnSpacing = 0, RowSpacing = AppStyles.CommonSettingsSpacing, Margin = new Thickness(0, 0, 0, marginBottom / 2) };
            _biometricsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) });
            _biometricsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            _biometricsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            _stackP12 = new StackLayout() {
                VerticalOptions = LayoutOptions.Start,
                Spacing = AppStyles.CommonSettingsSpacing,
                Children = {
                    settingsHelpLabel,
                    labelP12FileName, _entryP12Path, _biometricsGrid,
                }};

            Label settingsCertificateGroupLabel = new Label() {
                FontSize = commonTextSize, FontAttributes = FontAttributes.Bold,
                Text = LocalizationResources.SettingsCertificateGroupLabel,
                Margin = new Thickness(marginLeft, marginTop, marginRight, marginBottom / 2),
                HorizontalOptions = LayoutOptions.Start,
            };
            settingsCertificateGroupLabel.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.SettingsGroupColor, AppStyles.SettingsGroupDarkColor);

            Label labelCertDescription = new Label() {
                Text = LocalizationResources.SettingsCertificateDescription, Margin = margin, FontSize = commonTextSize,
                HorizontalOptions = LayoutOptions.Start
            };
            labelCertDescription.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            Label labelUseStoredCertificate = new Label() {
                Text = LocalizationResources.SettingsUseStoredCertificate, Margin = margin, FontSize = commonTextSize, VerticalOptions = LayoutOptions.Center
            };
            labelUseStoredCertificate.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _certDescription = new Entry() {
                Keyboard = Keyboard.Text,
                Margin = margin,
                VerticalOptions = LayoutOptions.Start,
                IsReadOnly = true,
                Placeholder = LocalizationResources.NoCertificatePlaceholder,
            };
            if (Device.RuntimePlatform == Device.iOS) {
                _certDescription.SetOnAppTheme<Style>(VisualElement.StyleProperty, AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            } else {
                _certDescription.SetOnAppTheme<Style>(VisualElement.StyleProperty, AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }

            _btnCertDetail = new FaButton(LocalizationResources.CertFormDetail) { Margin = new Thickness(marginLeft / 2, 0, marginRight, 0) };
            _btnCertDetail.SetButtonStyle(AppStyles.ButtonSecondaryStyle, AppStyles.ButtonSecondaryDarkStyle);
            _btnCertDetail.SetLabelStyle(AppStyles.LabelSecondaryButtonStyle, AppStyles.LabelSecondaryButtonDarkStyle);
            _btnCertDetail.Clicked = ShowCertDetailClicked;

            _btnCertChooser = new FaButton(LocalizationResources.SettingsSelectCertificate) { Margin = new Thickness(marginLeft, 0, marginRight / 2, 0) };
            _btnCertChooser.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnCertChooser.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            _btnCertChooser.Clicked = PickSigningCertificate;

            // Same 2:1:1 columns as _biometricsGrid with five auto-height rows: group header,
            // description label, description entry, chooser and detail buttons, then
            // stored-certificate label and switch.
            var grid = new Grid() {
                ColumnSpacing = 0, RowSpacing = AppStyles.CommonSettingsSpacing, Margin = new Thickness(0, 0, 0, AppStyles.CommonMargin)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            grid.Children.Add(settingsCertificateGroupLabel, 0, 0);
            Grid.SetColumnSpan(settingsCertificateGroupLabel, 3);

            grid.Children.Add(labelCertDescription, 0, 1);
            Grid.SetColumnSpan(labelCertDescription, 3);
            grid.Children.Add(_certDescription, 0, 2);
            Grid.SetColumnSpan(_certDescription, 3);

            // The chooser takes the wide first column and the detail button spans the two narrow
            // ones, with halved inner margins meeting between them.
            grid.Children.Add(_btnCertChooser.View, 0, 3);
            grid.Children.Add(_btnCertDetail.View, 1, 3);
            Grid.SetColumnSpan(_btnCertDetail.View, 2);

            grid.Children.Add(labelUseStoredCertificate, 0, 4);
            Grid.SetColumnSpan(labelUseStoredCertificate, 2);
            grid.Children.Add(_switcher, 2, 4);

            ScrollView scrollView = new ScrollView {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout() {
                    Children = {
                        _stackP12,
                        grid,
                    }
                }
            };

            Content = new StackLayout() {
                Spacing = 0,
                Children = {
                    scrollView
                }
            };
        }

        /// <summary>
        /// Reads the last used certificate bytes from a new AppSettings object and opens the detail
        /// page only when they are not null.
        /// </summary>
        private async void ShowCertDetailClicked(Object sender, EventArgs e) {
            Logger.Info("Entered ShowCertDetailClicked");
            var certData = new AppSettings().P12LastUsedCertificate;
            if (certData != null) {
                await App.MasterDetailPage.Detail.Navigation.PushAsync(new CertificateDetailPage(certData));
            }
        }

        /// <summary>
        /// Last allocated size; starting at zero means the first real allocation always builds the
        /// biometrics grid layout.
        /// </summary>
        private double height = 0;
        private double width = 0;

        protected override void OnSizeAllocated(double width, double height) {
            base.OnSizeAllocated(width, height);

            // The grid is rebuilt only when the size changes, so repeated allocations of the same
            // size do not add the children again.
            if (width != this.width || height != this.height) {
                this.width = width;
                this.height = height;

                Thickness margin = new Thickness(marginLeft, 0, marginRight, 0);
                // Wide or tablet layout: for example 800x400 puts the browse and change-password
                // buttons side by side in row 0 and the biometrics label and switch in row 1; on a
                // phone, 400x800 takes the stacked branch.
                if (width > height || Device.Idiom == TargetIdiom.Tablet) {
                    _biometricsGrid.RowDefinitions.Clear();
                    _biometricsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    _biometricsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    _btnBrowseP12.Margin = new Thickness(marginLeft, 0, marginRight / 2, 0);
                    _btnChangePassword.Margin = new Thickness(marginLeft / 2, 0, marginRight, 0);
                    _biometricsGrid.Children.Add(_btnBrowseP12.View, 0, 0);
                    _biometricsGrid.Children.Add(_btnChangePassword.View, 1, 0);
                    Grid.SetColumnSpan(_btnChangePassword.View, 2);
                    _biometricsGrid.Children.Add(_labelUseBiometrics, 0, 1);
                    Grid.SetColumnSpan(_labelUseBiometrics, 2);
                    _biometricsGrid.Children.Add(_biometricsSwitcher, 2, 1);
                } else {
                    // Stacked layout: each button spans all three columns in its own row, followed
                    // by the biometrics label and switch in row 2.
                    _biometricsGrid.RowDefinitions.Clear();
                    _biometricsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    _biometricsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    _biometricsGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    _btnBrowseP12.Margin = margin;
                    _btnChangePassword.Margin = margin;
                    _biometricsGrid.Children.Add(_btnBrowseP12.View, 0, 0);
                    Grid.SetColumnSpan(_btnBrowseP12.View, 3);
                    _biometricsGrid.Children.Add(_btnChangePassword.View, 0, 1);
                    Grid.SetColumnSpan(_btnChangePassword.View, 3);
                    _biometricsGrid.Children.Add(_labelUseBiometrics, 0, 2);
                    Grid.SetColumnSpan(_labelUseBiometrics, 2);
                    _biometricsGrid.Children.Add(_biometricsSwitcher, 2, 2);
                }
            }
        }
    }
}
