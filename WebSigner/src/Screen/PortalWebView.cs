using Xamarin.Forms;

namespace WebSigner.Screen
{
    /// <summary>
    /// Adds nothing to WebView; a distinct type for the portal page that a platform renderer can
    /// target.
    /// </summary>
    public class PortalWebView : WebView
    {
    }
}
