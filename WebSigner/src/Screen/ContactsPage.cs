/*
 * Builds a help screen of four tappable tiles: two that compose a support email, one that opens a
 * link and one that opens a store review. The grid is re-laid out whenever the page gets a new
 * size. InitializeViews creates every view, wires the tap handlers and installs an empty grid as
 * the page content, but it places no tile and sets no image source. OnSizeAllocated then picks one
 * of four layouts from device idiom and orientation, rebuilds the grid's rows and columns, and
 * places each tile's parts. Each tile is four views sharing one grid area: a background Frame, an
 * image, a label, and a transparent BoxView on top that takes the taps.
 */
using Android.Content;
using Android.Content.PM;
using Android.OS;
using FFImageLoading.Forms;
using System;
using WebSigner.View;
using WebSignerResources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;
using Color = Xamarin.Forms.Color;
using ScrollView = Xamarin.Forms.ScrollView;
using Style = Xamarin.Forms.Style;

namespace WebSigner.Screen
{
    /// <summary>
    /// Page whose layout depends on size, so its views are kept in fields: they are created once
    /// and repositioned by OnSizeAllocated rather than recreated.
    /// </summary>
    public class ContactsPage : DefaultContentPage
    {
        /// <summary>
        /// Grid that becomes the page content; its row and column definitions are cleared and
        /// rebuilt on every size change.
        /// </summary>
        private Grid _mainLayout;
        /// <summary>
        /// Background of the first tile; unlike the other three backgrounds, it uses one fixed
        /// style rather than a light/dark pair.
        /// </summary>
        private Frame _sendQuestionBackBox;
        /// <summary>
        /// Transparent overlay for the first tile. It spans the same two rows as the tile's Frame
        /// and holds the mail tap gesture, so a tap anywhere on the tile reaches the handler.
        /// </summary>
        private BoxView _sendQuestionBox;
        private Label _sendQuestionLabel;
        /// <summary>
        /// Image source is left empty until OnSizeAllocated sets a tablet or non-tablet pair of
        /// theme images.
        /// </summary>
        private CachedImage _sendQuestionImg;

        private Frame _sendReportBackBox;
        private BoxView _sendReportBox;
        private Label _sendReportLabel;
        private CachedImage _sendReportImg;

        private Frame _visitBackBox;
        private BoxView _visitBox;
        private Label _visitLabel;
        private CachedImage _visitImg;

        private Frame _rateUsBackBox;
        private BoxView _rateUsBox;
        private Label _rateUsLabel;
        private CachedImage _rateUsImg;

        /// <summary>
        /// Last size handled by OnSizeAllocated. The initial 0 values make the first nonzero
        /// allocation always trigger a layout.
        /// </summary>
        private double height = 0;
        private double width = 0;

        /// <summary>
        /// Only builds the views; the tiles appear in the grid after the first size allocation.
        /// </summary>
        public ContactsPage()
        {
            Logger.Info("Constructing ContactsPage");
            InitializeViews();
        }

