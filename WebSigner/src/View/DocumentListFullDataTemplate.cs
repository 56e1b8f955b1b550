/*
 * Builds in code the row shown for each document in a list: a header grid with an icon, a bold
 * name and a toggle button over a themed background, and below it an Expander holding a details
 * panel. The row's look follows the bound item's DetailsShowed flag, which drives the expander,
 * the background style, the name colour and the button's glyph and style through the four
 * converters declared here. Taps on the button run the item's ShowDetailCommand with the item
 * itself as parameter. Each converter returns the unselected value for any input that is not a
 * bool, and only Convert is usable.
 */
using System;
using System.Globalization;
using FFImageLoading.Forms;
 
using WebSignerResources;

using Xamarin.CommunityToolkit.UI.Views;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WebSigner.View
{
    public class DocumentListFullDataTemplate : DataTemplate
    {
        /// <summary>
        /// Computed once when the type is first used and shared by every row, so all rows use the
        /// same item and detail font sizes.
        /// </summary>
        static readonly double ItemFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
        static readonly double DetailFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));


        /// <summary>
        /// DataTemplate calls MakeView each time it needs a new row, so every row gets its own set
        /// of controls and bindings.
        /// </summary>
        public DocumentListFullDataTemplate() : base(MakeView)
        {
        }

        /// <summary>
        /// Returns a StackLayout whose controls bind only to property paths on the row's binding
        /// context, so it works with any item exposing PortalDocumentInfo, DocumentInfo,
        /// DetailsShowed, DocumentIconSourceName and ShowDetailCommand.
        /// </summary>
        public static StackLayout MakeView()
        {
            // Top and bottom are fixed at 10 while left and right start at 0, which is what
            // platforms other than iOS and Android keep.
            double top = 10;
            double bottom = 10;
            double left = 0;
            double right = 0;
            if (Device.RuntimePlatform == Device.iOS)
            {
                // Orientation is read once, when the row is created: an iOS row made in portrait
                // gets left 20 and right 11, one made in landscape gets 24 and 16, and a rotation
                // does not change rows already built.
                left = DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Portrait ? 20 : 24;
                right = DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Portrait ? 11 : 16;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                // Android phones get 16 on both sides and any other Android idiom gets 24.
                left = Device.Idiom == TargetIdiom.Phone ? 16 : 24;
                right = Device.Idiom == TargetIdiom.Phone ? 16 : 24;
            }

            // Columns 0 and 2 are star-sized and share the leftover width equally, while column 1
            // is auto-sized to the name label between them.
            Grid headerGrid = new Grid { HorizontalOptions = LayoutOptions.FillAndExpand };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            headerGrid.ColumnSpacing = 10;

            // Its left margin provides the row's left inset; top and bottom margins match the name
            // label and button so the three line up vertically.
            CachedImage docIcon = new CachedImage
            {
                BackgroundColor = Color.Transparent,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(left, top, 0, bottom)
            };

            // Bound to the same image source and given the same left margin as docIcon, but with
            // opacity 0, so it reserves the icon's size invisibly and pushes the details text to
            // the right of it.
            CachedImage detailsIconSpacer = new CachedImage
            {
                BackgroundColor = Color.Transparent,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(left, 0, 0, 0),
                Opacity = 0
            };

            Label labelDocName = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = ItemFontSize,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, top, 0, bottom)
            };
            labelDocName.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailValueTextColor, AppStyles.MultiDocDetailValueTextDarkColor);

            var detailsButton = new FaButton(null, AppStyles.FaDownArrow, FaButtonTextAlignment.CenterLeft)
            {
                ButtonStyle = AppStyles.ButtonInfoDetailsStyle,
                Margin = new Thickness(0, top, right, bottom)
            };
            // Passes a light and a dark style for the button's label, matching how the other
            // controls take a pair per theme.
            detailsButton.SetLabelStyle(AppStyles.FaLabelInfoDetailsStyle, AppStyles.FaLabelInfoDetailsDarkStyle);


            //DocBkg
            var docBkg = new BoxView
            {
                Margin = new Thickness(0),

            };
            docBkg.SetOnAppTheme<Style>(VisualElement.StyleProperty, AppStyles.MultiDocListItemBackgroundStyle, AppStyles.MultiDocListItemBackgroundDarkStyle);

            //Details
            Label labelDetails = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = DetailFontSize,
                FontAttributes = FontAttributes.Bold,
                Text = LocalizationResources.DocumentsListDocDetailsLabel,
                VerticalTextAlignment = TextAlignment.Center
            };

            // The details heading uses the title colour pair, unlike the caption and value pairs
            // used by the labels below.
            labelDetails.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocTitleTextColor, AppStyles.MultiDocTitleTextDarkColor);

            // Shows the document id with no caption; its right margin is half the row's right
            // inset.
            Label labelId = new Label()
            {
                FontSize = DetailFontSize,
                Margin = new Thickness(0, 0, right / 2, 0)
            };
            labelId.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailValueTextColor, AppStyles.MultiDocDetailValueTextDarkColor);

            Label labelName = new Label()
            {
                FontSize = DetailFontSize,
                FontAttributes = FontAttributes.Bold,
                Text = LocalizationResources.DocumentsListDocNameLabel
            };
            labelName.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailCaptionTextColor, AppStyles.MultiDocDetailCaptionTextDarkColor);

            Label labelDocNameValue = new Label()
            {
                FontSize = DetailFontSize,
                Margin = new Thickness(0, 0, right, 0)
            };
            labelDocNameValue.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailValueTextColor, AppStyles.MultiDocDetailValueTextDarkColor);

            Label labelPages = new Label()
            {
                FontSize = DetailFontSize,
                FontAttributes = FontAttributes.Bold,
                Text = LocalizationResources.DocumentsListTotalPagesLabel
            };
            labelPages.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailCaptionTextColor, AppStyles.MultiDocDetailCaptionTextDarkColor);

            Label labelPagesValue = new Label()
            {
                FontSize = DetailFontSize,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            labelPagesValue.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailValueTextColor, AppStyles.MultiDocDetailValueTextDarkColor);

            Label labelContentType = new Label()
            {
                FontSize = DetailFontSize,
                FontAttributes = FontAttributes.Bold,
                Text = LocalizationResources.DocumentsListContentTypeLabel
            };
            labelContentType.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailCaptionTextColor, AppStyles.MultiDocDetailCaptionTextDarkColor);

            Label labelContentTypeValue = new Label()
            {
                FontSize = DetailFontSize,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            labelContentTypeValue.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailValueTextColor, AppStyles.MultiDocDetailValueTextDarkColor);

            // Builds one caption and value pair for each element of AdditionalProperties, so each
            // element must expose a Label property for the caption and a Text property for the
            // value.
            DataTemplate propertiesTemplate = new DataTemplate(() =>
            {
                Label key = new Label()
                {
                    FontSize = DetailFontSize,
                    FontAttributes = FontAttributes.Bold,
                };
                key.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailCaptionTextColor, AppStyles.MultiDocDetailCaptionTextDarkColor);

                Label value = new Label()
                {
                    FontSize = DetailFontSize,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                value.SetOnAppTheme<Color>(Label.TextColorProperty, AppStyles.MultiDocDetailValueTextColor, AppStyles.MultiDocDetailValueTextDarkColor);

                // These paths resolve against each element of the bound collection, not against
                // the row's item.
                key.SetBinding(Label.TextProperty, "Label");
                value.SetBinding(Label.TextProperty, "Text");

                StackLayout subStack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Start,
                };
                subStack.Children.Add(key);
                subStack.Children.Add(value);
                return subStack;
            });


            // Holds the generated property pairs and sits last in detailsStack, after the fixed
            // fields.
            StackLayout propertiesRootStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
            };

            // BindableLayout creates one child from propertiesTemplate per collection element, so
            // an empty collection adds nothing to the panel.
            propertiesRootStack.SetBinding(BindableLayout.ItemsSourceProperty, "PortalDocumentInfo.AdditionalProperties");
            BindableLayout.SetItemTemplate(propertiesRootStack, propertiesTemplate);


            // Fixed order: heading, id, name caption and value, content type caption and value,
            // page count caption and value, then any extra properties.
            StackLayout detailsStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, top, 0, bottom),
                Spacing = 10,
                Children =
                {
                  labelDetails, labelId  , labelName, labelDocNameValue, labelContentType, labelContentTypeValue, labelPages, labelPagesValue, propertiesRootStack

                }
            };

            //Row 2
            Grid detailsGrid = new Grid();
            // Column 0 holds the invisible spacer and column 1 holds the details stack.
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            detailsGrid.ColumnSpacing = 10;
            // Sets the background of the whole details area, spacer column included, separately
            // from the header background.
            detailsGrid.SetOnAppTheme<Color>(VisualElement.BackgroundColorProperty, AppStyles.MultiDocListDetailBackgroundColor, AppStyles.MultiDocListDetailBackgroundDarkColor);
            detailsGrid.Children.Add(detailsIconSpacer, 0, 0);
            detailsGrid.Children.Add(detailsStack, 1, 0);
            Expander expander = new Expander()
            {
                Content = detailsGrid
            };

            //Bindings
            labelDocName.SetBinding(Label.TextProperty, "PortalDocumentInfo.DocName");
            labelId.SetBinding(Label.TextProperty, "PortalDocumentInfo.DocId");
            labelDocNameValue.SetBinding(Label.TextProperty, "PortalDocumentInfo.DocName");
            labelPagesValue.SetBinding(Label.TextProperty, "DocumentInfo.Pages");
            // Caption and value for pages and for content type all bind IsVisible to the same
            // DocumentInfo path through the same converter type, so each pair shows or hides
            // together.
            labelPagesValue.SetBinding(Label.IsVisibleProperty, "DocumentInfo", converter: new EmptyValueConverter());
            labelPages.SetBinding(Label.IsVisibleProperty, "DocumentInfo", converter: new EmptyValueConverter());
            labelContentTypeValue.SetBinding(Label.TextProperty, "DocumentInfo.ContentType");
            labelContentTypeValue.SetBinding(Label.IsVisibleProperty, "DocumentInfo", converter: new EmptyValueConverter());
            labelContentType.SetBinding(Label.IsVisibleProperty, "DocumentInfo", converter: new EmptyValueConverter());

            // Switches the header background between its selected and unselected styles through
            // BoxSelectedStyleConverter.
            docBkg.SetBinding(VisualElement.StyleProperty, "DetailsShowed", converter: new BoxSelectedStyleConverter());
            detailsButton.SetBindingForLabel(FaLabel.StyleProperty, "DetailsShowed", converter: new InfoButtonSelectedStyleConverter());
            detailsButton.SetBindingForLabel(FaLabel.TextProperty, "DetailsShowed", converter: new InfoButtonSelectedTextConverter());

            labelDocName.SetBinding(Label.TextColorProperty, "DetailsShowed", converter: new MinDataSelectedToTextColorConverter());
            docIcon.SetBinding(CachedImage.SourceProperty, "DocumentIconSourceName");
            // The spacer needs the same source as docIcon so its invisible image takes the same
            // size.
            detailsIconSpacer.SetBinding(CachedImage.SourceProperty, "DocumentIconSourceName");
            expander.SetBinding(Expander.IsExpandedProperty, "DetailsShowed");


            // The "." path passes the row's item itself as the command parameter, so the command
            // receives the row that was tapped.
            detailsButton.SetBinding(TapGestureRecognizer.CommandProperty, "ShowDetailCommand");
            detailsButton.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");


            // Added first so it is drawn beneath the icon, name and button that share row 0; the
            // span of 3 makes it cover the full header width.
            headerGrid.Children.Add(docBkg, 0, 0);
            Grid.SetColumnSpan(docBkg, 3);


            headerGrid.Children.Add(docIcon, 0, 0);

            headerGrid.Children.Add(labelDocName, 1, 0);
            // The FaButton is not itself a view, so its View is what goes into column 2.
            headerGrid.Children.Add(detailsButton.View, 2, 0);

            // Spacing 0 keeps the expanded details directly under the header, and the 10-unit side
            // margins inset the whole row.
            StackLayout rootStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(10, 0, 10, 0),
                Spacing = 0,
                Children =
                {
                  headerGrid, expander

                }
            };

            return rootStack;
        }
    }





    /// <summary>
    /// Maps DetailsShowed to the header name's colour, choosing the light or dark variant from the
    /// theme current at conversion time.
    /// </summary>
    public class MinDataSelectedToTextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The theme is read only when the converter runs, so the returned colour changes only
            // when the binding is evaluated again.
            OSAppTheme theme = Application.Current.RequestedTheme;
            if (value is bool)
            {
                if ((bool)value)
                {
                    // For example, true under the dark theme returns the selected dark colour, and
                    // true under any other theme returns the selected light colour.
                    return theme == OSAppTheme.Dark ? AppStyles.MultiDocListMainSelectedLabelDarkColor : AppStyles.MultiDocListMainSelectedLabelColor;
                }
                return theme == OSAppTheme.Dark ? AppStyles.MultiDocListMainLabelDarkColor : AppStyles.MultiDocListMainLabelColor;
            }
            // Null or any non-bool value is treated like false.
            return theme == OSAppTheme.Dark ? AppStyles.MultiDocListMainLabelDarkColor : AppStyles.MultiDocListMainLabelColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding that uses this converter only reads from the item, so ConvertBack is
            // never needed.
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// Maps DetailsShowed to the header background's Style: the selected style when true, and the
    /// plain list-item style otherwise, each in a light or dark variant.
    /// </summary>
    public class BoxSelectedStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            OSAppTheme theme = Application.Current.RequestedTheme;
            if (value is bool)
            {
                if ((bool)value)
                {
                    // For example, true under the dark theme returns the selected dark style.
                    return theme == OSAppTheme.Dark ? AppStyles.MultiDocSelectedListItemBackgroundDarkStyle : AppStyles.MultiDocSelectedListItemBackgroundStyle;
                }
                return theme == OSAppTheme.Dark ? AppStyles.MultiDocListItemBackgroundDarkStyle : AppStyles.MultiDocListItemBackgroundStyle;
            }
            // Null or a non-bool value gets the unselected style, the same result as false.
            return theme == OSAppTheme.Dark ? AppStyles.MultiDocListItemBackgroundDarkStyle : AppStyles.MultiDocListItemBackgroundStyle;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    public class InfoButtonSelectedStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            OSAppTheme theme = Application.Current.RequestedTheme;
            if (value is bool)
            {
                if ((bool)value)
                {
                    return theme == OSAppTheme.Dark ? AppStyles.FaLabelInfoDetailsSelectedDarkStyle : AppStyles.FaLabelInfoDetailsSelectedStyle;
                }
                return theme == OSAppTheme.Dark ? AppStyles.FaLabelInfoDetailsDarkStyle : AppStyles.FaLabelInfoDetailsStyle;
            }
            // A non-bool value falls back to the unselected style for the current theme.
            return theme == OSAppTheme.Dark ? AppStyles.FaLabelInfoDetailsDarkStyle : AppStyles.FaLabelInfoDetailsStyle;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Maps DetailsShowed to the button glyph and does not depend on the theme.
    /// </summary>
    public class InfoButtonSelectedTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            if (value is bool)
            {
                if ((bool)value)
                {
                    // True gives the up arrow, shown while the details are expanded.
                    return AppStyles.FaUpArrow;
                }
                return AppStyles.FaDownArrow;
            }
            return AppStyles.FaDownArrow;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
