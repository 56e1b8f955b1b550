/*
 * Holds the app's theme colours, sizes, icon glyph strings, HTML image data and ready-made Styles.
 * A private palette feeds both the public colour fields and the Style fields. Each Style is built
 * by one of four private factories: FrameStyle, LabelStyle, EntryStyle or BoxStyle. Light and dark
 * variants are separate fields, and the caller picks between them. A field that read a palette
 * entry declared below it would get default(Color) instead of the intended colour.
 */
using Xamarin.Forms;

namespace WebSigner
{
    /// <summary>
    /// Theme colours, styles, sizes and icon glyphs shared by all pages. Most come in a light and
    /// a dark variant that callers pair with SetOnAppTheme. Static fields are initialised in
    /// textual order, so the palette comes first.
    /// </summary>
    public static class AppStyles
    {
        #region Palette
        /// <summary>
        /// Blue is the light-theme accent, and BlueLight is the accent that replaces it in the dark
        /// theme. This holds for the primary buttons, the switches, the pager and the selected list
        /// labels.
        /// </summary>
        private static readonly Color Blue = Color.FromHex("#1E6FB8");
        private static readonly Color BlueLight = Color.FromHex("#3D8BD1");
        /// <summary>
        /// Tint and NightTint are the light and dark backgrounds of tiles and of selected rows.
        /// </summary>
        private static readonly Color Tint = Color.FromHex("#E3EEF8");
        private static readonly Color NightTint = Color.FromHex("#1B2B3A");
        /// <summary>
        /// Ink is the light-theme text colour, and Mist is its dark-theme counterpart. Mist is also
        /// the dark text of the bar, the toolbar and the menu.
        /// </summary>
        private static readonly Color Ink = Color.FromHex("#263238");
        private static readonly Color Mist = Color.FromHex("#E6E9ED");
        /// <summary>
        /// This reads a static field of AppColors. C# initialises that class before the first
        /// access, so declaration order matters only within this class.
        /// </summary>
        private static readonly Color Paper = AppColors.WhiteColor;
        private static readonly Color PaperPanel = Color.FromHex("#F2F5F8");
        private static readonly Color Night = Color.FromHex("#121417");
        private static readonly Color NightPanel = Color.FromHex("#1E2227");
        private static readonly Color Placeholder = Color.FromHex("#8A949E");
        private static readonly Color NightPlaceholder = Color.FromHex("#7B848D");
        private static readonly Color NightCaption = Color.FromHex("#A9B6C2");
        #endregion

        #region Sizes and fonts
        public static readonly double CommonMargin = 16;
        public static readonly double CommonSpacing = 10;
        public static readonly double CommonSettingsSpacing = 8;
        public static readonly double TitleFontSize = 20;
        public static readonly double ToolbarRightMargin = 10;

        /// <summary>
        /// Alias of the Font Awesome 5 Free Solid font that the platform project embeds (missing
        /// art: no font file is in the repository, so the glyphs below fall back to the default
        /// font until one is added).
        /// </summary>
        public static readonly string FontAwesome = "FontAwesome";
        /// <summary>
        /// This names an Android system font family, not a font bundled with the app.
        /// </summary>
        public static readonly string TitleFontFamily = "sans-serif-medium";

        // Font Awesome 5 code points.
        public static readonly string FaHome = "\uf015";
        /// <summary>
        /// These strings show the intended icon only in a label whose FontFamily is FontAwesome, as
        /// set by the Fa label styles below.
        /// </summary>
        public static readonly string FaDelete = "\uf1f8";
        public static readonly string FaInfoCircle = "\uf05a";
        public static readonly string FaTimesCircle = "\uf057";
        public static readonly string FaChevronUp = "\uf077";
        public static readonly string FaChevronDown = "\uf078";
        public static readonly string FaUpArrow = "\uf106";
        public static readonly string FaDownArrow = "\uf107";
        #endregion

        #region Html
        /// <summary>
        /// Missing art: the help logo is not in the repository, so this is a 1x1 transparent PNG
        /// (base64, without the data: prefix, which NewsPage adds).
        /// </summary>
        public static readonly string HtmlHelpLogoBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

        /// <summary>
        /// NewsPage puts these in the src attribute of its background img, so they are image URLs
        /// without quotes. Missing art: both are the same transparent pixel as above.
        /// </summary>
        public static readonly string HtmlBackgroundImageTag = "data:image/png;base64," + HtmlHelpLogoBase64;
        /// <summary>
        /// Both image URLs are concatenated from HtmlHelpLogoBase64, so that field must stay
        /// declared above them. If it were declared below, it would still be null here, and each
        /// URL would be just "data:image/png;base64,".
        /// </summary>
        public static readonly string HtmlBackgroundLanscapeImageTag = "data:image/png;base64," + HtmlHelpLogoBase64;
        #endregion

