/*
 * Builds an HTML page in code and hands it to the web view as its source. The page is either a
 * themed notice that the content cannot be shown, with a signing warning, or a themed page holding
 * one image read from a local file path. Colours are read from the app theme at call time and
 * written into the markup. A page already loaded keeps its colours after a theme change until
 * LoadHtml runs again.
 */
using System;
using Xamarin.Forms;

namespace WebSigner.View
{
    public class CustomWebView : WebView
    {
        public void LoadHtml(string filePath, bool unableToVisualize)
        {
            var htmlWebViewSource = new HtmlWebViewSource();
            // unableToVisualize takes precedence over filePath: the path is ignored entirely in
            // this branch.
            if (unableToVisualize) 
            {
                htmlWebViewSource.Html = @"<html><body style=""margin: 0; padding: 0; width: 100%"">";
                // ToHex gives #AARRGGBB, so removing the leading FF alpha turns an opaque colour
                // such as #FF1E1E1E into the CSS form #1E1E1E.
                htmlWebViewSource.Html += @"<div class=""container"" style=""background-color:" + (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkBackgroundColor.ToHex().Replace("#FF", "#"): AppStyles.CommonBackgroundColor.ToHex().Replace("#FF", "#")) +"; padding: 3em 6% 3em 6%; font-family: Arial, sans-serif\" > ";
                htmlWebViewSource.Html += @"<p style=""font-size:2em; text-align:center; padding-top:1em; color: "+ (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkTextColor.ToHex().Replace("#FF", "#") : AppStyles.CommonTextColor.ToHex().Replace("#FF", "#")) + "\"><strong>" + WebSignerResources.LocalizationResources.MsgUnableToVisualize + "</p></strong><br /><br />";
                htmlWebViewSource.Html += "<div>";
                // The entity &#x26A0; draws a warning sign in the text colour.
                htmlWebViewSource.Html += @"<p style=""font-size:4.2em; text-align:center; margin: 32px 0; color: " + (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkTextColor.ToHex().Replace("#FF", "#") : AppStyles.CommonTextColor.ToHex().Replace("#FF", "#")) + @""" > &#x26A0;</p>";
                htmlWebViewSource.Html += @"<p style=""font-size:2em; text-align:center; color: "+ (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkTextColor.ToHex().Replace("#FF", "#") : AppStyles.CommonTextColor.ToHex().Replace("#FF", "#")) +"\">" + WebSignerResources.LocalizationResources.MsgWarningToSignContent + "</p>";
                htmlWebViewSource.Html += "</div></div></body></html>";
            }
            else 
            {
                htmlWebViewSource.Html = @"<html><body style=""margin: 0; padding: 0; background-color:" + (Application.Current.RequestedTheme == OSAppTheme.Dark ? AppStyles.CommonDarkBackgroundColor.ToHex().Replace("#FF", "#"): AppStyles.CommonBackgroundColor.ToHex().Replace("#FF", "#")) + @";"" > ";
                // A null or empty path leaves a blank page in the theme background colour.
                if (!string.IsNullOrEmpty(filePath))
                {
                    htmlWebViewSource.Html += @"<div style=""padding: 20pt;"" >";

                    htmlWebViewSource.Html += @"<img style=""margin: 0; padding: 0pt; border:1px solid #6d6e71;"" src=""file://" + filePath + @""" width=""100%"" />";                 
                    htmlWebViewSource.Html += "</div>";
                }
                htmlWebViewSource.Html += "</body></html>";
            }
            
            Source = htmlWebViewSource;
        }
    }
}
