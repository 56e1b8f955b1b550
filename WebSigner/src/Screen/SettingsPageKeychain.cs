/*
 * Builds the keychain settings screen, which shows the chosen signing certificate's description,
 * lets the user pick a certificate, choose whether to reuse the last stored one, and open its
 * details. One shared page is handed out by GetInstance, which fills the controls from a new
 * AppSettings object on first creation or on request. Picking goes through StoreKeychain: the
 * shared AppData state is switched to ChoosingCertificate for the duration and restored
 * afterwards. The result is written into AppData settings and the controls are refreshed through
 * LoadSettings. The detail button reads the raw certificate from a new AppSettings object, not
 * from AppData.
 */
using System;
using WebSigner.Exceptions;
using WebSigner.Settings;
using WebSigner.Stores;
using WebSigner.View;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using WebSignerResources;
using System.Security.Cryptography.X509Certificates;

namespace WebSigner.Screen
{
    public class SettingsPageKeychain : DefaultContentPage
    {

        /// <summary>
        /// Mirrors KeychainUseLastStoredCertificate. LoadSettings enables it only while a
        /// certificate description is shown.
        /// </summary>
        Switch _switcher;
        /// <summary>
        /// Read-only field for the certificate description. Whether its text is empty decides if
        /// the detail button and the switch are enabled.
        /// </summary>
        Xamarin.Forms.Entry _certDescription;
        FaButton _btnCertDetail;
        FaButton _btnCertChooser;

        #region singleton

        /// <summary>
        /// Shared page handed out by GetInstance. ClearInstance sets it to null so the next
        /// GetInstance call builds a fresh page.
        /// </summary>
        static SettingsPageKeychain _instance { get; set; }

        /// <summary>
        /// A newly created page always loads settings, even when called with false. For example, a
        /// first GetInstance(false) still runs LoadSettings. Later calls with false return the page
        /// with whatever its controls last showed.
        /// </summary>
        public static SettingsPageKeychain GetInstance(bool reloadSettings)
        {
            if (_instance == null)
            {
                _instance = new SettingsPageKeychain();
                reloadSettings = true;
            }

            if (reloadSettings)
            {
                // Values come from a new AppSettings object, not from the AppData settings that
                // the picker and the switch write to.
                _instance.LoadSettings(new AppSettings());
            }

            return _instance;
        }

        public static void ClearInstance()
        {
            _instance = null;
        }

        #endregion
        /// <summary>
        /// Only builds the controls. The entry stays empty and the switch off until LoadSettings
        /// runs, which GetInstance does but direct construction does not.
        /// </summary>
        public SettingsPageKeychain()
        {
            InitializeViews();
        }
        private async void PickSigningCertificate(object sender, EventArgs e)
        {

            Logger.Info("Entered PickSigningCertificate");
            Dialogs.ShowLoading(LocalizationResources.LoadingStoreReading);

            var appData = AppData.GetInstance();
            // The previous state is kept so the finally block can put it back whether the pick
            // succeeds, is cancelled or throws.
            var previousState = appData.ActualState.CurrentState;
            appData.ActualState.CurrentState = State.ChoosingCertificate;

            #region Errors
            string errorMessage = null;
            string warnMessage = null;
            #endregion
            try
            {
                IStore keychainStore = new StoreKeychain();
                // A MissingSettingsException thrown here skips the chooser and produces the
                // untitled warning alert below.
                keychainStore.CheckSettings(appData.Settings);
                var chosenCertificate = await keychainStore.ChooseCertificate(appData.Settings);

                // A null result changes nothing and shows no alert.
                if (chosenCertificate != null)
                {
                    Logger.Info("Chosen certificate from store: " + chosenCertificate.Certificate.Name);
                    appData.Settings.KeychainCertificateAlias = chosenCertificate.Certificate.Name;
                    appData.Settings.KeychainCertificateDescription = chosenCertificate.CertificateDescription;
                    appData.Settings.KeychainLastUsedCertificate = chosenCertificate.Certificate.Raw;
                    // A fresh pick always turns reuse on, so the reload below shows the switch
                    // toggled.
                    appData.Settings.KeychainUseLastStoredCertificate = true;
                    // Refreshes from the AppData settings just written, so the description appears
                    // and the detail button and switch become enabled when it is non-empty.
                    LoadSettings(appData.Settings);
                }
            }
            catch (MissingSettingsException)
            {
                warnMessage = LocalizationResources.ErrorSettingMissing;
            }
            catch (CanceledByUserException ex)
            {
                // Cancellation leaves an empty message, so the IsNullOrEmpty check below shows no
                // alert; the cancellation is only logged.
                errorMessage = string.Empty;
                Logger.Error(ex.Message, ex);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Logger.Error(errorMessage, ex);
            }
            finally
            {
                // Runs before any alert is awaited, so the state is restored and the loading
                // dialog is hidden before the user sees a message.
                appData.ActualState.CurrentState = previousState;
                Dialogs.HideLoading();
            }

            // The warning is shown without a title. Errors get the error dialog title. Both alerts
            // could appear in one call only if both messages were set, which the catch blocks
            // never do.
            if (!string.IsNullOrEmpty(warnMessage))
            {
                await Dialogs.ShowAlert(warnMessage);
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
            }
        }

