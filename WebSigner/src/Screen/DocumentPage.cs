/*
 * Shows one document of a multi-document signing session page by page in a web view, and starts
 * signing for the whole session from the toolbar. The constructor builds the layout first and then
 * schedules Initialize on the main thread, which resolves the protocol 2 proxy client and loads
 * the current page. Every page change goes through GetPage, which reads the document's page cache,
 * fetches missing pages from the portal by one-based number, saves the document list and then
 * refreshes the pager controls and the page label. Signing picks a certificate store from settings
 * and signs the list held by MultiDocsSignPage. Once every document is signed, it finishes the
 * session and moves to a success page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WebSigner.Exceptions;
using WebSigner.QesPortalProxyClient.Protocols.Protocol2;
using WebSigner.QesPortalProxyClient.QS;
using WebSigner.Settings;
using WebSigner.Stores;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Page = WebSigner.QesPortalProxyClient.QS.Page;

namespace WebSigner.Screen
{
    /// <summary>
    /// Page screen for one CurrentDocument; its title shows the document's one-based position in
    /// the MultiDocsSignPage list.
    /// </summary>
    public class DocumentPage : DefaultContentPage
    {
        /// <summary>
        /// Web view that renders a page from the file path in Page.DataFilePath, or the
        /// not-visualizable view when the page's flag is set.
        /// </summary>
        private CustomWebView _view;
        /// <summary>
        /// Each DocumentPage has its own pager controls.
        /// </summary>
        private Label _labelPages;
        /// <summary>
        /// Frames behind the chevron labels; they share tap recognizers with those labels, so
        /// tapping either the frame or the glyph turns the page.
        /// </summary>
        private Frame _borderNextPage;
        private Frame _borderPrevPage;
        private Label _prevPageLabelBtn;
        private Label _nextPageLabelBtn;
        /// <summary>
        /// Zero-based index of the shown page; GetPage sets it to -1 when the document is not
        /// viewable, which makes the page label read 0.
        /// </summary>
        private int CurrentPage { get; set; }
        /// <summary>
        /// Portal document id, taken at construction and sent with every page request.
        /// </summary>
        private string CurrentDocumentId { get; set; }
        /// <summary>
        /// Created only when the page is not in view mode, which is also the only case where
        /// SignButtonOnClicked is attached.
        /// </summary>
        private FaButton _signToolbarBtn;
        public readonly AppData _appData;
        public CurrentDocument _currentDocument;
        private WebSignerClientProtocol2 _webSignerClient;
        private Grid _stackSign;

        /// <summary>
        /// Views are built before Initialize is queued because Initialize and GetPage write to the
        /// web view, the pager controls and the page label.
        /// </summary>
        public DocumentPage(CurrentDocument document)
        {
            Logger.Info("Constructing DocumentPage");

            _appData = AppData.GetInstance();
            _currentDocument = document;
            CurrentDocumentId = document.PortalDocumentInfo.DocId;


            InitializeViews();

            // Initialize is dispatched rather than awaited, so the constructor returns before the
            // page is loaded; load errors surface through Initialize's own alert.
            AppUtils.InvokeOnMainThread(Initialize);
        }

        /// <summary>
        /// Obtains the proxy client, hides the loading indicator and shows the current page when
        /// input parameters are set. Any failure is reported in an alert, after which the session
        /// is cleared and the home screen is shown.
        /// </summary>
        public async Task Initialize()
        {
            Logger.Info("Initialize DocumentPage");

            string errorMessage = null;

            try
            {
                // The cast requires the protocol 2 client; any other client type throws
                // InvalidCastException here and ends on the error path below.
                _webSignerClient = (WebSignerClientProtocol2)_appData.GetWebSignerProxyClient();
                Logger.Debug("ending document initialization");
                Dialogs.HideLoading();


                // Without input parameters no page is requested, so the web view stays empty and
                // no error is raised.
                if (_appData.InputParamsAreSet())
                {
                    await GetPage(CurrentPage);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                errorMessage = e.Message;
                Dialogs.HideLoading();
            }


            // The message is collected in the catch and handled here, after the loading indicator
            // is already hidden.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                // A null-reference message is replaced with the localized invalid-document text;
                // any other message is shown as it is.
                if (errorMessage.Contains("Object reference not set to an instance of an object"))
                {
                    errorMessage = LocalizationResources.NotValidDocument;
                }

                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
                FullCleanUp();
                BackToHomeScreen();
            }
        }

        /// <summary>
        /// Replaces the detail page with a navigation stack rooted at a new HomeScreen and closes
        /// the side menu.
        /// </summary>
        private static void BackToHomeScreen()
        {
            App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new HomeScreen());
            App.MasterDetailPage.IsPresented = false;
        }

        /// <summary>
        /// Signs every document in the MultiDocsSignPage list with the store chosen in settings.
        /// The sign button stays disabled during the attempt. The finally block re-enables it and
        /// hides the loading indicator on every exit, including the early returns for the biometry
        /// hint and for missing settings. Warnings and errors are collected in the handlers and
        /// shown only after that block.
        /// </summary>
        private async void SignButtonOnClicked(object sender, EventArgs eventArgs)
        {
            Logger.Info("Entered SignButtonOnClicked");

            string showError = string.Empty;
            string showWarning = string.Empty;

            try
            {
                // Set to 1 by the MissingSettingsException handler; the check after the inner try
                // uses it to send the user to the main settings page.
                var returnToSettings = 0;

                try
                {
                    SetSignButtonEnabled(false);

                    IStore store = null;

                    var settings = _appData.Settings;

                    // Maps the configured store to its IStore implementation;
                    // CertificateStore.None aborts with MissingSettingsException, which is routed
                    // to the settings page below.
                    switch (settings.Store)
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

                    // store stays null only for a Store value outside the listed cases; then
                    // nothing is signed and no error is shown.
                    if (store != null)
                    {
                        // Validation by the store itself; any exception it throws goes through the
                        // same handlers as a signing failure.
                        store.CheckSettings(_appData.Settings);

                        // The biometry hint is considered only for a PKCS#12 store with biometrics
                        // turned off and the hint not yet dismissed.
                        if (settings.Store == CertificateStore.Pkcs12 &&
                            !settings.P12UseBiometrics &&
                            !settings.P12NeverShowBiometryHint)
                        {
                            BiometryStatus biometryStatus = AppUtils.CheckAvailabilityOfBiometrics();

                            // The hint is shown when biometrics are ready or present but not
                            // allowed; any other status skips it and signing continues.
                            if (biometryStatus is BiometryStatus.BiometryReady or BiometryStatus.BiometryNotAllowed)
                            {
                                bool openSettingsConfirm = await Dialogs.ShowConfirm(LocalizationResources.BiometryHintTitle,
                                    LocalizationResources.BiometryHintMessage, 
                                    LocalizationResources.BtnOpenSettings);

                                // Accepting opens the P12 settings page and abandons this signing
                                // attempt, so the user has to tap sign again.
                                if (openSettingsConfirm)
                                {
                                    Logger.Info("Showing P12 settings page");

                                    await App.MasterDetailPage.Detail.Navigation.PushAsync(SettingsPageP12.GetInstance(true));

                                    SetSignButtonEnabled(true);

                                    return;
                                }

                                // Declining is recorded in settings, so the hint is not offered on
                                // later signing attempts.
                                settings.P12NeverShowBiometryHint = true;
                            }
                        }


                        MultiDocsSignPage multiDocsPage = MultiDocsSignPage.GetInstance();
                        ObservableCollection<CurrentDocument> documentsList = multiDocsPage.DocumentsList;

                        // PerformSignAction receives the count signed so far and returns the new
                        // count, which is stored back on the MultiDocsSignPage instance.
                        multiDocsPage.SignedDocumentsCount =
                            await SignAction.PerformSignAction(store, _webSignerClient, documentsList,
                                multiDocsPage.SignedDocumentsCount);

                        // The session is finished only when the count equals the number of listed
                        // documents; for example, 2 of 3 signed leaves the user on this page.
                        if (multiDocsPage.SignedDocumentsCount == documentsList.Count)
                        {
                            if (_appData.InitializeSigningViaMobile)
                            {
                                // For mobile-initiated signing, the portal is told the operation
                                // is finished using the client's cookies, and its answer becomes
                                // the new return URL.
                                _appData.ReturnUrl = await QesPortalProxyClient.QesPortalMobileSign.QesPortalMobileSign.Finished(_appData.ServiceLink,
                                        _appData.OperationId, _appData.ReturnUrl, _webSignerClient.Cookies);
                                // In the internal portal scenario a relative return URL is made
                                // absolute by prefixing the portal link. A value such as "/result"
                                // becomes the link followed by "/result", while one starting with
                                // "http" is kept.
                                if (_appData.SigningScenario == SigningScenario.InternalPortal &&
                                    !_appData.ReturnUrl.StartsWith("http"))
                                {
                                    _appData.ReturnUrl = _appData.GetQesPortalLink() + _appData.ReturnUrl;
                                }
                            }

                            // The multi-document state is cleared with false here, whereas the
                            // error cleanup in FullCleanUp passes true.
                            MultiDocsSignPage.GetInstance().FullCleanUp(false);
                            // The success screen depends on the signing scenario: QesPortal gets
                            // SuccessPage, and every other scenario gets SuccessPageInternal.
                            if (AppData.GetInstance().SigningScenario == SigningScenario.QesPortal)
                            {
                                App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SuccessPage());
                            }
                            else
                            {
                                App.MasterDetailPage.Detail =
                                    CustomNavigationPage.GetInstance(new SuccessPageInternal());
                            }

                            App.MasterDetailPage.IsPresented = false;
                        }
                    }
                }
                catch (MissingSettingsException)
                {
                    returnToSettings = 1;
                }
                catch (Exception e)
                {
                    // Each known failure becomes a user message. PIN, block and lockout cases are
                    // warnings, a user cancel shows nothing, and any other exception is shown as
                    // an error with its message.
                    switch (e)
                    {
                        case WrongMZepPinException:
                            showWarning = LocalizationResources.ErrorWrongMZepPin;
                            break;
                        case WrongPinException:
                            Logger.Error(e.Message, e);
                            AppData appData = AppData.GetInstance();
                            // A wrong PIN counts as a failed PKCS#12 attempt. The count and the
                            // UTC time in ticks are stored in settings, and the lockout message is
                            // built from the new count.
                            appData.Settings.P12FailedAttempts++;
                            appData.Settings.P12LastFailedAttemptInTicks = DateTime.UtcNow.Ticks;
                            showWarning = AppUtils.PasswordLockoutMessage(appData.Settings.P12FailedAttempts);
                            break;
                        case PinBlockedException:
                            Logger.Error(e.Message, e);
                            showWarning = LocalizationResources.ErrorPinBlocked;
                            break;
                        case PasswordBlockedException:
                            showWarning = e.Message;
                            break;
                        case CanceledByUserException:
                            // Cancelling leaves both messages empty, so no dialog follows.
                            showError = string.Empty;
                            break;
                        default:
                            showError = e.Message;
                            break;
                    }
                }


                // This return still runs the finally block, so the loading indicator is hidden and
                // the button re-enabled a second time.
                if (returnToSettings == 1)
                {
                    SetSignButtonEnabled(true);
                    await Dialogs.ShowAlert(LocalizationResources.ErrorSettingMissing);
                    App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SettingsPageMain());
                    return;
                }
            }
            finally
            {
                // Runs on every exit from the try, so the button is enabled again after any
                // outcome.
                Dialogs.HideLoading();
                SetSignButtonEnabled(true);
            }

            // A warning is shown without a title and an error with the error title; each appears
            // only if a handler above set it.
            if (!string.IsNullOrEmpty(showWarning))
                await Dialogs.ShowAlert(showWarning);

            if (!string.IsNullOrEmpty(showError))
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, showError);
        }

        private void SetSignButtonEnabled(bool enabled)
        {
            _signToolbarBtn.IsEnabled = enabled;
        }

        /// <summary>
        /// Enables the previous control unless the first page is shown, and the next control unless
        /// the last page is shown; both stay disabled while the document has no page cache. For
        /// example, with MaxPages 5, CurrentPage 0 disables previous and CurrentPage 4 disables
        /// next.
        /// </summary>
        private void PagerButtonsVisibility()
        {
            // After FullCleanUp the document is null, and the controls are left as they are.
            if (_currentDocument == null)
            {
                return;
            }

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


            // A document that cannot be viewed has all pager controls and the page label disabled,
            // whatever the checks above decided.
            if (!_currentDocument.PortalDocumentInfo.Viewable)
            {
                _prevPageLabelBtn.IsEnabled = false;
                _borderPrevPage.IsEnabled = false;
                _nextPageLabelBtn.IsEnabled = false;
                _borderNextPage.IsEnabled = false;
                _labelPages.IsEnabled = false;
            }
    }

        /// <summary>
        /// Moves one page forward. The Opacity check treats a fully transparent chevron as hidden,
        /// and the bound check stops at index MaxPages - 1. Load failures are caught and shown
        /// here, since an exception escaping an async void handler is not observed by any caller.
        /// </summary>
        private async void NextPageButtonOnClicked(object sender, EventArgs eventArgs)
        {
            if (_nextPageLabelBtn.Opacity != 0 &&
                (CurrentPage < _currentDocument.MaxPages - 1))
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

        /// <summary>
        /// Moves one page back with the same hidden-chevron check, with index 0 as the lower bound.
        /// </summary>
        private async void PrevPageButtonOnClicked(object sender, EventArgs eventArgs)
        {
            if (_prevPageLabelBtn.Opacity != 0 && CurrentPage > 0)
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

        /// <summary>
        /// The dialog works with one-based numbers: it gets MaxPages and the current one-based
        /// page, and a result in 1..MaxPages is converted to a zero-based index. With MaxPages 5,
        /// entering 3 loads index 2, while 0, 6 or a cancelled dialog with no value does nothing.
        /// </summary>
        private async void GoToPageClicked(object sender, EventArgs e)
        {
            int? pageNumber = await Dialogs.GotToPageDialogAsync(_currentDocument.MaxPages, CurrentPage + 1);

            if (pageNumber.HasValue && pageNumber.Value > 0 && pageNumber.Value <= _currentDocument.MaxPages)
            {
                try
                {
                    await GetPage(pageNumber.Value - 1);
                }
                catch (Exception ex)
                {
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message);
                }
            }
        }

        /// <summary>
        /// Shows the zero-based page pageNumber through the document's cache. A null cache entry is
        /// fetched from the portal with the one-based number and stored, and the whole document
        /// list is saved. On failure the web view is cleared and the exception is rethrown for the
        /// caller to show. The finally block refreshes the pager and hides the loading indicator on
        /// every path.
        /// </summary>
        private async Task GetPage(int pageNumber)
        {
            try
            {
                Logger.Info($"get page {pageNumber + 1}, document is viewable = {_currentDocument.PortalDocumentInfo.Viewable}");

                Dialogs.ShowLoading(string.Format(LocalizationResources.LoadingGettingPage, pageNumber + 1));

                // For a viewable document CurrentPage takes the requested index; otherwise it
                // becomes -1, while the document's CurrentPageNumber always takes the requested
                // index. Both are set before loading, so they keep the requested page even if
                // loading fails.
                CurrentPage = _currentDocument.PortalDocumentInfo.Viewable ? pageNumber : -1;
                _currentDocument.CurrentPageNumber = pageNumber;

                // A viewable document without a page cache returns here with nothing rendered; the
                // finally block still updates the pager and hides the loading indicator.
                if (_currentDocument.CachedPages == null && _currentDocument.PortalDocumentInfo.Viewable)
                {
                    return;
                }
                else if (_currentDocument.CachedPages == null && !_currentDocument.PortalDocumentInfo.Viewable)
                {
                    // just mock a page to make the logic below work          
                    _currentDocument.CachedPages = new Page[1];
                    // The created page has no file path and is flagged as not visualizable, so the
                    // null check below skips the portal request; PageNumber is stored one-based.
                    _currentDocument.CachedPages[pageNumber] = new Page()
                    {
                        DataFilePath = null,
                        UnableToVisualize = true,
                        PageNumber = pageNumber + 1
                    };

                    // Saving right away stores the created cache together with the document list.
                    _appData.SaveDocuments(MultiDocsSignPage.GetInstance().DocumentsList.ToList());
                }

                // An existing entry is reused without a network call.
                Page page = _currentDocument.CachedPages[pageNumber];

                if (page == null)
                {
                    Logger.Info($"page {pageNumber + 1} is not cached, need to call document page");

                    page = await _webSignerClient.GetDocumentPageAsync(pageNumber + 1, CurrentDocumentId);
                    _currentDocument.CachedPages[pageNumber] = page;

                    // page has been loaded
                    // save it in the app data
                    _appData.SaveDocuments(MultiDocsSignPage.GetInstance().DocumentsList.ToList());
                }

                // The pager and label are refreshed only after the page is rendered; the finally
                // block repeats the pager update so it also runs on the early return and on
                // failure.
                _view.LoadHtml(page.DataFilePath, page.UnableToVisualize);
                PagerButtonsVisibility();
                UpdatePageNotification();
            }
            catch (Exception)
            {
                // Clearing the view keeps the previous page from staying visible when the
                // requested one failed; the exception then goes to the caller.
                _view.LoadHtml(null, false);
                throw;
            }
            finally
            {
                PagerButtonsVisibility();
                Dialogs.HideLoading();
            }
        }

        /// <summary>
        /// The text reads "PageLabel: current/max" with a one-based current page; for example,
        /// CurrentPage 2 and MaxPages 10 give 3/10.
        /// </summary>
        private void UpdatePageNotification()
        {
            _labelPages.Text = $"{LocalizationResources.PageLabel}: {CurrentPage + 1}/{_currentDocument.MaxPages}";
        }

        /// <summary>
        /// Drops this page's document reference, which makes PagerButtonsVisibility return early,
        /// and clears the multi-document session with true.
        /// </summary>
        private void FullCleanUp()
        {
            _currentDocument = null;
            MultiDocsSignPage.GetInstance().FullCleanUp(true);
        }

        /// <summary>
        /// Builds the title bar and a two-row grid. The web view fills the first row across all
        /// three columns, and the second row holds the page label, the previous control and the
        /// next control.
        /// </summary>
        private void InitializeViews()
        {
            Logger.Debug("Starting initializeViews");

            int statusBarHeight = AppUtils.GetStatusBarHeight();
            ObservableCollection<CurrentDocument> documentsList = MultiDocsSignPage.GetInstance().DocumentsList;

            var titleView = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)},
                },
                RowDefinitions =
                {
                    new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)}
                },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };

            // The title reads "DocumentTitle i/n" with a one-based position. The third document of
            // five shows 3/5, and a document missing from the list shows 0 because IndexOf returns
            // -1.
            var titleLabel = new Label
            {
                // left align on iDevices requires one pixel extra total height reservation so with at least Auto or without at least Star it will crop all lines on single page.
                // if you use vertical center anchoring it has a bug with LineHeight where empty lines in multi-line text move on vertical, also with multiple titles they will all be left aligned.

                HorizontalOptions = Device.RuntimePlatform == Device.Android ? LayoutOptions.Start : LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Start, // required to prevent dotnet from splitting of words
                VerticalTextAlignment = TextAlignment.Center, // required to ensure text can take up multiple lines by expanding on vertical

                Text = $"{LocalizationResources.DocumentTitle} {documentsList.IndexOf(_currentDocument) + 1}/{documentsList.Count}",
                LineBreakMode = LineBreakMode.TailTruncation, // adds "..." at the end of the string if it cannot fit  
                FontSize = AppStyles.TitleFontSize,
                FontFamily = AppStyles.TitleFontFamily
            };
            titleLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.ToolbarTextColor, AppStyles.ToolbarTextDarkColor);

            titleView.Children.Add(titleLabel, 0, 0);


            // hide sign button if you dont have signnow mobile link
            // if you came from portal's inside framework link
            if (_appData.ViewMode == true)
            {
                // In view mode no sign button is created and the title spans both columns; on iOS
                // it is also shifted 30 units left.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    titleLabel.TranslationX = -30;
                }

                Grid.SetColumnSpan(titleLabel, 2);
            }
            else
            {
                // Outside view mode, the sign button goes into the Auto-width second column and is
                // right-aligned with the toolbar margin.
                _signToolbarBtn = new FaButton(LocalizationResources.SignButton);
                _signToolbarBtn.SetButtonStyle(AppStyles.ButtonPrimaryToolbarStyle,
                    AppStyles.ButtonPrimaryToolbarDarkStyle);
                _signToolbarBtn.SetLabelStyle(AppStyles.LabelPrimaryToolbarStyle,
                    AppStyles.LabelPrimaryToolbarDarkStyle);
                _signToolbarBtn.Clicked = SignButtonOnClicked;
                _signToolbarBtn.View.HorizontalOptions = LayoutOptions.End;
                _signToolbarBtn.View.Margin = new Thickness(10, 0, AppStyles.ToolbarRightMargin, 0);

                titleView.Children.Add(_signToolbarBtn.View, 1, 0);
            }


            // The grid replaces the navigation bar title for this page.
            NavigationPage.SetTitleView(this, titleView);


            // Tapping this label opens the go-to-page dialog; head truncation cuts the start of
            // the text, so the page numbers at the end stay visible.
            _labelPages = new Label
            {
                HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
                FontSize = sizeMediumLabel,
                LineBreakMode = LineBreakMode.HeadTruncation,
            };
            _labelPages.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);


            _prevPageLabelBtn = new Label
            {
                Text = AppStyles.FaChevronUp,
                FontFamily = AppStyles.FontAwesome,
                HorizontalOptions = LayoutOptions.Fill,
                FontSize = sizeLargeLabel,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            _prevPageLabelBtn.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerTextStyle, AppStyles.PagerTextDarkStyle);

            _nextPageLabelBtn = new Label
            {
                Text = AppStyles.FaChevronDown,
                FontFamily = AppStyles.FontAwesome,
                HorizontalOptions = LayoutOptions.Fill,
                FontSize = sizeLargeLabel,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            _nextPageLabelBtn.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerTextStyle, AppStyles.PagerTextDarkStyle);

            int cornerRadius = 10;
            _borderNextPage = new Frame
            {
                CornerRadius = cornerRadius
            };
            _borderNextPage.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerBackgroundStyle, AppStyles.PagerBackgroundDarkStyle);

            _borderPrevPage = new Frame
            {
                CornerRadius = cornerRadius
            };
            _borderPrevPage.SetOnAppTheme(VisualElement.StyleProperty, AppStyles.PagerBackgroundStyle, AppStyles.PagerBackgroundDarkStyle);

            // One recognizer serves both the chevron and its frame, so either one triggers the
            // same handler.
            var pagePrevTapped = new TapGestureRecognizer();
            pagePrevTapped.Tapped += PrevPageButtonOnClicked;
            _prevPageLabelBtn.GestureRecognizers.Add(pagePrevTapped);
            _borderPrevPage.GestureRecognizers.Add(pagePrevTapped);

            var pageNextTapped = new TapGestureRecognizer();
            pageNextTapped.Tapped += NextPageButtonOnClicked;
            _nextPageLabelBtn.GestureRecognizers.Add(pageNextTapped);
            _borderNextPage.GestureRecognizers.Add(pageNextTapped);

            var goToPageTapped = new TapGestureRecognizer();
            goToPageTapped.Tapped += GoToPageClicked;
            _labelPages.GestureRecognizers.Add(goToPageTapped);


            _view = new CustomWebView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // The bottom row's height is twice the status bar height; for example, a status bar of
            // 24 gives a row of 48.
            _stackSign = new Grid
            {
                Padding = new Thickness(0, 0, 0, AppStyles.CommonMargin / 2),
                RowSpacing = 0,
                ColumnSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition {Height = new GridLength(1, GridUnitType.Star)},
                    new RowDefinition {Height = new GridLength(2 * statusBarHeight, GridUnitType.Absolute)}
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)},
                }
            };

            // Spanning all three columns makes the web view as wide as the whole pager row below
            // it.
            _stackSign.Children.Add(_view, 0, 0);
            Grid.SetColumnSpan(_view, 3);

            var margin = AppStyles.CommonMargin;

            _labelPages.Margin = new Thickness(margin, 10, 5, 0);
            _nextPageLabelBtn.Margin = new Thickness(20, 10, margin + 15, 0);
            _prevPageLabelBtn.Margin = new Thickness(20, 10, 20, 0);
            _borderPrevPage.Margin = new Thickness(5, 10, 5, 0);
            _borderNextPage.Margin = new Thickness(5, 10, margin, 0);


            _stackSign.Children.Add(_labelPages, 0, 1);

            // Each frame is added before its label in the same cell, so the chevron is drawn on
            // top of the frame; next sits in the rightmost column and previous to its left.
            _stackSign.Children.Add(_borderNextPage, 2, 1);
            _stackSign.Children.Add(_nextPageLabelBtn, 2, 1);

            _stackSign.Children.Add(_borderPrevPage, 1, 1);
            _stackSign.Children.Add(_prevPageLabelBtn, 1, 1);

            Content = _stackSign;

            Logger.Debug("End of initializeViews");
        }
    }
}
