using System;
using System.Globalization;
using Xamarin.Forms;

namespace WebSigner.View
{
    /// <summary>
    /// True when the value has content: false for null and an empty string, true for anything
    /// else. Bound to IsVisible to hide a caption and value with no data.
    /// </summary>
    public class EmptyValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }
            if (value is string text)
            {
                return text.Length > 0;
            }
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Text colour of a list row from its Selected flag. As with the converters in
    /// DocumentListFullDataTemplate.cs, the theme is read when a conversion runs and a non-bool
    /// value counts as unselected.
    /// </summary>
    public class SelectedToTextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool dark = Application.Current.RequestedTheme == OSAppTheme.Dark;
            if (value is bool && (bool)value)
            {
                return dark ? AppStyles.MultiDocListMainSelectedLabelDarkColor : AppStyles.MultiDocListMainSelectedLabelColor;
            }
            return dark ? AppStyles.ListViewMainLabelDarkColor : AppStyles.ListViewMainLabelColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Background colour of a list row from its Selected flag; read like
    /// SelectedToTextColorConverter.
    /// </summary>
    public class SelectedToBackgroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool dark = Application.Current.RequestedTheme == OSAppTheme.Dark;
            if (value is bool && (bool)value)
            {
                return dark ? AppStyles.MultiDocListDetailBackgroundDarkColor : AppStyles.MultiDocListDetailBackgroundColor;
            }
            return dark ? AppStyles.ListViewBackgroundDarkColor : AppStyles.ListViewBackgroundColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