        /// <summary>
        /// Creates all sixteen tile views and their gestures in a fixed per-tile order: Frame,
        /// overlay with tap handler, image, label. Grid positions are not set here because they
        /// depend on orientation, which is known only in OnSizeAllocated.
        /// </summary>
        void InitializeViews()
        {
            Logger.Debug("Starting initializeViews");

            Title = LocalizationResources.HelpTitle;

            // Top margin of 10 for every tile image. The tablet branches of OnSizeAllocated
            // replace it with 20; the phone branches do not set an image margin, so this value
            // stays on phones.
            var tilesMargin = new Thickness(0, 10, 0, 0);

            // The green style is applied directly, so this tile's background does not follow the
            // app theme the way the other three do.
            _sendQuestionBackBox = new Frame
            {
                Style = AppStyles.ContactTilesGreenBackgroundStyle
            };

            // Transparent, so it is invisible yet still covers the tile and receives taps, because
            // it is added to the grid after the Frame, image and label.
            _sendQuestionBox = new BoxView
            {
                BackgroundColor = Color.Transparent
            };

            // Async handler: the tap returns at once while the mail is composed. Any exception,
            // including one from string.Format, is caught below and shown to the user.
            var sendMailTapGesture = new TapGestureRecognizer();
            sendMailTapGesture.Tapped += async (s, e) =>
            {
                Logger.Info("Sending email entered");
                try
                {
                    // Fills the localized template's placeholders 0 to 4, in this order: device
                    // model, manufacturer, platform, OS version, app version. If the template
                    // refers to a higher index, string.Format throws a FormatException, which the
                    // catch block reports.
                    var body = string.Format(LocalizationResources.HelpMailTextTemplate,
                        DeviceInfo.Model, DeviceInfo.Manufacturer, DeviceInfo.Platform, DeviceInfo.Version, App.AppVersion);

                    // A new Guid is formatted into the subject on every tap, so two messages sent
                    // in a row get different subjects. The final false argument is the only call
                    // difference from the report tile besides template and subject.
                    var sendMailSuccess = await AppUtils.SendMail(LocalizationResources.HelpSupportEmailAddr,
                        string.Format(LocalizationResources.HelpContactUsMailSubject, Guid.NewGuid()),
                        body, false);

                    // SendMail reports failure by returning false rather than throwing; that case
                    // gets the generic unable-to-send message, while thrown exceptions show their
                    // own message.
                    if (!sendMailSuccess)
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.HelpUnableToSendMail);

                }
                catch (Exception ex)
                {
                    // Logged before the alert so the failure is recorded even if showing the
                    // dialog fails.
                    Logger.Error("sendind mail error", ex);
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message);
                }
            };

            _sendQuestionBox.GestureRecognizers.Add(sendMailTapGesture);

