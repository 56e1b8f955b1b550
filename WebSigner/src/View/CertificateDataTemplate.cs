/*
 * Builds one certificate list row as a single-column grid of four auto-height rows: a bold title
 * and three small caption lines. Every value comes from bindings to the row's item, so one layout
 * serves any CertificateInfo. Selected, DeviceName and IsValid only change colours, visibility and
 * opacity.
 */
using WebSignerResources;
using Xamarin.Forms;

namespace WebSigner.View
{
    /// <summary>
    /// Row template for a CertificateInfo in the certificate list dialog: description, issuer,
    /// expiry and device, each row built by MakeView. A certificate that is not valid is shown
    /// faded.
    /// </summary>
    public class CertificateDataTemplate : DataTemplate
    {
        /// <summary>
        /// DataTemplate calls MakeView for each row it creates, so every row gets its own grid,
        /// labels and converters.
        /// </summary>
        public CertificateDataTemplate()
            : base(MakeView)
        { }

        public static Grid MakeView()
        {
            var margin = AppStyles.CommonMargin;
            var detailFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

            // Thickness(horizontal, vertical): a common margin of 10 gives 10 left and right and 5
            // top and bottom.
            Grid grid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 2,
                Padding = new Thickness(margin, margin / 2),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            var mainLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            // Title, issuer and device are cut at the tail; the expiry line keeps the default
            // wrapping.
            var issuerLabel = new Label { FontSize = detailFontSize, LineBreakMode = LineBreakMode.TailTruncation };
            var validToLabel = new Label { FontSize = detailFontSize };
            var deviceLabel = new Label { FontSize = detailFontSize, LineBreakMode = LineBreakMode.TailTruncation };
            foreach (var label in new[] { issuerLabel, validToLabel, deviceLabel })
            {
                // The caption colours follow only the app theme, while the title colour also
                // follows Selected.
                label.SetOnAppTheme(Label.TextColorProperty, AppStyles.MultiDocDetailCaptionTextColor, AppStyles.MultiDocDetailCaptionTextDarkColor);
            }

            // As in FileInfoDataTemplate, Selected drives the row colours; the path strings are
            // CertificateInfo property names.
            mainLabel.SetBinding(Label.TextProperty, "CertificateDescription");
            mainLabel.SetBinding(Label.TextColorProperty, "Selected", converter: new SelectedToTextColorConverter());
            grid.SetBinding(VisualElement.BackgroundColorProperty, "Selected", converter: new SelectedToBackgroundColorConverter());
            // The localized caption is read when the row is built and put before the bound value,
            // which fills {0}.
            issuerLabel.SetBinding(Label.TextProperty, "Issuer", stringFormat: LocalizationResources.CertFormCertIssuer + ": {0}");
            validToLabel.SetBinding(Label.TextProperty, "ValidTo", stringFormat: LocalizationResources.CertFormCertNotAfter + ": {0}");
            deviceLabel.SetBinding(Label.TextProperty, "DeviceName");
            // With DeviceName null or empty, the fourth label is hidden and the row shows only
            // three lines.
            deviceLabel.SetBinding(VisualElement.IsVisibleProperty, "DeviceName", converter: new EmptyValueConverter());

            // Invalid certificates stay selectable; the dialog refuses them with a message.
            grid.Triggers.Add(new DataTrigger(typeof(Grid))
            {
                Binding = new Binding("IsValid"),
                Value = false,
                Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 } }
            });

            // Children.Add takes column then row, so the four labels stack in rows 0 to 3 of the
            // one column.
            grid.Children.Add(mainLabel, 0, 0);
            grid.Children.Add(issuerLabel, 0, 1);
            grid.Children.Add(validToLabel, 0, 2);
            grid.Children.Add(deviceLabel, 0, 3);

            return grid;
        }
    }
}
