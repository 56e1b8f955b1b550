/*
 * Builds a settings screen with pickers for the signing store, the app language and the theme, a
 * portal-language switch, and a button that opens the chosen store's own settings page. The
 * constructor creates every view first and then loads stored values into them, while the
 * _firstLoad flag keeps all change handlers inert until that load ends. Store changes go through
 * SaveSettings, which checks support and configuration and then either records the choice, resets
 * the picker, or opens the store's settings page. Language and theme changes are written to the
 * shared AppData settings and applied at once; language changes need confirmation and rebuild the
 * main page. OnSizeAllocated arranges the three sections in two columns when the page is wider
 * than tall, and in one column otherwise.
 */
using System;
using System.Linq;
using NLog;
using WebSigner.Settings;
using WebSigner.Stores;
using WebSigner.View;
using WebSignerResources;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Plugin.StoreReview;
using WebSigner.Exceptions;
using static Xamarin.Forms.PlatformConfiguration.iOSSpecific.Picker;
using iOS = Xamarin.Forms.PlatformConfiguration.iOS;
using UpdateMode = Xamarin.Forms.PlatformConfiguration.iOSSpecific.UpdateMode;

namespace WebSigner.Screen
{
    /// <summary>
    /// Main settings controller
    /// </summary>
    public class SettingsPageMain : DefaultContentPage
    {
        #region Settings fields

        /// <summary>
        /// Holds the friendly names of CertificateStore values; GetSelectedStore maps the selected
        /// string back to the enum by comparing names.
        /// </summary>
        private PickerWithBorder _pickerStore;
        private PickerWithBorder _pickerLanguage;
        private Switch _portalLangSwitcher;        
        private PickerWithBorder _pickerTheme;
        private FaButton _btnStoreSettings;

        /// <summary>
        /// Index of the last applied language and theme; the change handlers compare against these
        /// to ignore an unchanged selection and to roll back a cancelled one.
        /// </summary>
        private int _currentSelectedLanguage;
        private int _currentSelectedTheme;

        /// <summary>
        /// True until LoadSettings finishes; each change handler returns early while it is set, so
        /// selections made in code do not save, ask for confirmation or switch the theme.
        /// </summary>
        private bool _firstLoad = true;        

        private StackLayout _languageStack;
        private StackLayout _chooseStoreStack;

        private Label _labelGeneralSetting;
        private Grid _mainGrid;

        /// <summary>
        /// Last size handled by OnSizeAllocated; starting at zero means the first allocation with a
        /// non-zero dimension always builds the layout.
        /// </summary>
        private double height = 0;
        private double width = 0;

        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public SettingsPageMain()
        {
            // Order matters: LoadSettings looks up indexes in the picker items and sets
            // SelectedIndex, so the pickers must already exist and be filled.
            InitializeViews();
            LoadSettings(new AppSettings());
        }        

