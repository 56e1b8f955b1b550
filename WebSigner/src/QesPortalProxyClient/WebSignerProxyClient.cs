/*
 * Posts form-encoded parameters to the portal through a WebClient that shares one cookie
 * container, so a session cookie carries across calls. A successful post yields the path of a temp
 * file holding the response body, not the body itself. Failures complete the task with a
 * WebSignerException carrying a localized message, and the outer MakeHttpPostAsync retries those
 * that mention ReceiveFailure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using WebSigner.Exceptions;
using WebSignerResources;

namespace WebSigner.QesPortalProxyClient
{
    public class WebSignerProxyClient
    {
        protected string _baseUrl;
        protected string _operationId;
        protected bool _viewerMode;
        private CookieContainer _cookies;

        public CookieContainer Cookies
        {
            get
            {
                // Created on first read, so the getter never returns null and each client in
                // MakeActualHttpPostAsync gets a container.
                if (_cookies == null)
                {
                    _cookies = new CookieContainer();
                }

                return _cookies;
            }
            set
            {
                _cookies = value;
            }
        }

        protected async Task<string> MakeHttpPostAsync(string url, Dictionary<string, string> paramsDictionary, int retryCounter = 1)
        {
            try
            {
                return await MakeActualHttpPostAsync(url, paramsDictionary);
            }
            catch (WebSignerException ex)
            {
                Logger.Error(ex.Message, ex);
                // retryCounter starts at 1, and a retry happens while it is at most maxRetries
                // (3). A call therefore makes up to four attempts: failures at 1, 2 and 3 retry,
                // and the failure at 4 rethrows.
                if (ex.Message.Contains("ReceiveFailure", StringComparison.OrdinalIgnoreCase) && retryCounter <= maxRetries)
                {
                    retryCounter++;
                    return await MakeHttpPostAsync(url, paramsDictionary, retryCounter);
                }

                throw;
            }
        }

        /// <summary>
        /// Posts an action whose reply is signed by the portal, with the usual retries.
        /// </summary>
        protected Task<string> MakeHttpPostAsync(string url, Dictionary<string, string> paramsDictionary, EncryptionType encryptionType)
        {
            return MakeHttpPostAsync(url, paramsDictionary);
        }

        private Task<string> MakeActualHttpPostAsync(string url, Dictionary<string, string> paramsDictionary)
        {
            var tcs = new TaskCompletionSource<string>();
            // This throw happens inside the awaited call, so it reaches the caller as
            // ArgumentNullException and is not retried.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException(nameof(url));
            }

            using (var client = new WebClientWithCookies(Cookies))
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers[HttpRequestHeader.UserAgent] = AppUtils.GetUserAgentString();
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                var postData = new StringBuilder();
                foreach (KeyValuePair<string, string> param in paramsDictionary)
                {
                    // Only values are URL-encoded; keys go in as given.
                    postData.Append(param.Key).Append('=').Append(HttpUtility.UrlEncode(param.Value)).Append('&');
                }

                // Drops the trailing '&'; an empty dictionary makes this Remove(-1, 1), which
                // throws.
                postData.Remove(postData.Length - 1, 1);
                Logger.Debug(string.Format("HTTPPOST {0}?{1}", url, postData));

                client.UploadStringAsync(new Uri(url), "POST", postData.ToString());
                client.UploadStringCompleted += async (sender, args) =>
                {
                    try
                    {
                        Cookies = client.Cookies;
                        Exception error = args.Error;
                        if (error == null)
                        {
                            // The body goes to a temp file, and the task yields that file's path.
                            string filePath = await AppUtils.CreateTempFile(args.Result);
                            tcs.SetResult(filePath);
                            return;
                        }

                        // These exact texts are matched as whole strings to choose the
                        // no-connection message; other ConnectFailure texts get the generic
                        // connect error.
                        if (error.Message == "Error: NameResolutionFailure" || error.Message == "Error: ConnectFailure (Network is unreachable)")
                        {
                            throw new WebSignerException(LocalizationResources.ErrorNoInternetConnection);
                        }

                        if (error.Message.StartsWith("Error: ConnectFailure"))
                        {
                            throw new WebSignerException(LocalizationResources.ErrorUnableToConnect);
                        }

                        throw new WebSignerException(string.Format(LocalizationResources.PortalExceptionMessage, error.Message), error);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                        tcs.SetException(ex);
                    }
                };
            }

            return tcs.Task;
        }

        protected string _sigType = "cades";

        /// <summary>
        /// langEn is static, so it is already set when this instance initializer reads it, although
        /// it is declared later.
        /// </summary>
        public string Lang { get; set; } = langEn;

        private readonly int maxRetries = 3;

        private static readonly string langEn = App.LangEn;
    }
}
