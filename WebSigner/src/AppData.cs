using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebSigner.QesPortalProxyClient;
using WebSigner.QesPortalProxyClient.Protocols;
using WebSigner.QesPortalProxyClient.Protocols.Protocol1;
using WebSigner.QesPortalProxyClient.Protocols.Protocol2;
using WebSigner.Screen;
using WebSigner.Settings;
using Xamarin.Forms;

namespace WebSigner
{
    /// <summary>
    /// The app's shared state: the settings, the persisted state of the operation, the input
    /// parameters of the last signing link and the proxy client made for them.
    /// </summary>
    public class AppData
    {
        private static AppData _instance;

        public static AppData GetInstance()
        {
            if (_instance == null)
            {
                _instance = new AppData();
            }
            return _instance;
        }

        private WebSignerProxyClient _webSignerProxyClient;

        public ISettings Settings { get; } = new AppSettings();
        public IActualState ActualState { get; } = new ActualState();

        // Input parameters of the signing link (see AppUtils.ParseApplicationLink).
        public Protocols Protocol { get; set; }
        public string ServiceLink { get; set; }
        public string OperationId { get; set; }
        public string SigType { get; set; }
        public bool Signed { get; set; }
        public bool ViewMode { get; set; }
        public string DocumentId { get; set; }
        public string ReturnUrl { get; set; }
        public bool InitializeSigningViaMobile { get; set; }
        public bool IsEidas { get; set; }
        public SigningScenario SigningScenario { get; set; }

        public string CurrentPortalUrl { get; set; }
        public string InitializationErrorMessage { get; set; }
        public bool OpenKeypointGridSettings { get; set; }

        private bool _devMode;

        /// <summary>
        /// Turned on by five taps on the About page's version; set again while on (the next tap),
        /// it opens the debug log over the About page.
        /// </summary>
        public bool DevMode
        {
            get => _devMode;
            set
            {
                if (value && _devMode)
                {
                    App.MasterDetailPage.Detail.Navigation.PushModalAsync(new DebugPage());
                }
                _devMode = value;
            }
        }

        public bool InputParamsAreSet()
        {
            return !string.IsNullOrEmpty(ServiceLink) && !string.IsNullOrEmpty(OperationId);
        }

        /// <summary>
        /// The proxy client is actual while it was made for the operation of the current link.
        /// </summary>
        public bool IsWebSignerProxyClientActual()
        {
            return _webSignerProxyClient != null && ActualState.OperationId == OperationId;
        }

        public WebSignerProxyClient GetWebSignerProxyClient()
        {
            if (!IsWebSignerProxyClientActual())
            {
                if (Protocol == Protocols.Protocol2)
                {
                    _webSignerProxyClient = new WebSignerClientProtocol2(ServiceLink, OperationId, SigType, ViewMode);
                }
                else
                {
                    _webSignerProxyClient = new WebSignerClientProtocol1(ServiceLink, OperationId, SigType ?? "cades", ViewMode);
                }
                ActualState.OperationId = OperationId;
            }
            _webSignerProxyClient.Lang = WebSignerResources.LocalizationResources.Culture?.TwoLetterISOLanguageName ?? App.LangEn;
            return _webSignerProxyClient;
        }

        public string GetQesPortalUrl()
        {
            return Environment.GetEnvironmentVariable("WEBSIGNER_PORTAL_URL") ?? "https://qes.example.com/";
        }

        /// <summary>
        /// Scheme and host of the portal, e.g. "https://qes.example.com".
        /// </summary>
        public string GetQesPortalLink()
        {
            return new Uri(GetQesPortalUrl()).GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// The signing page of the current operation, or the home screen when there is none.
        /// </summary>
        public Page ShowMainPage()
        {
            if (!InputParamsAreSet())
            {
                return new HomeScreen();
            }
            if (Protocol == Protocols.Protocol2)
            {
                return MultiDocsSignPage.GetInstance();
            }
            return new SignPage();
        }

        /// <summary>
        /// Shows the signing page of a link opened in the portal; without an operation the current
        /// page stays.
        /// </summary>
        public Task RefreshPage()
        {
            if (InputParamsAreSet())
            {
                App.MasterDetailPage.Detail = CustomNavigationPage.GetInstance(
                    Protocol == Protocols.Protocol2 ? MultiDocsSignPage.GetInstance(true) : new SignPage());
                App.MasterDetailPage.IsPresented = false;
            }
            return Task.CompletedTask;
        }

        public CurrentDocument LoadDocument()
        {
            return ActualState.Documents?.FirstOrDefault();
        }

        public void SaveDocument(CurrentDocument document)
        {
            ActualState.Documents = new[] { document };
        }

        public List<CurrentDocument> LoadDocuments()
        {
            return ActualState.Documents?.ToList();
        }

        public void SaveDocuments(List<CurrentDocument> documents)
        {
            ActualState.Documents = documents?.ToArray();
        }

        public void ClearDocuments()
        {
            ActualState.Documents = null;
        }

        /// <summary>
        /// Forgets the operation's state and its proxy client; the link's parameters stay, so a
        /// fresh client can be made for them.
        /// </summary>
        public void Clear()
        {
            _webSignerProxyClient = null;
            ActualState.CurrentState = State.None;
            ActualState.OperationId = null;
        }

        /// <summary>
        /// Forgets the operation and the link. After a success the return URL and the scenario
        /// stay for the success page; after an error they go too.
        /// </summary>
        public void FullClear(bool clearAfterError)
        {
            Clear();
            ServiceLink = null;
            OperationId = null;
            SigType = null;
            Signed = false;
            ViewMode = false;
            DocumentId = null;
            InitializeSigningViaMobile = false;
            IsEidas = false;
            if (clearAfterError)
            {
                ReturnUrl = null;
                SigningScenario = default;
            }
        }
    }
}