        /// <summary>
        /// Each property read sits in its own try, so a failing read falls back to an empty
        /// description or a switch turned off instead of aborting the refresh.
        /// </summary>
        void LoadSettings(ISettings settings)
        {

            try
            {
                // Null and empty descriptions both become an empty string, which makes the entry
                // show its placeholder.
                _certDescription.Text = string.IsNullOrEmpty(settings.KeychainCertificateDescription) ?
                    string.Empty : settings.KeychainCertificateDescription;
            }
            catch
            {
                _certDescription.Text = string.Empty;
            }

            try
            {
                _switcher.IsToggled = settings.KeychainUseLastStoredCertificate;
            }
            catch
            {
                _switcher.IsToggled = false;
            }

            // The enable state follows the displayed text, not the stored certificate bytes. With
            // an empty description, the detail button and the switch are disabled, while the
            // chooser is always enabled.
            var enableSwitch = !string.IsNullOrEmpty(_certDescription.Text);
            _btnCertDetail.IsEnabled = enableSwitch;
            _btnCertChooser.IsEnabled = true;
            _switcher.IsEnabled = enableSwitch;
        }

        private void InitializeViews()
        {
            Title = LocalizationResources.StoreKeychain;
            // Android gets the medium label size, other platforms the small one. The value is
            // stored in the inherited commonTextSize used by every label below.
            commonTextSize = App.RuntimePlatform == Device.Android ? sizeMediumLabel : sizeSmallLabel;

            var leftMargin = AppStyles.CommonMargin;
            var rightMargin = AppStyles.CommonMargin;
            var systemVerticalMargin = AppStyles.CommonMargin;
            // Android spacing is 10, elsewhere 5. The heading's bottom margin uses half of it: 5
            // or 2.5.
            var commonSpacing = (App.RuntimePlatform == Device.Android) ? 10 : 5;
            Thickness leftRightMargin = new Thickness(leftMargin, 0, rightMargin, 0);

            // switcher usa certificato salvato
            _switcher = new Switch
            {
                Margin = new Thickness(0, 0, rightMargin, 0),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            AppStyles.SetSwitcherStyle(_switcher);

            // Writes straight into AppData settings. In Xamarin.Forms, setting IsToggled in
            // LoadSettings also raises this event when the value changes, so a reload copies the
            // loaded flag into AppData as well.
            _switcher.Toggled += (s, e) =>
            {
                AppData.GetInstance().Settings.KeychainUseLastStoredCertificate = _switcher.IsToggled;
            };

            // etichetta certificato
            var lblCertificate = new Label
            {
                Text = LocalizationResources.SettingsCertificateGroupLabel,
                Margin = new Thickness(leftMargin, systemVerticalMargin, rightMargin, commonSpacing / 2.0),
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start
            };
            lblCertificate.SetOnAppTheme(Label.TextColorProperty, AppStyles.SettingsGroupColor,
                    AppStyles.SettingsGroupDarkColor);

            // etichetta descrizione certificato
            var lblCertificateDescription = new Label
            {
                Text = LocalizationResources.SettingsCertificateDescription,
                Margin = leftRightMargin,
                FontSize = commonTextSize,                
                HorizontalOptions = LayoutOptions.Start
            };
            lblCertificateDescription.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                        AppStyles.CommonDarkTextColor);

            // etichetta usa certificato
            var lblUseStoredCert = new Label
            {
                Text = LocalizationResources.SettingsUseStoredCertificate,
                Margin = leftRightMargin,
                FontSize = commonTextSize,
                VerticalOptions = LayoutOptions.Center
            };

            lblUseStoredCert.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                        AppStyles.CommonDarkTextColor);