        #region Colours
        /// <summary>
        /// Each name without "Dark" is the light-theme value of a pair. The pair is passed as light
        /// and dark to SetOnAppTheme or an equivalent.
        /// </summary>
        public static readonly Color CommonBackgroundColor = Paper;
        public static readonly Color CommonDarkBackgroundColor = Night;
        public static readonly Color CommonTextColor = Ink;
        public static readonly Color CommonDarkTextColor = Mist;
        public static readonly Color CommonPlaceholderColor = Placeholder;
        public static readonly Color CommonDarkPlaceholderColor = NightPlaceholder;
        /// <summary>
        /// This has no dark variant, so documents keep the same background in both themes.
        /// </summary>
        public static readonly Color DocumentBackgroundColor = AppColors.LightGrayColor;

        /// <summary>
        /// These are the colours of the navigation bar and of its toolbar text.
        /// </summary>
        public static readonly Color BarColor = Blue;
        public static readonly Color BarDarkColor = NightPanel;
        public static readonly Color BarTextColor = AppColors.WhiteColor;
        public static readonly Color BarDarkTextColor = Mist;
        public static readonly Color ToolbarTextColor = AppColors.WhiteColor;
        public static readonly Color ToolbarTextDarkColor = Mist;

        /// <summary>
        /// The menu uses the page colours in light mode but a panel colour in dark mode, so it
        /// stands apart from a Night page.
        /// </summary>
        public static readonly Color MenuColor = Paper;
        public static readonly Color MenuDarkColor = NightPanel;
        public static readonly Color MenuTextColor = Ink;
        public static readonly Color MenuTextDarkColor = Mist;

        /// <summary>
        /// Titles and contact tiles switch from the accent to plain text colour in the dark theme.
        /// </summary>
        public static readonly Color MainTitleTextColor = Blue;
        public static readonly Color MainTitleTextDarkColor = Mist;
        public static readonly Color ContactTilesTextColor = Blue;
        public static readonly Color ContactTilesDarkTextColor = Mist;
        /// <summary>
        /// Unlike the titles, group headers keep an accent in the dark theme, using BlueLight.
        /// </summary>
        public static readonly Color SettingsGroupColor = Blue;
        public static readonly Color SettingsGroupDarkColor = BlueLight;

        /// <summary>
        /// These are the same palette entries as the EditBox styles below, for code that sets entry
        /// colours directly.
        /// </summary>
        public static readonly Color EditBoxBackgroundColor = PaperPanel;
        public static readonly Color EditBoxBackgroundDarkColor = NightPanel;
        public static readonly Color EditBoxTextColor = Ink;
        public static readonly Color EditBoxTextDarkColor = Mist;

        public static readonly Color ListViewBackgroundColor = Paper;
        public static readonly Color ListViewBackgroundDarkColor = Night;
        public static readonly Color ListViewMainLabelColor = Ink;
        public static readonly Color ListViewMainLabelDarkColor = Mist;

        /// <summary>
        /// These colour the document detail view: the title, a caption per field and its value.
        /// </summary>
        public static readonly Color MultiDocTitleTextColor = Blue;
        public static readonly Color MultiDocTitleTextDarkColor = BlueLight;
        public static readonly Color MultiDocDetailCaptionTextColor = AppColors.BlueGrayColor;
        public static readonly Color MultiDocDetailCaptionTextDarkColor = NightCaption;
        public static readonly Color MultiDocDetailValueTextColor = Ink;
        public static readonly Color MultiDocDetailValueTextDarkColor = Mist;
        /// <summary>
        /// Also the background of a selected row in the file and certificate lists.
        /// </summary>
        public static readonly Color MultiDocListDetailBackgroundColor = Tint;
        /// <summary>
        /// NightTint is the same colour that MultiDocSelectedListItemBackgroundDarkStyle uses, so a
        /// selected row and its detail panel match.
        /// </summary>
        public static readonly Color MultiDocListDetailBackgroundDarkColor = NightTint;
        public static readonly Color MultiDocListMainLabelColor = Ink;
        public static readonly Color MultiDocListMainLabelDarkColor = Mist;
        /// <summary>
        /// A selected row's main label takes the accent colour instead of Ink or Mist.
        /// </summary>
        public static readonly Color MultiDocListMainSelectedLabelColor = Blue;
        public static readonly Color MultiDocListMainSelectedLabelDarkColor = BlueLight;
        #endregion

