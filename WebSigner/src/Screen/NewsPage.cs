/*
 * Shows a modal page of news text, rendered as themed HTML in a WebView, with an OK button below
 * it. Both HTML documents are built once when the page is created, so their colors follow the
 * theme active at that moment. Each time the page gets a new size, OnSizeAllocated picks the
 * portrait or landscape document by comparing height to width and moves the button to match. The
 * OK handler saves the current app version to the settings and then closes the modal.
 */
using FFImageLoading;
using FFImageLoading.Cache;
using Plugin.StoreReview.Abstractions;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    public class NewsPage : ModalContentPage
    {
        #region Declarations
        WebView _newsView;

        Grid _grid;

        FaButton _btnOk;

        /// <summary>
        /// The last allocated size; both start at 0, so the first nonzero allocation always counts
        /// as a change.
        /// </summary>
        double height;

        double width;
        
        #region  methods docs

            /// <summary>
            /// The doubled braces stay as literal CSS braces in the interpolated string. ToHex
            /// gives an ARGB string, so an opaque color such as "#FF1A2B3C" becomes the CSS color
            /// "#1A2B3C" after Replace. The news resources are put inside the ul as raw markup, and
            /// the li rules style the items they contain.
            /// </summary>
            readonly HtmlWebViewSource PortraitHtmlSource = new HtmlWebViewSource(){
                Html = $@"<html>
    <head>
        <meta charset=""UTF-8"">
        <meta name='viewport' content='width=device-width,initial-scale=1,maximum-scale=1'/>
        <style>
            html, body{{
                margin: 0;
                padding: 0;
                width: 100%;
                background-color: { (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkBackgroundColor.ToHex().Replace("#FF", "#") : AppStyles.CommonBackgroundColor.ToHex().Replace("#FF", "#")) };
            }}
            .container{{
                position: relative;
                display: flex;
                flex-direction: column;
                align-items: center;
                padding-top: 4rem;
                font-family: sans-serif;
            }}

            .bg{{
                position: absolute;
                top: 0;
                left: 0;
                width: 100%;   
            }}
            .logohead{{
                width: 75%;
                display: flex;
                flex-direction: column;
                align-items: center;
                text-align: center;
            }}
            .logohead h3{{
                font-size: 160%;
                color: #80C6EE;
                padding-bottom: .3rem;
                font-weight: bold;
            }}
            .logohead > img{{
                width: 40%;
            }}
            .news-list{{
                list-style-type: none;
                font-size: 110%;
                color: { (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkTextColor.ToHex().Replace("#FF", "#") : AppStyles.CommonTextColor.ToHex().Replace("#FF", "#")) };
                width: 65%;
                padding: 0;
                padding-top: 1.3rem;
            }}
            .news-list > li{{
                margin-bottom: 1.333rem;
            }}
        </style>
    </head>
    <body>
        <main class=""container"">
            <img src=""{AppStyles.HtmlBackgroundImageTag}"" class=""bg"" alt=""bg"">
            <div class=""logohead"">
                <h3>{LocalizationResources.NewsTitle}</h3>
                <img src=""data:image/png;base64,{AppStyles.HtmlHelpLogoBase64}"" alt=''>
            </div>
            <ul class='news-list'>{LocalizationResources.News}{LocalizationResources.NewsAndroid}</ul>
        </main>
    </body>
</html>"
            };
            /// <summary>
            /// Unlike the portrait layout, the container runs as a row: the logo block takes 3 flex
            /// parts and the list takes 4. The background image is sized to full height, and
            /// z-index 10 keeps the logo block above it.
            /// </summary>
            readonly HtmlWebViewSource LandscapeHtmlSource = new HtmlWebViewSource(){
                Html = $@"<html>
    <head>
        <meta charset=""UTF-8"">
        <meta name='viewport' content='width=device-width,initial-scale=1,maximum-scale=1'/>
        <style>
            html, body{{
                margin: 0;
                padding: 0;
                width: 100%;
                background-color: { (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkBackgroundColor.ToHex().Replace("#FF", "#") : AppStyles.CommonBackgroundColor.ToHex().Replace("#FF", "#")) };
            }}
            .container{{
                position: relative;
                display: flex;
                flex-direction: row;
                align-items: center;
                font-family: sans-serif;
            }}
            .bg{{
                position: absolute;
                top: 0;
                left: 0;
                height: 100%;   
            }}
            .logohead{{
                width: 75%;
                display: flex;
                flex-direction: column;
                flex: 3;
                align-items: center;
                text-align: center;
                z-index: 10;
            }}
            .logohead h3{{
                font-size: 160%;
                color: #80C6EE;
                margin-top: .3rem;
                font-weight: bold;
            }}
            .logohead > img{{
                width: 40%;
            }}
            .news-list{{
                list-style-type: none;
                font-size: 110%;
                color: { (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkTextColor.ToHex().Replace("#FF", "#") : AppStyles.CommonTextColor.ToHex().Replace("#FF", "#")) };
                width: 65%;
                padding: 0;
                padding-top: 1.3rem;
                padding-right: 2.66rem;
                flex: 4;
            }}
            .news-list > li{{
                margin-bottom: 1.333rem;
            }}
        </style>
    </head>
    <body>
        <main class=""container"">
                    <img src='{AppStyles.HtmlBackgroundLanscapeImageTag}' class='bg' alt='bg'>
            <div class=""logohead"">
                <h3>{LocalizationResources.NewsTitle}</h3>
                <img src=""data:image/png;base64,{AppStyles.HtmlHelpLogoBase64}"" alt=''>
            </div>
              <ul class='news-list'>{LocalizationResources.News}{LocalizationResources.NewsAndroid}</ul>
        </main>
    </body>
</html>"
            };
            #endregion

        /// <summary>
        /// Has no left margin, because in landscape the button sits in the right-hand column next
        /// to the page content.
        /// </summary>
        Thickness landscapeMargin = new Thickness(0, AppStyles.CommonMargin, AppStyles.CommonMargin, AppStyles.CommonMargin);
        #endregion

        #region  instantiation
        public NewsPage()
        {
            InitializeViews();
        }
        private void InitializeViews()
        {
            // The button is created with null as its second argument; its action comes from the
            // Clicked delegate set below.
            _newsView = new WebView();
            _btnOk = new FaButton(LocalizationResources.BtnOK, null);
            _btnOk.SetButtonStyle(AppStyles.ButtonPrimaryStyle, AppStyles.ButtonPrimaryDarkStyle);
            _btnOk.SetLabelStyle(AppStyles.LabelPrimaryButtonStyle, AppStyles.LabelPrimaryButtonDarkStyle);
            _btnOk.View.VerticalOptions = LayoutOptions.End;
            _btnOk.Clicked = async (object sender, System.EventArgs args) =>
            {
                // The version is stored before the await, so the setting is written even if the
                // pop does not finish.
                AppData.GetInstance().Settings.LastAppVersion = App.AppVersion;
                await App.MasterDetailPage.Detail.Navigation.PopModalAsync();
            };

            _grid = new Grid(){
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0
            };
            // Row 0 is star-sized and holds the WebView, taking all the height the auto-sized
            // button row leaves over.
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            // The 4* and 6* columns split the width 40% and 60%; for an 800-wide page that is 320
            // and 480.
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });

            _grid.Children.Add(_newsView , 0, 0);

            // The WebView spans both columns in every orientation; only the button changes column.
            Grid.SetColumnSpan(_newsView, 2);
            Content = _grid;

            // The call is not awaited, so page construction goes on while the image cache is
            // cleared.
            ImageService.Instance.InvalidateCacheAsync(CacheType.All);
        }
        #endregion 

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Skips repeated calls with an unchanged size, so the source and button placement are
            // only reset on a real change.
            if(width != this.width || height != this.height){
                this.width = width;
                this.height = height;
                // A height equal to the width takes the landscape branch. For example, 400x800 is
                // portrait, while 800x800 and 800x400 are landscape.
                if (height > width){
                    _newsView.Source = PortraitHtmlSource;
                    _btnOk.View.Margin = commonMargin;
                    // In portrait the button goes in row 1, column 0, and the span below stretches
                    // it across both columns.
                    _grid.Children.Add(_btnOk.View, 0, 1);

                    Grid.SetColumnSpan(_btnOk.View, 2);
                }else{
                    _newsView.Source = LandscapeHtmlSource;
                    _btnOk.View.Margin = landscapeMargin;
                    // In landscape the button goes in row 1, column 1 only, so for an 800-wide
                    // page it is 480 wide.
                    _grid.Children.Add(_btnOk.View, 1, 1);

                    Grid.SetColumnSpan(_btnOk.View, 1);
                }
            }
        }
    }
}