            _certDescription = new Xamarin.Forms.Entry
            {
                Keyboard = Keyboard.Text,
                Margin = leftRightMargin,
                VerticalOptions = LayoutOptions.Start,
                IsReadOnly = true,
                Placeholder = LocalizationResources.NoCertificatePlaceholder
            };
            // iOS uses the style variants with a background for the read-only entry. Other
            // platforms use the plain edit box styles.
            if (Device.RuntimePlatform == Device.iOS)
            {
                _certDescription.SetOnAppTheme(VisualElement.StyleProperty,
                      AppStyles.EditBoxStyleWithBackground, AppStyles.EditBoxDarkStyleWithBackground);
            }
            else
            {
                _certDescription.SetOnAppTheme(VisualElement.StyleProperty,
                              AppStyles.EditBoxStyle, AppStyles.EditBoxDarkStyle);
            }

            // Half left margin because this button sits in the middle of the row, next to the
            // chooser, whose right margin is halved to match.
            _btnCertDetail = new FaButton(LocalizationResources.CertFormDetail, null,
                        FaButtonTextAlignment.CenterLeft)
            {
                Margin = new Thickness(leftRightMargin.Left / 2, 0, rightMargin, 0)
            };
            _btnCertDetail.SetButtonStyle(AppStyles.ButtonSecondaryStyle, AppStyles.ButtonSecondaryDarkStyle);
            _btnCertDetail.SetLabelStyle(AppStyles.LabelSecondaryButtonStyle,
                AppStyles.LabelSecondaryButtonDarkStyle);
            _btnCertDetail.Clicked = ShowCertDetailClicked;

            _btnCertChooser = new FaButton(LocalizationResources.SettingsSelectCertificate, null,
                        FaButtonTextAlignment.CenterLeft)
            {
                Margin = new Thickness(leftRightMargin.Left, 0, rightMargin / 2, 0)
            };
            _btnCertChooser.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnCertChooser.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            _btnCertChooser.Clicked = PickSigningCertificate;

            var grid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = AppStyles.CommonSettingsSpacing,
                Margin = new Thickness(0, 0, 0, AppStyles.CommonMargin)
            };
            // Column widths are 2:1:1. The chooser takes the first half of the button row and the
            // detail button spans the other two columns. On the last row, the label covers three
            // quarters and the switch the final quarter.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });            
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Five auto-sized rows, top to bottom: heading, description label, description entry,
            // the two buttons, and the reuse label with its switch.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            grid.Children.Add(lblCertificate, 0, 0);
            Grid.SetColumnSpan(lblCertificate, 3);
            grid.Children.Add(lblCertificateDescription, 0, 1);
            Grid.SetColumnSpan(lblCertificateDescription, 3);
            
            grid.Children.Add(_certDescription, 0, 2);
            Grid.SetColumnSpan(_certDescription, 3);
            grid.Children.Add(_btnCertChooser.View, 0, 3);
            grid.Children.Add(_btnCertDetail.View, 1, 3);
            Grid.SetColumnSpan(_btnCertDetail.View, 2);                        
            grid.Children.Add(lblUseStoredCert, 0, 4);
            Grid.SetColumnSpan(lblUseStoredCert, 2);
            grid.Children.Add(_switcher, 2, 4);
            
            // The grid sits inside a scroll view so the settings stay reachable when the screen is
            // too short to show them all.
            Content = new StackLayout
            {
                Spacing = 0,
                Children = {
                    new ScrollView {
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Content = new StackLayout {                            
                            Children = {                                
                                grid                                
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Reads the last used certificate bytes from a new AppSettings object; when they are null,
        /// nothing happens. Otherwise a CertificateDetailPage for those bytes is pushed onto the
        /// detail navigation stack of the app's master-detail page.
        /// </summary>
        async void ShowCertDetailClicked(object sender, EventArgs e)
        {
            Logger.Info("Entered ShowCertDetailClicked");
            var cert = new AppSettings().KeychainLastUsedCertificate;

            if (cert != null)
            {
                await App.MasterDetailPage.Detail.Navigation.PushAsync(new CertificateDetailPage(cert));
            }
        }
    }
}