        /// <summary>
        /// Save settings
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">args</param>
        private async void SaveSettings(object sender, EventArgs e)
        {
            Logger.Info("Entered Save settings");
            // SaveSettings is attached to the store picker's SelectedIndexChanged, so it also
            // fires while LoadSettings sets the initial index; this return skips that case.
            if (_firstLoad)
            {
                return;
            }

            // The store choice is assigned on a new AppSettings instance, not on the shared
            // AppData settings used by the language and theme handlers.
            ISettings settings = new AppSettings();            

            var store = GetSelectedStore();            
            // None needs no check: it is assigned directly and the store settings button is
            // disabled, because no settings page belongs to it.
            if (store == CertificateStore.None)
            {
                settings.Store = store;                
                _btnStoreSettings.IsEnabled = false;
                return;
            }

            //Check store if is functional. If not, show notification and open STORE SETTINGS
            IStore storeToHandle = null;
            Page storeToOpen = null;
            // Pairs each store with its IStore implementation and its settings page; any other
            // value leaves both null, so nothing is checked or assigned.
            switch (store)
            {
                case CertificateStore.Pkcs12:
                    Logger.Info("Checking Pkcs12 store");
                    storeToHandle = new StorePkcs12();
                    storeToOpen = SettingsPageP12.GetInstance(true);
                    break;
                case CertificateStore.KeyPointWithGridCard:
                    Logger.Info("Checking KeyPointWithGridCard store");
                    storeToHandle = new StoreGridCard();
                    storeToOpen = SettingsPageKeypointGrid.GetInstance(true);
                    break;
                case CertificateStore.Keychain:
                    Logger.Info("Checking Keychain store");
                    storeToHandle = new StoreKeychain();
                    storeToOpen = SettingsPageKeychain.GetInstance(true);
                    break;
                default:
                    break;
            }

            if (storeToHandle != null)
            {
                try
                {
                    // Support is reported by throwing StoreNotSupportedException, which is caught
                    // below; the store is only assigned once this call returns.
                    storeToHandle.IsStoreSupported();

                    settings.Store = store;                    
                    _btnStoreSettings.IsEnabled = true;

                    // This runs after the assignment, so a store with incomplete settings stays
                    // selected and the button stays enabled while MissingSettingsException sends
                    // the user to its page.
                    storeToHandle.CheckSettings(settings);
                }
                catch (StoreNotSupportedException ex)
                {
                    await Dialogs.ShowAlert(ex.Message);
                    // Index 0 is the None entry, added first in InitializeViews; changing the
                    // index raises SelectedIndexChanged again, so SaveSettings runs with None and
                    // assigns it.
                    _pickerStore.SelectedIndex = 0;
                    _btnStoreSettings.IsEnabled = false;
                    return;
                }
                catch (MissingSettingsException)
                {
                    // The store's settings page is pushed first and the missing-settings alert is
                    // shown afterwards; the selection is kept.
                    await App.MasterDetailPage.Detail.Navigation.PushAsync(storeToOpen);
                    await Dialogs.ShowAlert(LocalizationResources.ErrorStoreSettingsMissing);
                    return;
                }
            }
        }

        /// <summary>
        /// Load settings
        /// </summary>
        /// <param name="settings">Setting object</param>
        private void LoadSettings(ISettings settings)
        {
            Logger.Info("Entered Load settings");

            // Defaults to None so the finally block still selects the None entry if reading
            // settings.Store throws; that exception then propagates, the rest is skipped and
            // _firstLoad stays true.
            var certificateStore = CertificateStore.None;
            try
            {
                certificateStore = settings.Store;
            }
            finally
            {
                // IndexOf gives -1 when the name is not among the items, for example Keychain on a
                // device where it was not added, which leaves the picker with no selection.
                _pickerStore.SelectedIndex = _pickerStore.Items.IndexOf(certificateStore.ToFriendlyName());
            }

            // The store settings button is usable only for a real store.
            _btnStoreSettings.IsEnabled = certificateStore != CertificateStore.None;

            // In case that we dont have language stored yet, use the Device language
            var appLanguage = settings.AppLanguage;
            if (string.IsNullOrEmpty(appLanguage))
            {
                // An empty or null stored language falls back to the device language for the
                // display only; nothing is written back here.
                appLanguage = AppUtils.GetDeviceLanguage();
            }
            // Code is turned into a friendly name and then into an index; a language outside the
            // two listed items gives -1, which is also stored as the current language.
            var langIdx = _pickerLanguage.Items.IndexOf(AppUtils.LanguageCodeToFriendlyName(appLanguage));
            _pickerLanguage.SelectedIndex = langIdx;
            _currentSelectedLanguage = langIdx;

            var appTheme = settings.Theme;
            // Relies on the picker order System, Light, Dark matching OSAppTheme's Unspecified,
            // Light, Dark values 0, 1 and 2, e.g. a stored Dark selects index 2.
            _pickerTheme.SelectedIndex = (int)appTheme;
            _currentSelectedTheme = (int)appTheme;

            _portalLangSwitcher.IsToggled = settings.UsePortalLanguage;
            // Cleared only after every control has its value, so from now on only user changes
            // reach the handlers.
            _firstLoad = false;
        }