        #region Styles
        // FaButton draws a Frame (ButtonStyle) under a Label (LabelStyle).
        public static readonly Style ButtonPrimaryStyle = FrameStyle(Blue, Blue);
        public static readonly Style ButtonPrimaryDarkStyle = FrameStyle(BlueLight, BlueLight);
        public static readonly Style ButtonSecondaryStyle = FrameStyle(Paper, Blue);
        public static readonly Style ButtonSecondaryDarkStyle = FrameStyle(Night, BlueLight);
        /// <summary>
        /// The danger frame is red in both themes. The light and dark fields still exist, so
        /// callers can pair every button kind the same way.
        /// </summary>
        public static readonly Style ButtonDangerStyle = FrameStyle(AppColors.RedColor, AppColors.RedColor);
        public static readonly Style ButtonDangerDarkStyle = FrameStyle(AppColors.RedColor, AppColors.RedColor);
        /// <summary>
        /// The toolbar primary button inverts the normal look. In light mode it is a white frame
        /// with a Blue label (LabelPrimaryToolbarStyle). In dark mode it is a BlueLight frame with
        /// a white label.
        /// </summary>
        public static readonly Style ButtonPrimaryToolbarStyle = FrameStyle(AppColors.WhiteColor, AppColors.WhiteColor);
        public static readonly Style ButtonPrimaryToolbarDarkStyle = FrameStyle(BlueLight, BlueLight);
        /// <summary>
        /// This frame is transparent and has no visible border, so only the icon label on it is
        /// seen.
        /// </summary>
        public static readonly Style ButtonInfoDetailsStyle = FrameStyle(Color.Transparent, Color.Transparent);

        /// <summary>
        /// All button labels are bold. Primary and danger labels are white in both themes.
        /// </summary>
        public static readonly Style LabelPrimaryButtonStyle = LabelStyle(AppColors.WhiteColor, true);
        public static readonly Style LabelPrimaryButtonDarkStyle = LabelStyle(AppColors.WhiteColor, true);
        public static readonly Style LabelSecondaryButtonStyle = LabelStyle(Blue, true);
        public static readonly Style LabelSecondaryButtonDarkStyle = LabelStyle(BlueLight, true);
        public static readonly Style LabelDangerButtonStyle = LabelStyle(AppColors.WhiteColor, true);
        public static readonly Style LabelDangerButtonDarkStyle = LabelStyle(AppColors.WhiteColor, true);
        public static readonly Style LabelPrimaryToolbarStyle = LabelStyle(Blue, true);
        public static readonly Style LabelPrimaryToolbarDarkStyle = LabelStyle(AppColors.WhiteColor, true);

        // Icon labels: the glyph may be set as plain Text by a binding, so the style carries the
        // icon font.
        public static readonly Style FaLabelInfoDetailsStyle = LabelStyle(AppColors.BlueGrayColor, false, FontAwesome);
        /// <summary>
        /// NightCaption matches the detail caption colour, so the info icon reads like the captions
        /// next to it.
        /// </summary>
        public static readonly Style FaLabelInfoDetailsDarkStyle = LabelStyle(NightCaption, false, FontAwesome);
        public static readonly Style FaLabelInfoDetailsSelectedStyle = LabelStyle(Blue, false, FontAwesome);
        public static readonly Style FaLabelInfoDetailsSelectedDarkStyle = LabelStyle(BlueLight, false, FontAwesome);
        public static readonly Style LabelArrowStyle = LabelStyle(Blue, false, FontAwesome);
        public static readonly Style LabelArrowDarkStyle = LabelStyle(BlueLight, false, FontAwesome);

        /// <summary>
        /// The pager text and border share one accent per theme.
        /// </summary>
        public static readonly Style PagerTextStyle = LabelStyle(Blue, false);
        public static readonly Style PagerTextDarkStyle = LabelStyle(BlueLight, false);
        /// <summary>
        /// MultiplyAlpha(0.9) keeps the colour and scales its alpha. For example, an opaque Paper
        /// at alpha 1 becomes 0.9, so the content under the pager shows faintly.
        /// </summary>
        public static readonly Style PagerBackgroundStyle = FrameStyle(Paper.MultiplyAlpha(0.9), Blue);
        public static readonly Style PagerBackgroundDarkStyle = FrameStyle(NightPanel.MultiplyAlpha(0.9), BlueLight);

