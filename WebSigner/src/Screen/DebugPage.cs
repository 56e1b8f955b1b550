/*
 * Lets the app log be inspected and cleared on the device. OnAppearing queues ReadingLog on the
 * main thread. ReadingLog shows a loading indicator around ReadLogFile and, if reading fails,
 * writes the exception's stack trace into the page instead. ReadLogFile rebuilds the shared
 * HtmlWebViewSource from the log file text. The Clear Log button deletes the file, writes a new
 * debug entry and then reloads the view.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WebSigner.View;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    /// <summary>
    /// Shows the Logger's "websigner.log" file (in the personal folder) as HTML and allows it
    /// to be deleted.
    /// </summary>
    public class DebugPage : DefaultContentPage
    {
        /// <summary>
        /// Shared by the web view and both loading paths; replacing its Html changes what the web
        /// view shows.
        /// </summary>
        private readonly HtmlWebViewSource _source;

        public DebugPage()
        {
            Title = "Debug";

            _source = new HtmlWebViewSource
            {
                Html = string.Empty
            };

            var webView = new WebView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Source = _source
            };

            var btnClearLog = new FaButton("Clear Log",
                AppStyles.FaDelete,
                FaButtonTextAlignment.CenterLeft)
            {
                Clicked = async (s, e) =>
                {
                    // Matches only the exact file name in the log's own directory, so at most one
                    // file is deleted, and files with other names there are left alone.
                    foreach (var file in Directory.GetFiles(
                                     Path.GetDirectoryName(Logger.LogFilePath),
                                     "websigner.log", SearchOption.TopDirectoryOnly).ToList())
                        File.Delete(file);

                    Logger.Debug("Log was cleared!!!!");

                    await ReadingLog();
                }
            };

            btnClearLog.SetButtonStyle(AppStyles.ButtonDangerStyle, AppStyles.ButtonDangerDarkStyle);
            btnClearLog.SetLabelStyle(AppStyles.LabelDangerButtonStyle, AppStyles.LabelDangerButtonDarkStyle);

            var stack = new StackLayout()
            {
                Padding = commonMargin,
                Spacing = spacingSize,
                Children =
                {
                    new Label
                    {
                        FontSize = sizeMediumLabel,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = AppColors.BlueGrayColor,
                        Text = "Log"
                    },
                    webView,
                    btnClearLog.View
                }
            };

            Content = stack;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Marshalled to the main thread because ReadingLog shows a dialog and changes the
            // source bound to the web view.
            Device.BeginInvokeOnMainThread(async () => { await ReadingLog(); });
        }

        private async Task ReadingLog()
        {
            try
            {
                Dialogs.ShowLoading("reading log files");

                await ReadLogFile(_source);
            }
            catch (Exception e)
            {
                _source.Html = "<html><body style=\"margin: 0; padding: 0; background-color:#EEEEEE;\">" +
                               e.StackTrace + "</body></html>";
            }
            finally
            {
                // Runs on success and on failure, so HideLoading is called either way.
                Dialogs.HideLoading();
            }
        }

        private Task ReadLogFile(HtmlWebViewSource source)
        {
            source.Html =
                "<html><body style=\"margin: 0; padding: 0; background-color:#EEEEEE;\">";

            foreach (var file in Directory.GetFiles(
                             Path.GetDirectoryName(Logger.LogFilePath),
                             "websigner.log", SearchOption.TopDirectoryOnly).ToList())
            {
                var logText = File.ReadAllText(file);

                // Line breaks become <br /> because HTML would otherwise collapse the log into one
                // paragraph; if no file exists, the body stays empty.
                source.Html = source.Html + logText.Replace(Environment.NewLine, "<br />");
            }

            source.Html = source.Html + "</body></html>";

            // The work is synchronous; the completed task only lets callers await it.
            return Task.FromResult(true);
        }
    }
}
