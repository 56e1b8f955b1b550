/*
 * Hosts a web view on a portal URL and steers its navigations. Links containing "download" open in
 * the external browser. Links in the app's own scheme are parsed and lead to a signing page or a
 * page refresh, and all other URLs are recorded as the current portal URL. Two Navigating handlers
 * cooperate: the first sets Cancel and the skip flag before its first await, so the second
 * handler, which shows the loading dialog, already sees them. Navigated hides the dialog again.
 */
using System;
using System.Net.Http;

using WebSigner.Exceptions;
using WebSigner.QesPortalProxyClient.Protocols;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Forms;

using Device = Xamarin.Forms.Device;
using Uri = System.Uri;


namespace WebSigner.Screen {
  public class PortalPage : DefaultContentPage {

    private PortalWebView _view;

    public readonly AppData _appData;

    private Grid _mainGrid;

    private readonly string _url;

    /// <summary>
    /// Set for fragment-only navigations and consumed by the next run of the second Navigating
    /// handler.
    /// </summary>
    private bool skipLoadingDialog = false;

    public PortalPage(string url) : base() {
      Logger.Info("Constructing DocumentPage");

      _appData = AppData.GetInstance();
      _url = url;
      InitializeViews();
    }


    private void InitializeViews() {
        Logger.Debug("Starting initializeViews");
      Title = LocalizationResources.PortalTitle;
      ToolbarItem item = new ToolbarItem
      {
        Text = LocalizationResources.LabelHome,
        IconImageSource = new FontImageSource
        {
          Glyph = AppStyles.FaHome,
          FontFamily = AppStyles.FontAwesome,
          Color = AppStyles.BarTextColor,
          Size = AppStyles.TitleFontSize
        },
        Command = new Command((action) =>
        {
          // The home button reloads the portal's start URL, whatever page is currently shown.
          _view.Source = _appData.GetQesPortalUrl();
        }),
        Order = ToolbarItemOrder.Primary
      };
      ToolbarItems.Add(item);
      _view = new PortalWebView
      {
        HorizontalOptions = LayoutOptions.Fill,
        VerticalOptions = LayoutOptions.FillAndExpand,
        Source = _url ?? _appData.GetQesPortalUrl()
      };

      _mainGrid = new Grid
      {
        BackgroundColor = AppStyles.DocumentBackgroundColor,
        Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
        RowSpacing = 0.0,
        ColumnSpacing = 0.0,
        RowDefinitions =
        {
          new RowDefinition
          {
            Height = new GridLength(1, GridUnitType.Star)
          }
        },
        ColumnDefinitions =
        {
          new ColumnDefinition
          {
            Width = new GridLength(1, GridUnitType.Star)
          }
        }

      };
      _mainGrid.Children.Add(_view, 0, 0);

      _view.Navigating += async (s, e) =>
      {
        // Case-insensitive match anywhere in the URL, query string included; the web view stays
        // put and the system browser opens the link.
        if (e.Url.ToLower().Contains("download")) {
          e.Cancel = true;
          await Xamarin.Essentials.Browser.OpenAsync(new Uri(e.Url));
        }
        else if (e.Url.StartsWith(App.AppSchemeApplication)) {
          e.Cancel = true;
          // The link is unescaped before parsing, in the internal-portal signing scenario.
          string link = Uri.UnescapeDataString(e.Url);
          try {
            AppUtils.ParseApplicationLink(link, SigningScenario.InternalPortal);
          }
          catch (Exception ee) {
            // A link that fails to parse clears the app data, keeps the error message for display
            // and returns to the main screen, leaving the state unchanged.
            _appData.FullClear(true);
            _appData.InitializationErrorMessage = ee.Message;
            App.GoToMainScreen();
            return;
          }
          _appData.ActualState.CurrentState = State.Initialized;
          if (_appData.ViewMode) {
            if (_appData.Protocol == Protocols.Protocol2) {
              // Any existing multi-document instance is cleared first, so the pushed page is built
              // fresh for this link.
              if (MultiDocsSignPage.ExistsInstance()) {
                MultiDocsSignPage.ClearInstance();
              }
              await App.MasterDetailPage.Detail.Navigation.PushAsync(MultiDocsSignPage.GetInstance(true));
            }
            else if (_appData.Protocol == Protocols.Protocol1) {
              await App.MasterDetailPage.Detail.Navigation.PushAsync(new SignPage());
            }
          }
          else {
            // Outside view mode no page is pushed and the current one is refreshed; in view mode
            // with neither protocol nothing happens.
            await _appData.RefreshPage();
          }
        } else {

            // Qes-Portal navigates to fragment '#' after select "Sign All".
            // These fragment changes must not trigger "Loading portal" dialog.
            if (_appData.CurrentPortalUrl != null && e.Url.Replace(_appData.CurrentPortalUrl, string.Empty).StartsWith("#")) {
                skipLoadingDialog = true;
            }
            _appData.CurrentPortalUrl = e.Url;
        }
      };

      // Runs after the first handler's synchronous part, so cancelled navigations show no dialog
      // and a fragment change only resets the flag.
      _view.Navigating += (s, e) => {
        if (!e.Cancel) {
          if (skipLoadingDialog) {
            skipLoadingDialog = false;
            return;
          }
          Dialogs.ShowLoading(LocalizationResources.PortalLoading);
        }
      };
      _view.Navigated += (s, e) => { 
        Dialogs.HideLoading();
      };
      this.Content = _mainGrid;
      Logger.Debug("End of initializeViews");
    }
  }

}