        /// <summary>
        /// Return selected store from picker
        /// </summary>
        /// <returns>Certificate store enum</returns>
        private CertificateStore GetSelectedStore()
        {
            // SelectedItem is null when nothing is selected; Equals(null) is false for every name,
            // so that case returns None.
            var store = _pickerStore.SelectedItem as string;
            if (CertificateStore.Pkcs12.ToFriendlyName().Equals(store))
            {
                return CertificateStore.Pkcs12;
            }
            if (CertificateStore.KeyPointWithGridCard.ToFriendlyName().Equals(store))
            {
                return CertificateStore.KeyPointWithGridCard;
            }
            if (CertificateStore.Keychain.ToFriendlyName().Equals(store))
            {
                return CertificateStore.Keychain;
            }
            return CertificateStore.None;
        }

        /// <summary>
        /// Init screen elements
        /// </summary>
        private void InitializeViews()
        {
            Title = LocalizationResources.SettingsTitle;

            commonTextSize = sizeMediumLabel;

            var leftMargin = AppStyles.CommonMargin;
            var rightMargin = AppStyles.CommonMargin;
            var topMargin = AppStyles.CommonMargin;

            // Halved for the bottom margin of the general title, e.g. 10 gives 5.
            var spacing = 10;

            var commonMargin = new Thickness(leftMargin, 0, rightMargin, 0);

            _labelGeneralSetting = new Label
            {
                Text = LocalizationResources.SettingsGeneralTitle,
                Margin = new Thickness(leftMargin, topMargin, rightMargin, spacing / 2),
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start
            };
            _labelGeneralSetting.SetOnAppTheme(Label.TextColorProperty, AppStyles.SettingsGroupColor, AppStyles.SettingsGroupDarkColor);

            var hStackLeftTitle = new Label { Text = LocalizationResources.SettingsSignignMethodTitle, FontSize = commonTextSize, HorizontalOptions = LayoutOptions.Start, Margin = commonMargin };
            hStackLeftTitle.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            var hStackLanguageLeftTitle = new Label { Text = LocalizationResources.SettingsLanguage, FontSize = commonTextSize, HorizontalOptions = LayoutOptions.Start, Margin = commonMargin };
            hStackLanguageLeftTitle.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _pickerStore = new PickerWithBorder { Title = LocalizationResources.SettingsSignignMethodTitle, Margin = commonMargin, VerticalOptions = LayoutOptions.Start };
            _pickerStore.SetOnAppTheme(Picker.TextColorProperty, AppStyles.EditBoxTextColor, AppStyles.EditBoxTextDarkColor);

            // Background colours for the pickers are set on iOS only; other platforms keep the
            // PickerWithBorder default.
            if (Device.RuntimePlatform == Device.iOS)
            {
                _pickerStore.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.EditBoxBackgroundColor, AppStyles.EditBoxBackgroundDarkColor);
            }

            // On iOS the selection is committed only when the user finishes with the picker rather
            // than while scrolling, so SaveSettings runs once per choice.
            _pickerStore.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);


            _pickerLanguage = new PickerWithBorder { Title = LocalizationResources.SettingsLanguage, Margin = commonMargin, VerticalOptions = LayoutOptions.Start };
            _pickerLanguage.SetOnAppTheme(Picker.TextColorProperty, AppStyles.EditBoxTextColor, AppStyles.EditBoxTextDarkColor);

