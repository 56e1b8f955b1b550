/*
 * Shows the documents of one signing operation as a tappable list, opens a chosen document for
 * viewing and signs the whole list from a toolbar button. GetInstance creates a single shared page
 * whose constructor builds the views. Initialize then fills DocumentsList, either from the session
 * store or from the proxy client, after the signer certificate has been checked. A tap loads the
 * document's details once, saves the list and opens DocumentPage. The sign button picks a key
 * store from settings, runs the sign action and, once every document is signed, wipes the state
 * and shows a success page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WebSigner.Exceptions;
using WebSigner.Menu;
using WebSigner.QesPortalProxyClient;
using WebSigner.QesPortalProxyClient.Protocols.Protocol2;
using WebSigner.QesPortalProxyClient.QS;
using WebSigner.Settings;
using WebSigner.Stores;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    /// <summary>
    /// Page behind a static singleton; the constructor, GetInstance and both clean-up methods all
    /// read or reset _instance.
    /// </summary>
    public class MultiDocsSignPage : DefaultContentPage
    {
        public readonly AppData _appData;

        /// <summary>
        /// Document last tapped or preselected; Initialize falls back to the first list entry, and
        /// view mode may leave it null when no document id matches.
        /// </summary>
        public CurrentDocument _currentDocument;
        /// <summary>
        /// Taken from AppData during Initialize and cast to the protocol 2 client; it stays null
        /// until then, which the selection handler checks for.
        /// </summary>
        private WebSignerClientProtocol2 _webSignerClient;

        private CollectionView cv;
        private FaButton _signToolbarBtn;
        private Grid _toolbarSignGrid;
        private StackLayout _toolbarView;
        private Label _documentTitle;
        /// <summary>
        /// Set by the constructor as well as by GetInstance; FullCleanUp and ClearInstance null it
        /// so the next GetInstance builds a fresh page.
        /// </summary>
        public static MultiDocsSignPage _instance = null;

        /// <summary>
        /// Stays null until Initialize restores or downloads the documents, and is set back to null
        /// by both clean-up methods.
        /// </summary>
        public ObservableCollection<CurrentDocument> DocumentsList { get; set; } = null;

        /// <summary>
        /// Number of documents signed so far; the sign handler passes it to the sign action, stores
        /// the returned count and compares it with DocumentsList.Count to detect completion.
        /// </summary>
        public int SignedDocumentsCount { get; set; } = 0;

        /// <summary>
        /// On the first call, builds the page and queues Initialize on the main thread; later calls
        /// reuse the page and queue Initialize again only when refreshCurrentPage is true.
        /// </summary>
        public static MultiDocsSignPage GetInstance(bool refreshCurrentPage = false)
        {
            if (_instance == null)
            {
                _instance = new MultiDocsSignPage();
                AppUtils.InvokeOnMainThread(_instance.Initialize);
            }
            else if (refreshCurrentPage)
            {
                AppUtils.InvokeOnMainThread(_instance.Initialize);
            }
            return _instance;
        }

        /// <summary>
        /// Drops only the static reference and clears no document or session data, unlike
        /// FullCleanUp.
        /// </summary>
        public static void ClearInstance()
        {
            _instance = null;
        }

        public static Boolean ExistsInstance()
        {
            return _instance != null;
        }


        /// <summary>
        /// Builds the views with an empty list; documents appear only after Initialize has run.
        /// </summary>
        public MultiDocsSignPage() : base()
        {
            Logger.Info("Constructing MultiDocsSignPage");
            _instance = this;
            _appData = AppData.GetInstance();
            InitializeViews();
        }

        /// <summary>
        /// Runs the startup sequence under a loading dialog: restore or fetch documents, check the
        /// proxy client, optional mobile init, certificate check, proving data, then the toolbar
        /// setup. Any exception leads to a full clean-up, an alert and the home screen.
        /// </summary>
        public async Task Initialize()
        {
            Logger.Info($"Initialize MultiDocsSignPage - actual app state = {_appData.ActualState.CurrentState}");
            string errorMessage = null;
            try
            {
                Dialogs.ShowLoading(LocalizationResources.LoadingDocuments);

                // restore documents from session
                var documents = _appData.LoadDocuments();
                // Restores the document marked Selected in the session, or the first document if
                // none is marked.
                if (documents != null && documents.Count > 0)
                {
                    DocumentsList = new ObservableCollection<CurrentDocument>(documents);
                    _currentDocument = DocumentsList.FirstOrDefault(p => p.Selected);
                    if (_currentDocument == null)
                    {
                        _currentDocument = DocumentsList[0];
                    }
                }

                // When AppData reports the proxy client as no longer current, CleanUp throws away
                // the list restored above, so the server is asked for the documents again below.
                if (!_appData.IsWebSignerProxyClientActual())
                {
                    CleanUp();
                }

                _webSignerClient = (WebSignerClientProtocol2) _appData.GetWebSignerProxyClient();

                // Mobile initialization is skipped for the internal portal scenario; a false
                // result is turned into an exception and reaches the error path.
                if (_appData.InitializeSigningViaMobile && _appData.SigningScenario != SigningScenario.InternalPortal)
                {
                    var mobileSignOk = await QesPortalProxyClient.QesPortalMobileSign.QesPortalMobileSign.Init(_appData.ServiceLink, _appData.OperationId, _appData.IsEidas, _webSignerClient.Cookies);
                    if (!mobileSignOk)
                    {
                        throw new WebSignerException(LocalizationResources.ErrorInitialization);
                    }
                }

                // The signing certificate settings are fetched and verified before any document
                // data is requested from the server.
                ResponseSigningCertificate responseSigningCertificate = await _webSignerClient.GetWebSignerSettingsAsync();
                _webSignerClient.VerifySignerCertificate(responseSigningCertificate);

                // Only reached without a usable session list, either none was stored or CleanUp
                // discarded it; each server record is wrapped in a CurrentDocument.
                if (DocumentsList == null)
                {
                    var docInfoResponse = await _webSignerClient.GetOperationInfoAsync();
                    DocumentsList = new ObservableCollection<CurrentDocument>(docInfoResponse.Select(p => new CurrentDocument(p)).ToList());
                    if (_currentDocument == null)
                    {
                        _currentDocument = DocumentsList[0];
                    }
                }

                // view mode show selected documend only
                if (_appData.ViewMode)
                {
                    // In view mode, only the document whose DocId equals AppData.DocumentId
                    // counts; FirstOrDefault yields null when none matches.
                    _currentDocument = DocumentsList.FirstOrDefault(p => p.PortalDocumentInfo.DocId == _appData.DocumentId);
                }

                // Appends the count to the title, for example the title followed by "(3)" for
                // three documents.
                _documentTitle.Text = $"{LocalizationResources.DocumentsListPageTitle} ({DocumentsList.Count})";
                //renew the bindings
                cv.ItemsSource = DocumentsList;

                // Proving data is requested for every document id in the list, in list order.
                await _webSignerClient.GetProvingDataAsync(DocumentsList.Select(p => p.PortalDocumentInfo.DocId).ToArray());

                Logger.Debug("ending initialization");

                Dialogs.HideLoading();
                // The Initialized state is set only after every server call above has succeeded.
                _appData.ActualState.CurrentState = State.Initialized;
                // Setting SelectedItem fires Cv_SelectionChanged, so a single document, or the
                // view mode document, opens right away without a tap.
                if (DocumentsList.Count == 1 || _appData.ViewMode)
                {
                    cv.SelectedItem = _currentDocument;
                }

                MenuPage.GetInstance().EnableDocsMenu(true, true);

                // Both toolbars share one grid cell, so exactly one is shown: the plain title in
                // view mode, the title with the sign button otherwise.
                _toolbarSignGrid.IsVisible = !_appData.ViewMode;
                _toolbarView.IsVisible = _appData.ViewMode;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                errorMessage = e.Message;
                Dialogs.HideLoading();
            }
            // Errors are handled after the catch block: the loading dialog is already hidden, the
            // state is wiped and the user is sent home after the alert.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                // A null reference message is shown as the not-valid-document text instead of the
                // runtime's wording.
                if (errorMessage.Contains("Object reference not set to an instance of an object"))
                {
                    errorMessage = LocalizationResources.NotValidDocument;
                }
                FullCleanUp(true);
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, errorMessage);
                BackToHomeScreen();
            }
        }

        /// <summary>
        /// Replaces the detail page with a new home screen and closes the side menu.
        /// </summary>
        public static void BackToHomeScreen()
        {
            App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new HomeScreen());
            App.MasterDetailPage.IsPresented = false;
        }

        /// <summary>
        /// Partial reset used while this page instance stays alive: clears documents and counter,
        /// calls AppData.Clear and disables the documents menu.
        /// </summary>
        private void CleanUp()
        {
            _currentDocument = null;
            _appData.ClearDocuments();
            DocumentsList = null;
            SignedDocumentsCount = 0;

            _appData.Clear();
            MenuPage.GetInstance().EnableDocsMenu(false, true);
        }

        /// <summary>
        /// Complete reset: like CleanUp but calls AppData.FullClear with the error flag and drops
        /// the singleton, so the next GetInstance builds a new page.
        /// </summary>
        public void FullCleanUp(bool clearAfterError)
        {
            _currentDocument = null;
            _appData.ClearDocuments();
            DocumentsList = null;
            SignedDocumentsCount = 0;

            _appData.FullClear(clearAfterError);
            _instance = null;
        }

        /// <summary>
        /// Handles a sign tap: chooses the store, checks its settings, may offer the biometry hint,
        /// signs the remaining documents and on completion finishes the operation; failures are
        /// mapped to a warning, an error or a jump to settings.
        /// </summary>
        private async void SignButtonOnClicked(object sender, EventArgs eventArgs)
        {
            Boolean returnToSettings = false;
            Logger.Info("Entered SignButtonOnClicked");
            string showError = string.Empty;
            string showWarning = string.Empty;
            try
            {
                try
                {
                    // Disabled to block repeated taps while signing; the finally block enables it
                    // again on every path.
                    SetSignButtonEnabled(false);
                    IStore store = null;
                    // just for decision of store
                    ISettings settings = _appData.Settings;
                    // Store type comes from settings; None throws MissingSettingsException, which
                    // leads to the settings page. A value without a case leaves store null and
                    // nothing is signed.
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

                    if (store != null)
                    {
                        // Store-specific settings are validated before any hint or signing step.
                        store.CheckSettings(_appData.Settings);

                        // show hint for BIOMETRY login

                        if (settings.Store == CertificateStore.Pkcs12 && !settings.P12UseBiometrics && !settings.P12NeverShowBiometryHint)
                        {
                            // The hint is offered only for a PKCS#12 store without biometric
                            // unlock whose hint has not been dismissed, and only when biometrics
                            // is ready or not allowed.
                            var biometry = AppUtils.CheckAvailabilityOfBiometrics();

                            if (biometry == BiometryStatus.BiometryReady || biometry == BiometryStatus.BiometryNotAllowed)
                            {
                                var openSettings = await Dialogs.ShowConfirm(LocalizationResources.BiometryHintTitle,
                                    LocalizationResources.BiometryHintMessage,
                                    LocalizationResources.BtnOpenSettings);
                                // Choosing settings ends the handler before signing; the return
                                // still passes through the finally block.
                                if (openSettings)
                                {
                                    Logger.Info("Showing P12 settings page");
                                    await App.MasterDetailPage.Detail.Navigation.PushAsync(SettingsPageP12.GetInstance(true));
                                    SetSignButtonEnabled(true);
                                    return;
                                }
                                else
                                {
                                    // Declining stores the flag, so this hint is not offered
                                    // again.
                                    settings.P12NeverShowBiometryHint = true;
                                }
                            }
                        }

                        // The sign action receives the current count and returns the new one; for
                        // example, with 3 documents and 1 signed before, a return of 3 completes
                        // the operation.
                        SignedDocumentsCount = await SignAction.PerformSignAction(store, _webSignerClient, DocumentsList, SignedDocumentsCount);

                        if (SignedDocumentsCount == DocumentsList.Count)
                        {
                            // For mobile-initialized signing, the portal reports completion and
                            // returns the return URL.
                            if (_appData.InitializeSigningViaMobile)
                            {
                                _appData.ReturnUrl = await QesPortalProxyClient.QesPortalMobileSign.QesPortalMobileSign.Finished(_appData.ServiceLink, _appData.OperationId, _appData.ReturnUrl, _webSignerClient.Cookies);
                                // For the internal portal, a relative return URL is made absolute
                                // by prefixing the portal link, so "/done" becomes the portal link
                                // followed by "/done".
                                if (_appData.SigningScenario == SigningScenario.InternalPortal && !_appData.ReturnUrl.StartsWith("http"))
                                {
                                    _appData.ReturnUrl = _appData.GetQesPortalLink() + _appData.ReturnUrl;
                                }
                            }

                            // State is wiped before navigating, so a later GetInstance builds a
                            // new page; the success page type depends on the signing scenario.
                            FullCleanUp(false);
                            
                            if (AppData.GetInstance().SigningScenario == SigningScenario.QesPortal)
                            {
                                App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SuccessPage());
                            }
                            else
                            {
                                App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SuccessPageInternal());
                            }
                            App.MasterDetailPage.IsPresented = false;
                        }
                    }
                }
                catch (MissingSettingsException)
                {
                    returnToSettings = true;
                }
                catch (Exception e)
                {
                    // Known PIN and password errors become warnings shown without a title; a user
                    // cancel shows nothing; any other exception becomes an error with a title.
                    if (e is WrongMZepPinException)
                    {
                        showWarning = LocalizationResources.ErrorWrongMZepPin;
                    }
                    else if (e is WrongPinException)
                    {
                        Logger.Error(e.Message, e);
                        AppData appData = AppData.GetInstance();
                        // Each wrong PIN raises the stored failure counter and records the UTC
                        // time of the attempt; the lockout message is built from the updated
                        // counter.
                        appData.Settings.P12FailedAttempts++;
                        appData.Settings.P12LastFailedAttemptInTicks = DateTime.UtcNow.Ticks;
                        showWarning = AppUtils.PasswordLockoutMessage(appData.Settings.P12FailedAttempts);
                    }
                    else if (e is PinBlockedException)
                    {
                        Logger.Error(e.Message, e);
                        showWarning = LocalizationResources.ErrorPinBlocked;
                    }
                    else if (e is PasswordBlockedException)
                    {
                        showWarning = e.Message;
                    }
                    else if (e is CanceledByUserException)
                    {
                        showError = string.Empty;
                    }
                    else
                    {
                        showError = e.Message;
                    }
                }

                // Missing settings show an alert and open the main settings page; the return skips
                // the message dialogs below, while finally still runs.
                if (returnToSettings)
                {
                    SetSignButtonEnabled(true);
                    await Dialogs.ShowAlert(LocalizationResources.ErrorSettingMissing);
                    App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(new SettingsPageMain());
                    return;
                }
            }
            finally
            {
                Dialogs.HideLoading();
                SetSignButtonEnabled(true);
            }

            // Shown after the loading dialog is hidden; the catch above sets at most one of the
            // two messages.
            if (!string.IsNullOrEmpty(showWarning))
            {
                await Dialogs.ShowAlert(showWarning);
            }

            if (!string.IsNullOrEmpty(showError))
            {
                await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, showError);
            }
        }

        private void SetSignButtonEnabled(bool enabled)
        {
            _signToolbarBtn.IsEnabled = enabled;
        }

        /// <summary>
        /// Builds the title bar, a single grid cell holding the plain title view and the sign
        /// toolbar on top of each other, plus the document list used as page content.
        /// </summary>
        private void InitializeViews()
        {

            Logger.Debug("Starting initializeViews");

            var marginTop = AppUtils.GetStatusBarHeight();

            var grid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.HorizontalOptions = LayoutOptions.FillAndExpand;
            grid.VerticalOptions = LayoutOptions.Fill;


            // On iOS the plain title is moved 30 units to the left; Android aligns it to the start
            // and other platforms center it.
            Label titleLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = Device.RuntimePlatform == Device.Android ? TextAlignment.Start : TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = LocalizationResources.DocumentsListPageTitle,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = AppStyles.TitleFontSize,
                FontFamily = AppStyles.TitleFontFamily,
                TranslationX = Device.RuntimePlatform == Device.iOS ? -30 : 0
            };
            titleLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.ToolbarTextColor, AppStyles.ToolbarTextDarkColor);

            _toolbarView = new StackLayout
            {
                Children = { titleLabel },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };

            // Two columns: the document title takes the remaining width and the sign button gets
            // its natural width.
            _toolbarSignGrid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0
            };
            _toolbarSignGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _toolbarSignGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            _toolbarSignGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _toolbarSignGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
            _toolbarSignGrid.VerticalOptions = LayoutOptions.Center;

            _documentTitle = new Label
            {
                HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = Device.RuntimePlatform == Device.Android ? TextAlignment.Start : TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = LocalizationResources.DocumentsListPageTitle,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = AppStyles.TitleFontSize,
                FontFamily = AppStyles.TitleFontFamily
            };
            _documentTitle.SetOnAppTheme(Label.TextColorProperty, AppStyles.ToolbarTextColor, AppStyles.ToolbarTextDarkColor);
            _toolbarSignGrid.Children.Add(_documentTitle, 0, 0);

            _signToolbarBtn = new FaButton(LocalizationResources.SignButton, null);
            _signToolbarBtn.SetButtonStyle(AppStyles.ButtonPrimaryToolbarStyle, AppStyles.ButtonPrimaryToolbarDarkStyle);
            _signToolbarBtn.SetLabelStyle(AppStyles.LabelPrimaryToolbarStyle, AppStyles.LabelPrimaryToolbarDarkStyle);
            _signToolbarBtn.Clicked = SignButtonOnClicked;
            _signToolbarBtn.View.HorizontalOptions = LayoutOptions.End;
            _signToolbarBtn.View.Margin = new Thickness(10, 0, AppStyles.ToolbarRightMargin, 0);
            // Hidden until Initialize decides between view mode and sign mode.
            _toolbarSignGrid.IsVisible = false;
            _toolbarSignGrid.Children.Add(_signToolbarBtn.View, 1, 0);

            grid.Children.Add(_toolbarView, 0, 0);
            // Added to the same cell as _toolbarView; IsVisible decides which of the two is seen.
            grid.Children.Add(_toolbarSignGrid, 0, 0);

            NavigationPage.SetTitleView(this, grid);

            // Single selection in one vertical column with 10 units between items; every item is
            // measured, so rows can differ in height.
            cv  = new CollectionView
            {
                SelectionMode = SelectionMode.Single,
                ItemsLayout = new GridItemsLayout(1, ItemsLayoutOrientation.Vertical) { VerticalItemSpacing = 10 },
                ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                BackgroundColor = Color.Transparent,
                ItemTemplate = new DocumentListFullDataTemplate(),
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Margin = new Thickness(0, 10, 0, 0),
            };

            cv.SelectionChanged += Cv_SelectionChanged;
            // At construction _currentDocument is still null, so no item starts selected.
            cv.SelectedItem = _currentDocument;

            Content = cv;

            Logger.Debug("End of initializeViews");
        }

        /// <summary>
        /// Opens the tapped document: moves the Selected flag, loads the document info once if it
        /// is viewable, saves the list to the session and pushes DocumentPage.
        /// </summary>
        private async void Cv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the previous flag keeps at most one document marked, which Initialize
            // relies on when it restores the selection from the session.
            var previous = e.PreviousSelection.FirstOrDefault() as CurrentDocument;
            if (previous != null)
            {
                previous.Selected = false;
            }

            var actual = e.CurrentSelection.FirstOrDefault() as CurrentDocument;

            // A null selection also arrives when the handler itself resets SelectedItem at the
            // end, so that event ends here.
            if (actual == null)
            {
                return;
            }

            _currentDocument = actual;
            actual.Selected = true;

            // viewer
            if (_webSignerClient != null && _currentDocument.DocumentInfo == null && _currentDocument.PortalDocumentInfo.Viewable)
            {
                // Details are fetched only once per document, only when the client exists and the
                // document is viewable; the list is then saved so the info and Selected flag
                // persist.
                try
                {
                    Dialogs.ShowLoading(LocalizationResources.LoadingDocumentInfo);
                    _currentDocument.DocumentInfo = await _webSignerClient.GetDocumentInfoAsync(_currentDocument.PortalDocumentInfo.DocId);
                    _appData.SaveDocuments(DocumentsList.ToList());
                }
                catch (Exception exc)
                {
                    // A failed fetch ends the whole operation: alert, full clean-up and a return
                    // to the home screen.
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, exc.Message);
                    FullCleanUp(true);
                    BackToHomeScreen();
                    return;
                }
                finally
                {
                    Dialogs.HideLoading();
                }
            }

            // After the document page is pushed, the selection is reset so the same item can be
            // tapped again.
            await App.MasterDetailPage.Detail.Navigation.PushAsync(new DocumentPage(_currentDocument));
            ((CollectionView)sender).SelectedItem = null;
        }
    }
}