            _sendQuestionImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = tilesMargin,
                Aspect = Aspect.AspectFit,
            };

            // Text is fixed white here, while the other three labels switch text color with the
            // app theme.
            _sendQuestionLabel = new Label
            {
                Text = LocalizationResources.HelpSendQuestionBt,
                TextColor = AppColors.WhiteColor,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = commonTextSize,
                LineBreakMode = LineBreakMode.WordWrap
            };

            _sendReportBackBox = new Frame
            {
            };

            // The style is bound through SetOnAppTheme, so switching between light and dark theme
            // changes the Frame style without re-running this code.
            _sendReportBackBox.SetOnAppTheme(Frame.StyleProperty, AppStyles.ContactTilesBackgroundStyle, AppStyles.ContactTilesDarkBackgroundStyle);

            _sendReportBox = new BoxView
            {
                BackgroundColor = Color.Transparent
            };

            // Same flow as the question tile: format body, send, alert on false, log and alert on
            // exception.
            var sendReportTapGesture = new TapGestureRecognizer();
            sendReportTapGesture.Tapped += async (a, e) =>
            {
                Logger.Info("Sending error report entered");
                try
                {
                    // Same five device and app values as the question mail, filled into the report
                    // template instead.
                    var body = string.Format(LocalizationResources.HelpReportMailTextTemplate,
                        DeviceInfo.Model, DeviceInfo.Manufacturer, DeviceInfo.Platform, DeviceInfo.Version, App.AppVersion);

                    // Passes true as the last SendMail argument, where the question tile passes
                    // false.
                    var sendMailSuccess = await AppUtils.SendMail(LocalizationResources.HelpSupportEmailAddr,
                        string.Format(LocalizationResources.HelpReportErrorMailSubject, Guid.NewGuid()),
                        body, true);

                    if (!sendMailSuccess)
                        await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, LocalizationResources.HelpUnableToSendMail);
                }
                catch (Exception ex)
                {
                    Logger.Error("sendind mail error", ex);
                    await Dialogs.ShowAlert(LocalizationResources.ErrorDialogTitle, ex.Message);
                }
            };

            _sendReportBox.GestureRecognizers.Add(sendReportTapGesture);

            _sendReportImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = tilesMargin,
                Aspect = Aspect.AspectFit,
            };

            _sendReportLabel = new Label
            {
                Text = LocalizationResources.HelpSendReportBt,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = commonTextSize,
                LineBreakMode = LineBreakMode.WordWrap
            };

            // Text color follows the app theme, matching the themed background Frame behind it.
            _sendReportLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.ContactTilesTextColor, AppStyles.ContactTilesDarkTextColor);

            _visitBackBox = new Frame
            {
            };

            _visitBackBox.SetOnAppTheme(Frame.StyleProperty, AppStyles.ContactTilesBackgroundStyle, AppStyles.ContactTilesDarkBackgroundStyle);

            _visitBox = new BoxView
            {
                BackgroundColor = Color.Transparent
            };

            var visitWebTapGesture = new TapGestureRecognizer();
            // The Uri is built from the localized string on each tap. The task from OpenAsync is
            // not awaited, so the handler returns immediately and no error from opening is
            // observed here.
            visitWebTapGesture.Tapped += (s, e) => Launcher.OpenAsync(new Uri(LocalizationResources.AboutValrotraLink));
            _visitBox.GestureRecognizers.Add(visitWebTapGesture);

            _visitImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = tilesMargin,
                Aspect = Aspect.AspectFit,
            };

            _visitLabel = new Label
            {
                Text = LocalizationResources.HelpVisitWebPageBt,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = commonTextSize,
                LineBreakMode = LineBreakMode.WordWrap
            };

            _visitLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.ContactTilesTextColor, AppStyles.ContactTilesDarkTextColor);

            _rateUsBackBox = new Frame
            {
            };

            _rateUsBackBox.SetOnAppTheme(Frame.StyleProperty, AppStyles.ContactTilesBackgroundStyle, AppStyles.ContactTilesDarkBackgroundStyle);

            _rateUsBox = new BoxView
            {
                BackgroundColor = Color.Transparent
            };

            var rateUsTapGesture = new TapGestureRecognizer();
            // Delegates entirely to AppUtils.OpenStoreReview; its result is not checked.
            rateUsTapGesture.Tapped += (s, e) => AppUtils.OpenStoreReview();
            _rateUsBox.GestureRecognizers.Add(rateUsTapGesture);

            _rateUsImg = new CachedImage
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = tilesMargin,
                Aspect = Aspect.AspectFit,
            };

            _rateUsLabel = new Label
            {
                Text = LocalizationResources.HelpRateUsBt,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = commonTextSize,
                LineBreakMode = LineBreakMode.WordWrap
            };

            _rateUsLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.ContactTilesTextColor, AppStyles.ContactTilesDarkTextColor);

            // Created empty: no rows, columns or children exist until OnSizeAllocated runs, so the
            // page shows nothing but its padding before the first allocation.
            _mainLayout = new Grid
            {
                Padding = commonMargin,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent
            };

            // The grid is set as content now so the page has a layout to size; filling it is left
            // to OnSizeAllocated.
            Content = _mainLayout;

            Logger.Debug("End of initializeViews");
        }

        /// <summary>
        /// Called by Xamarin.Forms whenever the page receives a size, including on rotation. The
        /// base call comes first so the page's own layout proceeds normally before the grid is
        /// reconfigured.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Skips the whole rebuild when neither dimension changed, since the framework can
            // report the same size more than once. The new size is stored before the layout work.
            if (width != this.width || height != this.height)
            {
                this.width = width;
                this.height = height;

                // Label margin for every layout: 5 on the left and right, 10 at the bottom, so
                // wrapped text keeps clear of the tile edges.
                var tilesMargin = new Thickness(5,0,5, 10);

                _mainLayout.RowSpacing = 0;

                // Branch order matters. Tablet portrait is checked first, then tablet landscape,
                // then any landscape device; everything else, including a square tablet with width
                // equal to height, falls through to the phone portrait layout.
                if (Device.Idiom == TargetIdiom.Tablet && height > width)
                {
                    var tileImgMargin = new Thickness(0, 20, 0, 0);
                    _mainLayout.RowSpacing = commonMargin.Right;
                    _mainLayout.ColumnSpacing = commonMargin.Right;
                    // Definitions are cleared before being re-added, so each rotation replaces the
                    // previous row and column set instead of appending to it.
                    _mainLayout.ColumnDefinitions.Clear();
                    _mainLayout.RowDefinitions.Clear();
                    _mainLayout.Margin = new Thickness(commonMargin.Right, 0);
                    // Ten rows weighted 1,4,2,4,2,4,2,4,2,1, for 26 stars in all. Tiles use rows 1
                    // to 4 only: each tile spans a 4-star image row plus a 2-star label row, so 6
                    // of 26 stars of the height left after spacing. Rows 5 to 8 stay empty,
                    // keeping tiles smaller than the screen.
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    // Columns weighted 1,6,6,1, for 14 stars: the two tile columns 1 and 2 each
                    // get 6/14 of the width, and the outer 1-star columns act as side gutters.
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // Background first, spanning rows 1 and 2, so the image, label and overlay
                    // added later for this tile are drawn above it.
                    _mainLayout.Children.Add(_sendQuestionBackBox, 1, 1); Grid.SetRowSpan(_sendQuestionBackBox, 2);

                    // Image in the upper 4-star row, pushed to its bottom by EndAndExpand so it
                    // sits just above the label.
                    _mainLayout.Children.Add(_sendQuestionImg, 1, 1);
                    _sendQuestionImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _sendQuestionImg.Margin = tileImgMargin;
                    // Tablet-specific file pair chosen by the current app theme; non-tablet
                    // branches use a different pair.
                    _sendQuestionImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_napiste_nam_tablet_light.png", "icon_napiste_nam_tablet_dark.png");

                    // Label in the lower 2-star row, aligned to its top so text hangs directly
                    // under the image.
                    _mainLayout.Children.Add(_sendQuestionLabel, 1, 2);
                    _sendQuestionLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendQuestionLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendQuestionLabel.Margin = tilesMargin;

                    // Overlay added last for this tile and given the same two-row span as the
                    // background, so it lies above everything in the tile and catches taps on the
                    // image and label as well.
                    _mainLayout.Children.Add(_sendQuestionBox, 1, 1); Grid.SetRowSpan(_sendQuestionBox, 2);

                    // Second tile of the top row uses column 2 with the same Frame, image, label,
                    // overlay sequence as the first.
                    _mainLayout.Children.Add(_sendReportBackBox, 2, 1); Grid.SetRowSpan(_sendReportBackBox, 2);

                    _mainLayout.Children.Add(_sendReportImg, 2, 1);
                    _sendReportImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _sendReportImg.Margin = tileImgMargin;
                    _sendReportImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_nahlasit_chybu_tablet_light.png", "icon_nahlasit_chybu_tablet_dark.png");

                    _mainLayout.Children.Add(_sendReportLabel, 2, 2);
                    _sendReportLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendReportLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendReportLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_sendReportBox, 2, 1); Grid.SetRowSpan(_sendReportBox, 2);

                    // Bottom row of tiles starts at grid row 3, with rows 3 and 4 mirroring rows 1
                    // and 2.
                    _mainLayout.Children.Add(_visitBackBox, 1, 3); Grid.SetRowSpan(_visitBackBox, 2);

                    _mainLayout.Children.Add(_visitImg, 1, 3);
                    _visitImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_navstivit_web_tablet_light.png", "icon_navstivit_web_tablet_dark.png");
                    _visitImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _visitImg.Margin = tileImgMargin;

                    _mainLayout.Children.Add(_visitLabel, 1, 4);
                    _visitLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _visitLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _visitLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_visitBox, 1, 3); Grid.SetRowSpan(_visitBox, 2);

                    // Last tile sits in column 2, rows 3 and 4, completing the 2 by 2 block.
                    _mainLayout.Children.Add(_rateUsBackBox, 2, 3); Grid.SetRowSpan(_rateUsBackBox, 2);

                    _mainLayout.Children.Add(_rateUsImg, 2, 3);
                    _rateUsImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_ohodnotit_app_tablet_light.png", "icon_ohodnotit_app_tablet_dark.png");
                    _rateUsImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _rateUsImg.Margin = tileImgMargin;

                    _mainLayout.Children.Add(_rateUsLabel, 2, 4);
                    _rateUsLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _rateUsLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _rateUsLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_rateUsBox, 2, 3); Grid.SetRowSpan(_rateUsBox, 2);
                }
                else if (Device.Idiom == TargetIdiom.Tablet && width > height)
                {
                    // Same 20-unit top image margin as tablet portrait. The margin is reassigned
                    // per branch because the views are shared between all layouts.
                    var tileImgMargin = new Thickness(0, 20, 0, 0);
                    _mainLayout.RowSpacing = commonMargin.Right;
                    _mainLayout.ColumnSpacing = commonMargin.Right;
                    _mainLayout.Margin = new Thickness(commonMargin.Right, 0);
                    _mainLayout.ColumnDefinitions.Clear();
                    _mainLayout.RowDefinitions.Clear();
                    // Four rows weighted 4,4,2,4, for 14 stars. Tiles occupy rows 1 and 2, so each
                    // spans 6 of 14 stars, with a 4-star empty band above and below centering the
                    // single row of tiles.
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    // Four equal 4-star columns, so each of the four tiles gets a quarter of the
                    // width, minus spacing.
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    // All four tiles go in one row here, one per column 0 to 3, instead of the 2
                    // by 2 block used in portrait.
                    _mainLayout.Children.Add(_sendQuestionBackBox, 0, 1); Grid.SetRowSpan(_sendQuestionBackBox, 2);

                    _mainLayout.Children.Add(_sendQuestionImg, 0, 1);
                    _sendQuestionImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _sendQuestionImg.Margin = tileImgMargin;
                    _sendQuestionImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_napiste_nam_tablet_light.png", "icon_napiste_nam_tablet_dark.png");

                    _mainLayout.Children.Add(_sendQuestionLabel, 0, 2);
                    _sendQuestionLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendQuestionLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendQuestionLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_sendQuestionBox, 0, 1); Grid.SetRowSpan(_sendQuestionBox, 2);

                    _mainLayout.Children.Add(_sendReportBackBox, 1, 1); Grid.SetRowSpan(_sendReportBackBox, 2);

                    _mainLayout.Children.Add(_sendReportImg, 1, 1);
                    _sendReportImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _sendReportImg.Margin = tileImgMargin;
                    _sendReportImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_nahlasit_chybu_tablet_light.png", "icon_nahlasit_chybu_tablet_dark.png");

                    _mainLayout.Children.Add(_sendReportLabel, 1, 2);
                    _sendReportLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendReportLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendReportLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_sendReportBox, 1, 1); Grid.SetRowSpan(_sendReportBox, 2);

                    _mainLayout.Children.Add(_visitBackBox, 2, 1); Grid.SetRowSpan(_visitBackBox, 2);

                    _mainLayout.Children.Add(_visitImg, 2, 1);
                    _visitImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_navstivit_web_tablet_light.png", "icon_navstivit_web_tablet_dark.png");
                    _visitImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _visitImg.Margin = tileImgMargin;

                    _mainLayout.Children.Add(_visitLabel, 2, 2);
                    _visitLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _visitLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _visitLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_visitBox, 2, 1); Grid.SetRowSpan(_visitBox, 2);

                    _mainLayout.Children.Add(_rateUsBackBox, 3, 1); Grid.SetRowSpan(_rateUsBackBox, 2);

                    _mainLayout.Children.Add(_rateUsImg, 3, 1);
                    _rateUsImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_ohodnotit_app_tablet_light.png", "icon_ohodnotit_app_tablet_dark.png");
                    _rateUsImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _rateUsImg.Margin = tileImgMargin;

                    _mainLayout.Children.Add(_rateUsLabel, 3, 2);
                    _rateUsLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _rateUsLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _rateUsLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_rateUsBox, 3, 1); Grid.SetRowSpan(_rateUsBox, 2);
                }
                else if (width > height)
                {
                    // Phone landscape: the outer side margin and image margin are not set in this
                    // branch, so they keep their earlier values.
                    _mainLayout.RowSpacing = commonMargin.Right;
                    _mainLayout.ColumnSpacing = commonMargin.Right;
                    _mainLayout.ColumnDefinitions.Clear();
                    _mainLayout.RowDefinitions.Clear();
                    // Rows weighted 1,4,2,1, for 8 stars. Each tile spans rows 1 and 2, which is 6
                    // of 8 stars, so tiles fill most of the height with a 1-star gap above and
                    // below.
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    // Four equal columns, one tile each, matching the tablet landscape
                    // arrangement.
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                    // Same placement sequence as tablet landscape; only the row weights and image
                    // files differ.
                    _mainLayout.Children.Add(_sendQuestionBackBox, 0, 1); Grid.SetRowSpan(_sendQuestionBackBox, 2);

                    _mainLayout.Children.Add(_sendQuestionImg, 0, 1);
                    _sendQuestionImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    // Non-tablet image pair, also used by the phone portrait branch.
                    _sendQuestionImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_napiste_nam_light.png", "icon_napiste_nam_dark.png");

                    _mainLayout.Children.Add(_sendQuestionLabel, 0, 2);
                    _sendQuestionLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendQuestionLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendQuestionLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_sendQuestionBox, 0, 1); Grid.SetRowSpan(_sendQuestionBox, 2);

                    _mainLayout.Children.Add(_sendReportBackBox, 1, 1); Grid.SetRowSpan(_sendReportBackBox, 2);

                    _mainLayout.Children.Add(_sendReportImg, 1, 1);
                    _sendReportImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _sendReportImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_nahlasit_chybu_light.png", "icon_nahlasit_chybu_dark.png");

                    _mainLayout.Children.Add(_sendReportLabel, 1, 2);
                    _sendReportLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendReportLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendReportLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_sendReportBox, 1, 1); Grid.SetRowSpan(_sendReportBox, 2);

                    _mainLayout.Children.Add(_visitBackBox, 2, 1); Grid.SetRowSpan(_visitBackBox, 2);

                    _mainLayout.Children.Add(_visitImg, 2, 1);
                    _visitImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_navstivit_web_light.png", "icon_navstivit_web_dark.png");
                    _visitImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitImg.VerticalOptions = LayoutOptions.EndAndExpand;

                    _mainLayout.Children.Add(_visitLabel, 2, 2);
                    _visitLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _visitLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _visitLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_visitBox, 2, 1); Grid.SetRowSpan(_visitBox, 2);

                    _mainLayout.Children.Add(_rateUsBackBox, 3, 1); Grid.SetRowSpan(_rateUsBackBox, 2);

                    _mainLayout.Children.Add(_rateUsImg, 3, 1);
                    _rateUsImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_ohodnotit_app_light.png", "icon_ohodnotit_app_dark.png");
                    _rateUsImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsImg.VerticalOptions = LayoutOptions.EndAndExpand;

                    _mainLayout.Children.Add(_rateUsLabel, 3, 2);
                    _rateUsLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _rateUsLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _rateUsLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_rateUsBox, 3, 1); Grid.SetRowSpan(_rateUsBox, 2);
                }
                else
                {
                    // Phone portrait, and the fallback for any size the earlier conditions do not
                    // match.
                    _mainLayout.RowSpacing = commonMargin.Right;
                    _mainLayout.ColumnSpacing = commonMargin.Right;
                    _mainLayout.ColumnDefinitions.Clear();
                    _mainLayout.RowDefinitions.Clear();
                    // Seven rows weighted 1,4,2,4,2,4,2, for 19 stars. Tiles use rows 1 to 4, so
                    // each spans 6 of 19 stars; rows 5 and 6 stay empty below the tiles.
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                    _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

                    // Larger devices get an extra 1-star bottom row, making 20 stars, so each tile
                    // shrinks to 6 of 20. On small devices this row is left out and the tiles keep
                    // 6 of 19.
                    if (!AppUtils.IsSmallDevice())
                    {
                        _mainLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    }

                    // Two equal columns, giving the 2 by 2 tile block with no side gutters, unlike
                    // tablet portrait.
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
                    _mainLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });

                    // Top-left tile at column 0, rows 1 and 2, placed in the same Frame, image,
                    // label, overlay order as in every other branch.
                    _mainLayout.Children.Add(_sendQuestionBackBox, 0, 1); Grid.SetRowSpan(_sendQuestionBackBox, 2);

                    _mainLayout.Children.Add(_sendQuestionImg, 0, 1);
                    _sendQuestionImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _sendQuestionImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_napiste_nam_light.png", "icon_napiste_nam_dark.png");

                    _mainLayout.Children.Add(_sendQuestionLabel, 0, 2);
                    _sendQuestionLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendQuestionLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendQuestionLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendQuestionLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_sendQuestionBox, 0, 1); Grid.SetRowSpan(_sendQuestionBox, 2);

                    _mainLayout.Children.Add(_sendReportBackBox, 1, 1); Grid.SetRowSpan(_sendReportBackBox, 2);

                    _mainLayout.Children.Add(_sendReportImg, 1, 1);
                    _sendReportImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportImg.VerticalOptions = LayoutOptions.EndAndExpand;
                    _sendReportImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_nahlasit_chybu_light.png", "icon_nahlasit_chybu_dark.png");

                    _mainLayout.Children.Add(_sendReportLabel, 1, 2);
                    _sendReportLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _sendReportLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _sendReportLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _sendReportLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_sendReportBox, 1, 1); Grid.SetRowSpan(_sendReportBox, 2);

                    // Bottom row of tiles starts at grid row 3, reusing column 0 below the
                    // question tile.
                    _mainLayout.Children.Add(_visitBackBox, 0, 3); Grid.SetRowSpan(_visitBackBox, 2);

                    _mainLayout.Children.Add(_visitImg, 0, 3);
                    _visitImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_navstivit_web_light.png", "icon_navstivit_web_dark.png");
                    _visitImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitImg.VerticalOptions = LayoutOptions.EndAndExpand;

                    _mainLayout.Children.Add(_visitLabel, 0, 4);
                    _visitLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _visitLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _visitLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _visitLabel.Margin = tilesMargin;

                    _mainLayout.Children.Add(_visitBox, 0, 3); Grid.SetRowSpan(_visitBox, 2);

                    _mainLayout.Children.Add(_rateUsBackBox, 1, 3); Grid.SetRowSpan(_rateUsBackBox, 2);

                    _mainLayout.Children.Add(_rateUsImg, 1, 3);
                    _rateUsImg.SetOnAppTheme(CachedImage.SourceProperty, "icon_ohodnotit_app_light.png", "icon_ohodnotit_app_dark.png");
                    _rateUsImg.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsImg.VerticalOptions = LayoutOptions.EndAndExpand;


                    _mainLayout.Children.Add(_rateUsLabel, 1, 4);
                    _rateUsLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    _rateUsLabel.HorizontalTextAlignment = TextAlignment.Center;
                    _rateUsLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                    _rateUsLabel.Margin = tilesMargin;

                    // Final overlay, added after the rate-us image and label so taps anywhere on
                    // that tile reach the store-review handler.
                    _mainLayout.Children.Add(_rateUsBox, 1, 3); Grid.SetRowSpan(_rateUsBox, 2);
                }
            }
        }
    }
}