            if (Device.RuntimePlatform == Device.iOS)
            {
                _pickerLanguage.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.EditBoxBackgroundColor, AppStyles.EditBoxBackgroundDarkColor);
            }

            _pickerLanguage.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);

            // The item order defines the indexes kept in _currentSelectedLanguage and compared in
            // the handler below.
            _pickerLanguage.Items.Add(LocalizationResources.LanguageEn);
            _pickerLanguage.Items.Add(LocalizationResources.LanguageSk);
            _pickerLanguage.SelectedIndexChanged += async (s, e) =>
            {
                if (_firstLoad)
                {
                    return;
                }

                // An unchanged index needs no action; this also ends the second event raised when
                // the cancel branch below restores the old index.
                if (_pickerLanguage.SelectedIndex == _currentSelectedLanguage)
                {
                    return; // avoid reset only when user opens and closes the select language page
                }

                var confirmResult = await Dialogs.ShowConfirm(
                    LocalizationResources.SettingsApplyLanguage,
                    null,
                    LocalizationResources.BtnApplyDialog,
                    LocalizationResources.BtnCancelDialog
                );

                if (confirmResult)
                {
                    // Writes to the shared AppData settings instance, unlike SaveSettings.
                    var settings = AppData.GetInstance().Settings;

                    settings.AppLanguage = AppUtils.LanguageFriendlyNameToCode(_pickerLanguage.SelectedItem as string);
                    // Recorded before applying so later selections compare against the newly
                    // applied language.
                    _currentSelectedLanguage = _pickerLanguage.SelectedIndex;

                    App.SetCulture(settings.AppLanguage);

                    // Leaves this page: Detail is replaced with a new navigation page wrapping the
                    // main page, created after the culture has been set.
                    App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(AppData.GetInstance().ShowMainPage());
                }
                else
                {
                    // On cancel the previous index is restored; this raises SelectedIndexChanged
                    // again, which the equality check above stops.
                    _pickerLanguage.SelectedIndex = _currentSelectedLanguage;
                }
            };

            _portalLangSwitcher = new Switch()
            {
                Margin = new Thickness(0, 0, rightMargin, 0),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
            };
            AppStyles.SetSwitcherStyle(_portalLangSwitcher);
            // Each toggle after loading is written straight to the shared settings, with no
            // confirmation.
            _portalLangSwitcher.Toggled += (object s, ToggledEventArgs e) => {
                if (_firstLoad)
                {
                    return;
                }
                AppData.GetInstance().Settings.UsePortalLanguage = _portalLangSwitcher.IsToggled;
            };
            var langLabel = new Label
            {
                Text = LocalizationResources.SettingsPortalLanguage,
                Margin = commonMargin,
                FontSize = commonTextSize,
                VerticalOptions = LayoutOptions.Center
            };
            langLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);


            var hStackThemeLeftTitle = new Label { Text = LocalizationResources.SettingsTheme, FontSize = commonTextSize, HorizontalOptions = LayoutOptions.Start, Margin = commonMargin };
            hStackThemeLeftTitle.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            _pickerTheme = new PickerWithBorder { Title = LocalizationResources.SettingsTheme, Margin = commonMargin, VerticalOptions = LayoutOptions.Start };
            _pickerTheme.SetOnAppTheme(Picker.TextColorProperty, AppStyles.EditBoxTextColor, AppStyles.EditBoxTextDarkColor);

            if (Device.RuntimePlatform == Device.iOS)
            {
                _pickerTheme.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.EditBoxBackgroundColor, AppStyles.EditBoxBackgroundDarkColor);
            }

            _pickerTheme.On<iOS>().SetUpdateMode(UpdateMode.WhenFinished);

            // Order must match the OSAppTheme values, because the handler casts the selected index
            // directly to OSAppTheme.
            _pickerTheme.Items.Add(LocalizationResources.ThemeSystem);
            _pickerTheme.Items.Add(LocalizationResources.ThemeLight);
            _pickerTheme.Items.Add(LocalizationResources.ThemeDark);

            // Unlike language, a theme change is applied at once without confirmation.
            _pickerTheme.SelectedIndexChanged += (s, e) => {
                if (_firstLoad)
                {
                    return;
                }

                if (_pickerTheme.SelectedIndex == _currentSelectedTheme)
                {
                    return; // avoid reset only when user opens and closes the select theme page
                }

                var settings = AppData.GetInstance().Settings;

                _currentSelectedTheme = _pickerTheme.SelectedIndex;

                // Index to enum, e.g. index 1, the Light entry, becomes OSAppTheme.Light; it is
                // saved, kept on App, passed to AppUtils.ChangeTheme and set as UserAppTheme,
                // where Unspecified follows the system theme.
                var selectedTheme = (OSAppTheme)_currentSelectedTheme;
                settings.Theme = selectedTheme;
                App.CurrentAppTheme = selectedTheme;
                
                AppUtils.ChangeTheme(selectedTheme);

                Application.Current.UserAppTheme = selectedTheme;
            };

            // None and Pkcs12 are always listed; Keychain is listed only when its IsStoreSupported
            // does not throw.
            _pickerStore.Items.Add(CertificateStore.None.ToFriendlyName());
            _pickerStore.Items.Add(CertificateStore.Pkcs12.ToFriendlyName());
            if (IsStoreSupported(new StoreKeychain()))
            {
                _pickerStore.Items.Add(CertificateStore.Keychain.ToFriendlyName());
            }
            // From here on every store selection runs SaveSettings, which stays inert until
            // LoadSettings clears _firstLoad.
            _pickerStore.SelectedIndexChanged += SaveSettings;

            // The arrow shares the picker's grid cell and is aligned right, so it is drawn over
            // the picker; tapping it passes the picker to AppUtils.FocusTask.
            var arrowSettingsStore = new Label {  Margin =  new Thickness(0, 4, rightMargin + 10, 0), Text = AppStyles.FaDownArrow, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
            arrowSettingsStore.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.LabelArrowStyle, AppStyles.LabelArrowDarkStyle);

            var storeTapGestureRecognizer = new TapGestureRecognizer();
            storeTapGestureRecognizer.Tapped += async (sender, e) => {
                await AppUtils.FocusTask(_pickerStore);
            };
            arrowSettingsStore.GestureRecognizers.Add(storeTapGestureRecognizer);

            var hStackLeftGrid = new Grid { ColumnSpacing = 0, RowSpacing = 0};
            hStackLeftGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star)});
            hStackLeftGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            hStackLeftGrid.Children.Add(_pickerStore, 0, 0);
            hStackLeftGrid.Children.Add(arrowSettingsStore, 0, 0);

            var languageArrow = new Label { Margin = new Thickness(0, 4, rightMargin + 10, 0), Text = AppStyles.FaDownArrow, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
            languageArrow.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.LabelArrowStyle, AppStyles.LabelArrowDarkStyle);

            var languageTapGestureRecognizer = new TapGestureRecognizer();
            languageTapGestureRecognizer.Tapped += async (sender, e) => {
                await AppUtils.FocusTask(_pickerLanguage);
            };
            languageArrow.GestureRecognizers.Add(languageTapGestureRecognizer);

            // Two columns in a 3:1 ratio: row 0 holds the picker and its arrow spanning both
            // columns, row 1 puts the portal label in the wide column and the switch in the narrow
            // one.
            var hStackLanguageGrid = new Grid { ColumnSpacing = 0, RowSpacing = AppStyles.CommonSettingsSpacing};
            
            hStackLanguageGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(3, GridUnitType.Star) });
            hStackLanguageGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            hStackLanguageGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            hStackLanguageGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            hStackLanguageGrid.Children.Add(_pickerLanguage, 0, 0);
            Grid.SetColumnSpan(_pickerLanguage, 2);
            hStackLanguageGrid.Children.Add(languageArrow, 0, 0);
            Grid.SetColumnSpan(languageArrow, 2);

            hStackLanguageGrid.Children.Add(langLabel, 0, 1);
            hStackLanguageGrid.Children.Add(_portalLangSwitcher, 1, 1);

            var themeArrow = new Label { Margin = new Thickness(0, 4, rightMargin + 10, 0), Text = AppStyles.FaDownArrow, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
            themeArrow.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.LabelArrowStyle, AppStyles.LabelArrowDarkStyle);

            var themeTapGestureRecognizer = new TapGestureRecognizer();
            themeTapGestureRecognizer.Tapped += async (sender, e) => {
                await AppUtils.FocusTask(_pickerTheme);
            };
            themeArrow.GestureRecognizers.Add(themeTapGestureRecognizer);

            var hStackThemeListGrid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
            hStackThemeListGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            hStackThemeListGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });


            hStackThemeListGrid.Children.Add(_pickerTheme, 0, 0);
            hStackThemeListGrid.Children.Add(themeArrow, 0, 0);

            // Starts disabled; LoadSettings and SaveSettings enable it for any store other than
            // None.
            _btnStoreSettings = new FaButton(LocalizationResources.SettingsStoreBtn, null)
            {
                Margin = commonMargin,
                IsEnabled = false
            };
            _btnStoreSettings.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnStoreSettings.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            // Only Pkcs12 and Keychain open a page from here; any other selection leaves the
            // button doing nothing.
            _btnStoreSettings.Clicked = async (sender, args) =>
            {
                var store = GetSelectedStore();
                switch (store)
                {
                    case CertificateStore.Pkcs12:
                        Logger.Info("Showing P12 settings page");
                        await App.MasterDetailPage.Detail.Navigation.PushAsync( SettingsPageP12.GetInstance(true));
                        break;
                    case CertificateStore.Keychain:
                        Logger.Info("Showing System Keychain page");
                        await App.MasterDetailPage.Detail.Navigation.PushAsync( SettingsPageKeychain.GetInstance(true));
                        break;
                };
            };

            // Both stacks are built once here and placed into _mainGrid only by OnSizeAllocated.
            _languageStack = new StackLayout() { Spacing = AppStyles.CommonSettingsSpacing, Children = { hStackLanguageLeftTitle, hStackLanguageGrid, hStackThemeLeftTitle, hStackThemeListGrid } };

            _chooseStoreStack = new StackLayout() {  Spacing = AppStyles.CommonSettingsSpacing, Children = { hStackLeftTitle, hStackLeftGrid, _btnStoreSettings.View } };

            ScrollView scroll = new ScrollView { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.FillAndExpand };
            // Stays empty until the first OnSizeAllocated call fills its rows, columns and
            // children.
            _mainGrid = new Grid() { RowSpacing = AppStyles.CommonSettingsSpacing };
            scroll.Content = _mainGrid;

            Content = scroll;
        }

        /// <summary>
        /// Check if store is supported
        /// </summary>
        /// <param name="store">Store to check</param>
        /// <returns>Store supported state</returns>
        private bool IsStoreSupported(IStore store)
        {
            // Turns the throwing support check into a bool; exceptions of any other type still
            // propagate.
            try
            {
                store.IsStoreSupported();
                return true;
            }
            catch (StoreNotSupportedException)
            {
                return false;
            }
        }



        /// <summary>
        /// The page can receive repeated calls with the same size; the layout is rebuilt only when
        /// width or height differs from the last handled values.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (width != this.width ||
                height != this.height)
            {
                this.width = width;
                this.height = height;

                // landscape
                if(width > height)
                {
                    // Row and column definitions are cleared before the children are placed again
                    // for the new orientation.
                    _mainGrid.ColumnDefinitions.Clear();
                    _mainGrid.RowDefinitions.Clear();

                    _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                    _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                    // Two equal star columns, each taking half of the width, with languages on the
                    // left and the store on the right under a title spanning both.
                    _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });


                    _mainGrid.Children.Add(_labelGeneralSetting, 0, 0);
                    Grid.SetColumnSpan(_labelGeneralSetting, 2);
                    _mainGrid.Children.Add(_languageStack, 0, 1);
                    _mainGrid.Children.Add(_chooseStoreStack, 1, 1);
                }
                // portrait
                else
                {
                    _mainGrid.ColumnDefinitions.Clear();
                    _mainGrid.RowDefinitions.Clear();

                    // Three auto rows in one full-width column: title, language and theme section,
                    // then the store section.
                    _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                    _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                    _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                    _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                   
                    _mainGrid.Children.Add(_labelGeneralSetting, 0, 0);
                    _mainGrid.Children.Add(_languageStack, 0, 1);
                    _mainGrid.Children.Add(_chooseStoreStack, 0, 2);
                }
            }
        }
    }
}
