using Xamarin.Forms;

namespace WebSigner.View
{
    public static class ThemeExtensions
    {
        /// <summary>
        /// Xamarin.Forms' SetOnAppTheme that returns the element, so it can end an initializer.
        /// </summary>
        public static T SetOnAppTheme<T, TValue>(this T element, BindableProperty property, TValue light, TValue dark) where T : BindableObject
        {
            BindableObjectExtensions.SetOnAppTheme(element, property, light, dark);
            return element;
        }
    }
}
