using Xamarin.Forms;

namespace WebSigner
{
    /// <summary>
    /// Fixed colours that stay the same in the light and the dark theme; the theme-dependent
    /// colours and styles are in AppStyles.
    /// </summary>
    public static class AppColors
    {
        public static readonly Color BlackColor = Color.FromHex("#000000");
        public static readonly Color WhiteColor = Color.FromHex("#FFFFFF");
        public static readonly Color GreenColor = Color.FromHex("#2E9E6A");
        public static readonly Color RedColor = Color.FromHex("#D64545");
        public static readonly Color BlueGrayColor = Color.FromHex("#5B7083");
        public static readonly Color LightGrayColor = Color.FromHex("#E4E8EC");
    }
}
