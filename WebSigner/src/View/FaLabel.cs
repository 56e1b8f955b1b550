using Xamarin.Forms;

namespace WebSigner.View
{
    /// <summary>
    /// A label in the icon font; its Text is one of the Fa glyphs of AppStyles. A style set later
    /// may replace the font family.
    /// </summary>
    public class FaLabel : Label
    {
        public FaLabel()
        {
            FontFamily = AppStyles.FontAwesome;
        }
    }
}
