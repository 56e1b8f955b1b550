/*
 * Shows a document page by page in a web view and runs a signing flow through a portal proxy
 * client. The constructor builds the views, then hands Initialize to AppUtils.InvokeOnMainThread.
 * Initialize loads a saved CurrentDocument from AppData, or makes a new one and fetches its
 * document info. It then shows the current page through GetPage, which fills CachedPages on demand
 * and saves the document. The pager taps and the go-to-page dialog all go through GetPage, which
 * keeps CurrentPage and the document's CurrentPageNumber in step. The sign button picks an IStore
 * from settings. SignAction then runs sign init, hash signing on the store and sign finish, clears
 * the document state and opens a success page.
 */
using NLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using WebSigner.Exceptions;
using WebSigner.Menu;
using WebSigner.QesPortalProxyClient;
using WebSigner.QesPortalProxyClient.Protocols.Protocol1;
using WebSigner.Settings;
using WebSigner.Stores;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    public class SignPage : DefaultContentPage
    {
        /// <summary>
        /// Shows the current page through LoadHtml; GetPage loads it with null when fetching a page
        /// fails.
        /// </summary>
        private CustomWebView _view;
        /// <summary>
        /// Each SignPage has its own pager controls, set in InitializeViews.
        /// </summary>
        private Label _labelPages;
        /// <summary>
        /// Each frame sits in the same grid cell as its chevron label and shares its tap
        /// recognizer. PagerButtonsVisibility enables and disables a frame and its label together.
        /// </summary>
        private Frame _borderNextPage, _borderPrevPage;
        private Label _prevPageLabelBtn, _nextPageLabelBtn;
        /// <summary>
        /// Stays null in view-only mode because InitializeViews creates it only when ViewMode is
        /// off, so SetSignButtonEnabled checks for null.
        /// </summary>
        private FaButton _signToolbarBtn;

        /// <summary>
        /// Shared AppData instance from AppData.GetInstance; it holds the settings, the input
        /// parameters, the saved document and the proxy client.
        /// </summary>
        public readonly AppData _appData;

        /// <summary>
        /// Null until Initialize loads or creates it, and set back to null by CleanUp and
        /// FullCleanUp.
        /// </summary>
        public CurrentDocument _currentDocument;

        /// <summary>
        /// Zero-based index of the page shown; -1 means no page is chosen yet. Initialize sets it
        /// to 0 once the document reports pages, or restores it from CurrentPageNumber.
        /// </summary>
        private int CurrentPage { get; set; } = -1;
        /// <summary>
        /// Cast to the Protocol1 client in Initialize; if the client is another type, the cast
        /// throws and Initialize's catch shows the error.
        /// </summary>
        private WebSignerClientProtocol1 webSignerClient;
        /// <summary>
        /// Root layout: row 0 holds the web view, row 1 holds the page label and the two pager
        /// buttons.
        /// </summary>
        private Grid _stackSign;

        public SignPage()
        {
            // The views are built before Initialize is queued, because Initialize and GetPage
            // write to the pager controls and the sign button.
            Logger.Info("Constructing SignPage");
            _appData = AppData.GetInstance();
            InitializeViews();
            AppUtils.InvokeOnMainThread(Initialize);
        }

        public async Task Initialize()
        {
            Logger.Info($"Initialize SignPage - actual app state = {_appData.ActualState.CurrentState}");

            string errorMessage = null;

            try
            {
                Dialogs.ShowLoading(LocalizationResources.LoadingInitializingApp);

                // May return null when nothing is saved; that case is handled below by creating an
                // empty CurrentDocument.
                _currentDocument = _appData.LoadDocument();

                // When the proxy client is not current, CleanUp drops the loaded document and
                // clears AppData. The null check below then creates a fresh document, which needs
                // its info fetched again.
                if (!_appData.IsWebSignerProxyClientActual())
                {
                    CleanUp();
                }

                webSignerClient = (WebSignerClientProtocol1)_appData.GetWebSignerProxyClient();

                if (_currentDocument == null)
                {
                    _currentDocument = new CurrentDocument();
                }

                // Either missing field means the document is new or incomplete, so its info is
                // fetched again; otherwise the saved page number is reused.
                if (_currentDocument.DocumentInfo == null || _currentDocument.CachedPages == null)
                {
                    Logger.Info($"check page number from last state");

                    SetSignButtonEnabled(true);

                    // Without input parameters there is nothing to fetch, so the sign button is
                    // disabled and the home screen is shown instead.
                    if (_appData.InputParamsAreSet())
                    {
                        Dialogs.ShowLoading(LocalizationResources.LoadingDocumentInfo);

                        // Only this call fetches document info, so MaxPages stays as the empty
                        // document left it whenever input parameters are missing.
                        _currentDocument.DocumentInfo = await webSignerClient.GetDocumentInfoAsync();

                        // Only a document with at least one page moves the page index from -1 to 0
                        // and marks the app state Initialized.
                        if (_currentDocument.MaxPages > 0)
                        {
                            CurrentPage = 0;
                            _appData.ActualState.CurrentState = State.Initialized;
                        }
                    }
                    else
                    {
                        await Task.Delay(100);
                        SetSignButtonEnabled(false);
                        BackToHomeScreen();
                    }
                }
                else
                {
                    // restore page number
                    CurrentPage = _currentDocument.CurrentPageNumber;
                }

                Logger.Debug("ending initialization");

                Dialogs.HideLoading();

                Logger.Info("stack sign is visible");

                // The page is fetched only when input parameters exist, matching the check above
                // that decides whether document info was loaded.
                if (_appData.InputParamsAreSet())
                {
                    await GetPage(CurrentPage);
                }

                SetSignButtonEnabled(true);
                MenuPage.GetInstance().EnableDocsMenu(true, false);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                // The message is kept and the alert is awaited after the catch, so the loading
                // dialog is already hidden when the alert appears.
                errorMessage = e.Message;
                Dialogs.HideLoading();
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                // A null-reference message during setup is shown to the user as an invalid
                // document rather than as the raw runtime text.
                if(errorMessage.Contains("Object reference not set to an instance of an object"))
                {
                    errorMessage = LocalizationResources.NotValidDocument;
                }
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
                // After the alert, all stored document state is cleared with the error flag set
                // and the user is sent back home.
                FullCleanUp(true);
                BackToHomeScreen();
            } 
        }

        private static void BackToHomeScreen()
        {
            // Replaces the detail page with a new navigation page around HomeScreen and closes the
            // side menu by setting IsPresented to false.
            App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new HomeScreen());
            App.MasterDetailPage.IsPresented = false;
        }

        //enables or disables NEXT PAGE and PREVIOUS PAGE buttons
        private void PagerButtonsVisibility()
        {
            if(_currentDocument == null)
            {
                return;
            }

            // Both buttons stay disabled while CachedPages is null. Example with MaxPages 5: on
            // page index 0 only next is enabled, and on index 4 only previous is enabled.
            if (_currentDocument.CachedPages != null && CurrentPage != 0)
            {
                _prevPageLabelBtn.IsEnabled = true;
                _borderPrevPage.IsEnabled = true;
            }
            else
            {
                _prevPageLabelBtn.IsEnabled = false;
                _borderPrevPage.IsEnabled = false;
            }

            if (_currentDocument.CachedPages != null && CurrentPage != _currentDocument.MaxPages - 1)
            {
                _nextPageLabelBtn.IsEnabled = true;
                _borderNextPage.IsEnabled = true;
            }
            else
            {
                _nextPageLabelBtn.IsEnabled = false;
                _borderNextPage.IsEnabled = false;
            }
        }

        /// <summary>
        /// Async void because it is a tap handler. GetPage rethrows its failures, and this handler
        /// shows them as an alert.
        /// </summary>
        private async void NextPageButtonOnClicked(object sender, EventArgs eventArgs)
        {
            //Number of pages in the document
            if (CurrentPage < _currentDocument.MaxPages - 1)
            {
                try
                {
                    await GetPage(CurrentPage + 1);
                }
                catch (Exception e)
                {
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, e.Message);
                }
            }
        }

        private async void PrevPageButtonOnClicked(object sender, EventArgs eventArgs)
        {
            // Moves back only from index 1 or higher.
            if (CurrentPage > 0)
            {
                try
                {
                    await GetPage(CurrentPage - 1);
                }
                catch (Exception e)
                {
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, e.Message);
                }
            }
        }

        private async void GoToPageClicked(object sender, EventArgs e)
        {
            // The dialog gets the page count and the one-based current page, and returns a
            // one-based page or null. Example: entering 3 when MaxPages is 10 calls GetPage(2).
            int? page = await Dialogs.GotToPageDialogAsync(_currentDocument.MaxPages, CurrentPage + 1);
            if (page != null && page > 0 && page <= _currentDocument.MaxPages)
            {
                try
                {
                    await GetPage((int)page - 1);
                }
                catch (Exception ex)
                {
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message);
                }
            }
        }

        /// <summary>
        /// CurrentPage and CurrentPageNumber are set before any fetch, so they hold the requested
        /// index even if loading fails. The cache is indexed from zero while the server call is
        /// one-based. A fetched page is stored and the whole document saved, so a later Initialize
        /// can show it from cache. If CachedPages is null nothing loads, but the finally block
        /// still updates the pager and hides the loading dialog.
        /// </summary>
        private async Task GetPage(int pageNumber)
        {
            try
            {
                Logger.Info($"get page {pageNumber + 1}");

                Dialogs.ShowLoading(string.Format(LocalizationResources.LoadingGettingPage, pageNumber + 1));
                CurrentPage = pageNumber;
                _currentDocument.CurrentPageNumber = pageNumber;

                if (_currentDocument.CachedPages != null)
                {
                    var page = _currentDocument.CachedPages[pageNumber];

                    if (page == null)
                    {
                        Logger.Info($"page {pageNumber + 1} is not cached, need to call document page");
                        // Example: pageNumber 0 requests page 1 from the server and caches it at
                        // index 0.
                        page = await webSignerClient.GetDocumentPageAsync(pageNumber + 1);
                        _currentDocument.CachedPages[pageNumber] = page;
                        _appData.SaveDocument(_currentDocument);
                    }

                    _view.LoadHtml(page.DataFilePath, page.UnableToVisualize);

                    PagerButtonsVisibility();
                    UpdatePageNotification();
                }
            }
            catch (Exception)
            {
                // Clears the web view so a failed page does not leave the previous page on screen,
                // then rethrows for the caller's alert.
                _view.LoadHtml(null, false);
                throw;
            }
            finally
            {
                PagerButtonsVisibility();
                Dialogs.HideLoading();
            }
        }

        private void UpdatePageNotification()
        {
            // Example: CurrentPage 2 with MaxPages 10 gives "…: 3/10". Tapping this label opens
            // the go-to-page dialog.
            _labelPages.Text = $"{LocalizationResources.PageLabel}: {CurrentPage + 1}/{_currentDocument.MaxPages}";
        }

        private async void SignButtonOnClicked(object sender, EventArgs eventArgs)
        {
            Logger.Info("Entered SignButtonOnClicked");

            string showError = string.Empty;

            try
            {
                // The button stays disabled while the flow runs and is re-enabled on each exit
                // path that SignAction or the catches below take.
                SetSignButtonEnabled(false);

                IStore store = null;
                // Maps the configured certificate store to its IStore. CertificateStore.None
                // throws MissingSettingsException. Any value not listed leaves store null, so
                // nothing is signed.
                switch (_appData.Settings.Store)
                {
                    case CertificateStore.Pkcs12:
                        Logger.Info("Signing via Pkcs12 store");
                        store = new StorePkcs12();
                        break;
                    case CertificateStore.KeyPointWithGridCard:
                        Logger.Info("Signing via KeyPointWithGridCard store");
                        store = new StoreGridCard();
                        break;
                    case CertificateStore.Keychain:
                        Logger.Info("Signing via internal devices KeyStore");
                        store = new StoreKeychain();
                        break;
                    case CertificateStore.None:
                        Logger.Info("No store selected for signing");
                        throw new MissingSettingsException();
                }

                if (store != null)
                {
                    // CheckSettings runs before SignAction, so any MissingSettingsException,
                    // including the one thrown for None, reaches the catch below.
                    store.CheckSettings(_appData.Settings);
                    await SignAction(store);
                }
            }
            catch (MissingSettingsException)
            {
                SetSignButtonEnabled(true);
                await Dialogs.ShowAlert(LocalizationResources.ErrorSettingMissing);
                // After the alert, the main settings page replaces the current detail page so the
                // missing setting can be filled in.
                App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SettingsPageMain());
                return;
            }
            catch (Exception ex)
            {
                SetSignButtonEnabled(true);
                // Only errors from store setup or from SignAction's biometry hint step arrive
                // here; SignAction handles errors from its own signing steps.
                showError = ex.Message;
            }

            if (!string.IsNullOrEmpty(showError))
            {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, showError);
            }
        }

        /// <summary>
        /// Signs in three server-driven steps around the chosen store, and maps failures to
        /// warnings (shown without a title) or errors (shown with ErrorDialogTitle).
        /// </summary>
        private async Task SignAction(IStore signAction)
        {
            Logger.Info("Entered SignAction");

            string errorMessage = null;
            string warningMessage = null;
            ISettings settings = AppData.GetInstance().Settings;

            // The biometry hint is offered only when P12 biometrics are off and the hint has not
            // been dismissed before.
            if (!settings.P12UseBiometrics && !settings.P12NeverShowBiometryHint)
            {
                BiometryStatus biometryStatus = AppUtils.CheckAvailabilityOfBiometrics();

                // The hint appears only when the device reports biometrics as ready or as not
                // allowed.
                if(biometryStatus == BiometryStatus.BiometryReady || biometryStatus == BiometryStatus.BiometryNotAllowed)
                {                  
                    bool hasConfirmed = await Dialogs.ShowConfirm(LocalizationResources.BiometryHintTitle, LocalizationResources.BiometryHintMessage,
                        LocalizationResources.BtnOpenSettings);
                    
                    if (hasConfirmed)
                    {
                        Logger.Info("Showing P12 settings page");
                        // Accepting opens the P12 settings page and ends this signing attempt; the
                        // button is re-enabled so the user can sign after changing settings.
                        await App.MasterDetailPage.Detail.Navigation.PushAsync(SettingsPageP12.GetInstance(true));
                        SetSignButtonEnabled(true);
                        return;
                    }

                    // Declining sets the flag that stops the hint from being offered again.
                    settings.P12NeverShowBiometryHint = true;
                }
            }

            try
            {
                Dialogs.ShowLoading(LocalizationResources.LoadingStoreReading);

                // Reads the signing certificate from the store; its raw bytes are sent to the
                // server in the next step.
                CertificateInfo certificateInfo = await signAction.PrepareCertificateForSign();

                Logger.Info("Sign init");
                Dialogs.ShowLoading(LocalizationResources.LoadingSignInit);
                // The server returns the data to sign as a hex string and the algorithm OID.
                // HexString2Bytes turns the hex into bytes that are passed to the store together
                // with the OID.
                var signInitResponse = await webSignerClient.SignInitAsync(certificateInfo.Certificate.Raw, _appData.Signed);
                var signInitOutput = signInitResponse.SignInitOutput;
                var hashedEnvelope = PortalUtils.HexString2Bytes(signInitOutput.DataToSign);
                string hashalgOID = signInitOutput.SignatureAlgorithmOID;

                Logger.Info("Sign data");
                Dialogs.ShowLoading(LocalizationResources.LoadingSigningDocument);
                var signature = await signAction.SignHash(hashedEnvelope, hashalgOID, certificateInfo);

                Logger.Info("Sign finish");
                Dialogs.ShowLoading(LocalizationResources.LoadingSignFinish);
                // The store's signature goes back to the server together with the same
                // _appData.Signed value used at init.
                await webSignerClient.SignFinishAsync(signature, _appData.Signed);

                Logger.Info("Sign action ended successfully");
                Dialogs.HideLoading();
                SetSignButtonEnabled(true);
                // Document state is cleared without the error flag before the success page is
                // shown.
                FullCleanUp(false);

                // The QesPortal scenario gets SuccessPage; every other scenario gets
                // SuccessPageInternal.
                if(AppData.GetInstance().SigningScenario == SigningScenario.QesPortal)
                {
                    App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SuccessPage());
                }
                else
                {
                    App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SuccessPageInternal());
                }
                App.MasterDetailPage.IsPresented = false;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);

                // Each exception type sets either a warning or an error message, never both.
                if (e is WrongMZepPinException)
                {
                    warningMessage = LocalizationResources.ErrorWrongMZepPin;
                }
                else if (e is WrongPinException)
                {
                    Logger.Error(e.Message, e);
                    AppData appData = AppData.GetInstance();
                    // Each wrong PIN raises the failed-attempt count and records the time as UTC
                    // ticks; the lockout message is built from the new count.
                    appData.Settings.P12FailedAttempts++;
                    appData.Settings.P12LastFailedAttemptInTicks = DateTime.UtcNow.Ticks;
                    warningMessage = AppUtils.PasswordLockoutMessage(appData.Settings.P12FailedAttempts);
                }
                else if (e is PinBlockedException)
                {
                    Logger.Error(e.Message, e);
                    warningMessage = LocalizationResources.ErrorPinBlocked;
                }
                else if (e is PasswordBlockedException)
                {
                    warningMessage = e.Message;
                }
                else if (e is CanceledByUserException)
                {
                    // A user cancel sets an empty message, so no alert is shown.
                    errorMessage = string.Empty;
                }
                else
                {
                    errorMessage = e.Message;
                }

                Dialogs.HideLoading();
                SetSignButtonEnabled(true);
            }

            // Warnings are shown with their text only, while errors below also get the error
            // title.
            if (!string.IsNullOrEmpty(warningMessage))
            {
                await Dialogs.ShowAlert(warningMessage);
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
            }
        }

        /// <summary>
        /// Drops the document, clears the stored documents and AppData, and changes the docs menu
        /// through EnableDocsMenu(false, true). Initialize uses it when the proxy client is not
        /// current.
        /// </summary>
        private void CleanUp()
        {
            _currentDocument = null;
            _appData.ClearDocuments();
            _appData.Clear();
            MenuPage.GetInstance().EnableDocsMenu(false, true);
        }

        /// <summary>
        /// Like CleanUp, but calls FullClear with the given flag and does not change the docs menu.
        /// It is called with true after Initialize errors and with false after a successful
        /// signature.
        /// </summary>
        public void FullCleanUp(bool clearAfterError)
        {
            _currentDocument = null;
            _appData.ClearDocuments();
            _appData.FullClear(clearAfterError);
        }

        //Initializing of view
        private void InitializeViews()
        {
            Logger.Debug("Starting initializeViews");

            int statusBarHeight = AppUtils.GetStatusBarHeight();

            // Two toolbar columns: the title fills the star column and the sign button sits in the
            // auto column.
            var toolbarGrid = new Grid()
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions = {
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) },
                },
                RowDefinitions = {
                    new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) },
                },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };

            var labelToolbarTitle = new Label
            {
                HorizontalOptions = Device.RuntimePlatform == Device.Android ? LayoutOptions.Start : LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                Text = LocalizationResources.DocumentTitle + " 1/1",
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = AppStyles.TitleFontSize,
                FontFamily = AppStyles.TitleFontFamily,
            }.SetOnAppTheme(Label.TextColorProperty, AppStyles.ToolbarTextColor, AppStyles.ToolbarTextDarkColor);

            toolbarGrid.Children.Add(labelToolbarTitle, 0, 0);

            // In view-only mode the sign button is never created and the title spans both columns;
            // on iOS it is also moved 30 units left.
            if (_appData.ViewMode)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    labelToolbarTitle.TranslationX = -30;
                }
                // if we are in view only mode dont show signing button
                Grid.SetColumnSpan(labelToolbarTitle, 2);
            }
            else
            {
                _signToolbarBtn = new FaButton(LocalizationResources.SignButton, null, FaButtonTextAlignment.CenterLeft);
                _signToolbarBtn.SetButtonStyle(AppStyles.ButtonPrimaryToolbarStyle, AppStyles.ButtonPrimaryToolbarDarkStyle);
                _signToolbarBtn.SetLabelStyle(AppStyles.LabelPrimaryToolbarStyle, AppStyles.LabelPrimaryToolbarDarkStyle);
                // Assigned rather than subscribed, so the toolbar button calls only
                // SignButtonOnClicked.
                _signToolbarBtn.Clicked = SignButtonOnClicked;
                _signToolbarBtn.View.HorizontalOptions = LayoutOptions.End;
                _signToolbarBtn.View.Margin = new Thickness(10, 0, AppStyles.ToolbarRightMargin, 0);
                toolbarGrid.Children.Add(_signToolbarBtn.View, 1, 0);
            }

            NavigationPage.SetTitleView(this, toolbarGrid);

            _labelPages = new Label
            {
                HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                FontSize = sizeMediumLabel,
                LineBreakMode = LineBreakMode.HeadTruncation
            }.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor, AppStyles.CommonDarkTextColor);

            // Previous page uses the up chevron and next page the down chevron, both Font Awesome
            // glyphs.
            _prevPageLabelBtn = new Label
            {
                Text = AppStyles.FaChevronUp,
                FontFamily = AppStyles.FontAwesome,
                FontSize = sizeLargeLabel,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerTextStyle, AppStyles.PagerTextDarkStyle);

            _nextPageLabelBtn = new Label
            {
                Text = AppStyles.FaChevronDown,
                FontFamily = AppStyles.FontAwesome,
                FontSize = sizeLargeLabel,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerTextStyle, AppStyles.PagerTextDarkStyle);

            var radius = 10;

            _borderNextPage = new Frame { CornerRadius = radius }
                .SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerBackgroundStyle, AppStyles.PagerBackgroundDarkStyle);

            _borderPrevPage = new Frame { CornerRadius = radius }
                .SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerBackgroundStyle, AppStyles.PagerBackgroundDarkStyle);

            // One recognizer is attached to both the chevron label and its frame, so a tap on
            // either changes the page.
            var recognizerPrev = new TapGestureRecognizer();
            recognizerPrev.Tapped += PrevPageButtonOnClicked;
            _prevPageLabelBtn.GestureRecognizers.Add(recognizerPrev);
            _borderPrevPage.GestureRecognizers.Add(recognizerPrev);

            var recognizerNext = new TapGestureRecognizer();
            recognizerNext.Tapped += NextPageButtonOnClicked;
            _nextPageLabelBtn.GestureRecognizers.Add(recognizerNext);
            _borderNextPage.GestureRecognizers.Add(recognizerNext);

            var recognizer = new TapGestureRecognizer();
            recognizer.Tapped += GoToPageClicked;
            _labelPages.GestureRecognizers.Add(recognizer);

            _view = new CustomWebView()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            _stackSign = new Grid
            {
                Padding = new Thickness(0, 0, 0, AppStyles.CommonMargin / 2),
                RowSpacing = 0,
                ColumnSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength (1, GridUnitType.Star ) },
                    new RowDefinition { Height = new GridLength (2 * statusBarHeight, GridUnitType.Absolute ) },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength ( 1, GridUnitType.Star ) },
                    new ColumnDefinition { Width = new GridLength ( 1, GridUnitType.Auto ) },
                    new ColumnDefinition { Width = new GridLength ( 1, GridUnitType.Auto ) }
                }
            };

            // The web view spans all three columns of the top row.
            _stackSign.Children.Add(_view, 0, 0);
            Grid.SetColumnSpan(_view, 3);

            double margin = AppStyles.CommonMargin;
            _labelPages.Margin = new Thickness(margin, 10, 5, 0);
            _nextPageLabelBtn.Margin = new Thickness(20, 10, margin + 15, 0);
            _prevPageLabelBtn.Margin = new Thickness(20, 10, 20, 0);
            _borderPrevPage.Margin = new Thickness(5, 10, 5, 0);
            _borderNextPage.Margin = new Thickness(5, 10, margin, 0);

            _stackSign.Children.Add(_labelPages, 0, 1);
            // Each frame is added before its label in the same cell, so the chevron is drawn on
            // top of the frame.
            _stackSign.Children.Add(_borderNextPage, 2, 1);
            _stackSign.Children.Add(_nextPageLabelBtn, 2, 1);
            _stackSign.Children.Add(_borderPrevPage, 1, 1);
            _stackSign.Children.Add(_prevPageLabelBtn, 1, 1);
            Content = _stackSign;

            Logger.Debug("End of initializeViews");
        }

        /// <summary>
        /// Guarded because _signToolbarBtn is null in view-only mode.
        /// </summary>
        private void SetSignButtonEnabled(bool enabled)
        {
            if (_signToolbarBtn != null)
            {
                _signToolbarBtn.IsEnabled = enabled;
            }
        }
    }
}