        /// <summary>
        /// The tiles pass a corner radius of 10, while other frames use the default of 5.
        /// Background and border are the same colour, so no outline shows.
        /// </summary>
        public static readonly Style MainTilesBackgroundStyle = FrameStyle(Tint, Tint, 10);
        public static readonly Style MainTilesDarkBackgroundStyle = FrameStyle(NightPanel, NightPanel, 10);
        /// <summary>
        /// The green tile has one colour for both themes and no dark field.
        /// </summary>
        public static readonly Style MainTilesGreenBackgroundStyle = FrameStyle(AppColors.GreenColor, AppColors.GreenColor, 10);
        public static readonly Style ContactTilesBackgroundStyle = FrameStyle(Tint, Tint, 10);
        public static readonly Style ContactTilesDarkBackgroundStyle = FrameStyle(NightPanel, NightPanel, 10);
        public static readonly Style ContactTilesGreenBackgroundStyle = FrameStyle(AppColors.GreenColor, AppColors.GreenColor, 10);

        // The "WithBackground" variants are for iOS, whose entries have no underline.
        public static readonly Style EditBoxStyle = EntryStyle(Ink, Placeholder, null);
        /// <summary>
        /// With a null background, no background setter is added. The entry then keeps the
        /// platform's own background and underline.
        /// </summary>
        public static readonly Style EditBoxDarkStyle = EntryStyle(Mist, NightPlaceholder, null);
        public static readonly Style EditBoxStyleWithBackground = EntryStyle(Ink, Placeholder, PaperPanel);
        public static readonly Style EditBoxDarkStyleWithBackground = EntryStyle(Mist, NightPlaceholder, NightPanel);

        // Row backgrounds of the document list (BoxView).
        public static readonly Style MultiDocListItemBackgroundStyle = BoxStyle(Paper);
        public static readonly Style MultiDocListItemBackgroundDarkStyle = BoxStyle(Night);
        /// <summary>
        /// Selected rows use the Tint colours, the same as MultiDocListDetailBackgroundColor, so a
        /// selected row blends into its expanded detail.
        /// </summary>
        public static readonly Style MultiDocSelectedListItemBackgroundStyle = BoxStyle(Tint);
        public static readonly Style MultiDocSelectedListItemBackgroundDarkStyle = BoxStyle(NightTint);
        #endregion

        /// <summary>
        /// Theme-bound switch colours, so a theme change recolours switches already shown.
        /// </summary>
        public static void SetSwitcherStyle(Switch s)
        {
            // SetOnAppTheme picks the first value in the light theme and the second in the dark
            // theme. The "on" colour follows the button accents.
            s.SetOnAppTheme(Switch.OnColorProperty, Blue, BlueLight);
            s.SetOnAppTheme(Switch.ThumbColorProperty, PaperPanel, Mist);
        }

        /// <summary>
        /// Every frame style turns the shadow off, so buttons, tiles and the pager are drawn flat
        /// with just a fill and a border.
        /// </summary>
        private static Style FrameStyle(Color background, Color border, float cornerRadius = 5)
        {
            return new Style(typeof(Frame))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = background },
                    new Setter { Property = Frame.BorderColorProperty, Value = border },
                    new Setter { Property = Frame.CornerRadiusProperty, Value = cornerRadius },
                    new Setter { Property = Frame.HasShadowProperty, Value = false }
                }
            };
        }

        /// <summary>
        /// Setters are added only for what is asked. LabelStyle(Blue, false) holds just the text
        /// colour, so the label keeps its own font attributes and family.
        /// </summary>
        private static Style LabelStyle(Color text, bool bold, string fontFamily = null)
        {
            var style = new Style(typeof(Label));
            style.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = text });
            if (bold)
            {
                style.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            }
            if (fontFamily != null)
            {
                style.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = fontFamily });
            }
            return style;
        }

        /// <summary>
        /// Color is a struct, so "no background" is passed as a null Color? rather than a default
        /// colour.
        /// </summary>
        private static Style EntryStyle(Color text, Color placeholder, Color? background)
        {
            var style = new Style(typeof(Entry));
            style.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = text });
            style.Setters.Add(new Setter { Property = Entry.PlaceholderColorProperty, Value = placeholder });
            if (background.HasValue)
            {
                style.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = background.Value });
            }
            return style;
        }

        /// <summary>
        /// This builds a single-setter style for the BoxView row backgrounds of the document list.
        /// </summary>
        private static Style BoxStyle(Color background)
        {
            return new Style(typeof(BoxView))
            {
                Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = background } }
            };
        }
    }
}
