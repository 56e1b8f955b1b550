/*
 * Supplies list rows for file entries. Each row is a two-column grid with an icon image on the
 * left and a bold, single-line file name on the right. The row's text, icon and colours come from
 * bindings to the item's FileName, IconSourceName and Selected properties, the last passed through
 * converters.
 */
using Xamarin.Forms;
using FFImageLoading.Forms;

namespace WebSigner.View
{
    public class FileInfoDataTemplate : DataTemplate
    {
        /// <summary>
        /// MakeView is the factory the template calls to build a fresh row for each displayed item.
        /// </summary>
        public FileInfoDataTemplate()
            : base(MakeView)
        { }

        public static Grid MakeView()
        {
            // Star weights give the icon column 1 part and the name column 5 on phones or 9
            // elsewhere. The icon therefore takes 1/6 or 1/10 of the row width.
            double nameColumnWeight = (Device.Idiom == TargetIdiom.Phone) ? 5 : 9;
            Grid grid = new Grid
            { 
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(nameColumnWeight, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                }
            };

            grid.SetOnAppTheme(VisualElement.BackgroundColorProperty, AppStyles.ListViewBackgroundColor, AppStyles.ListViewBackgroundDarkColor);

            var leftPadding = AppStyles.CommonMargin;
            var topPadding = AppStyles.CommonMargin;
            var rightPadding = AppStyles.CommonMargin;
            var bottomPadding = AppStyles.CommonMargin;

            // Uses half the usual left margin because the image column already has a full left
            // margin before it.
            var mainLabel = new Label()
            {
                Margin = new Thickness(leftPadding / 2, topPadding, rightPadding, bottomPadding),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            };

            mainLabel.SetOnAppTheme(Label.TextColorProperty, AppStyles.ListViewMainLabelColor, AppStyles.ListViewMainLabelDarkColor);

            // The image gets half margins top and bottom and no right margin; AspectFit scales the
            // icon to fit the cell without distortion.
            var cachedImage = new CachedImage()
            {
                Margin = new Thickness(leftPadding, topPadding/2, 0, bottomPadding/2),
                Aspect = Aspect.AspectFit,
            };

            mainLabel.SetBinding(Label.TextProperty, "FileName");
            // Selected drives both the text colour and the row background through converters,
            // marking the chosen row.
            mainLabel.SetBinding(Label.TextColorProperty, "Selected", converter: new SelectedToTextColorConverter());
            grid.SetBinding(Grid.BackgroundColorProperty, "Selected", converter: new SelectedToBackgroundColorConverter());

            cachedImage.SetBinding(CachedImage.SourceProperty, "IconSourceName");

            grid.Children.Add(cachedImage, 0, 0);
            grid.Children.Add(mainLabel, 1, 0);

            return grid;
        }
    }
}
