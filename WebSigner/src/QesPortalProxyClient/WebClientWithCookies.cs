/*
 * Extends WebClient so that each HTTP request it creates uses one CookieContainer, either given or
 * newly made, and cookies from one response go out with later requests.
 */
using System;
using System.Net;

namespace WebSigner.QesPortalProxyClient
{
    public class WebClientWithCookies : WebClient
    {
        public CookieContainer Cookies { get; set; }

        public WebClientWithCookies(CookieContainer cookies = null)
        {
            if (cookies == null)
            {
                Cookies = new CookieContainer();
            }
            else
            {
                Cookies = cookies;
            }
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // Non-HTTP requests get no container.
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).CookieContainer = Cookies;
            }

            return request;
        }
    }
}
