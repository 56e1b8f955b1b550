/*
 * Calls two portal endpoints, MobileSignInit and MobileSignFinished, by GET, both sharing the
 * caller's cookie container. Init starts the process for the session and, on status 200, copies
 * the response cookies into that container. Finished asks whether signing is done and returns the
 * return URL the portal supplies, unescaped when the portal reports completion.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WebSigner.Exceptions;

namespace WebSigner.QesPortalProxyClient.QesPortalMobileSign
{
    public class QesPortalMobileSign
	{
		public static async Task<Boolean> Init(string baseUrl, string sessionId, Boolean isEidas, CookieContainer cookies)
		{
			// sessionId is appended as given, and isEidas is sent as lowercase true or false.
			var url = baseUrl + "/MobileSignInit?sessionId=" + sessionId + "&isEidas=" + (isEidas ? "true" : "false");
			Logger.Debug(url);

				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
				request.Method = "GET";
				request.CookieContainer = cookies;

			using (var response = (HttpWebResponse)await request.GetResponseAsync())
				{
					if (response.StatusCode == HttpStatusCode.OK)
					{
						cookies.Add(response.Cookies);
						return true;
					}
					else
					{
						return false;
					}
				}
		}

		public static async Task<string> Finished(string baseUrl, string sessionId, string returnUrlTemplate, CookieContainer cookies)
		{
            // The return URL template is escaped as a single query value, so its own ? and & are
            // not read as parameters of this request.
            var url = baseUrl + "/MobileSignFinished?sessionId=" + sessionId + "&retUrl=" + Uri.EscapeDataString(returnUrlTemplate);
            Logger.Debug(url);

				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
				request.Method = "GET";
				request.CookieContainer = cookies;
				SignFinishedResponse retVal;

				using (WebResponse response = await request.GetResponseAsync())
				{
					using (HttpWebResponse webResponse = (HttpWebResponse)response)
					{
						if (webResponse.StatusCode == HttpStatusCode.OK)
						{
							using (Stream dataStream = response.GetResponseStream())
							{
								try
								{
									// The JSON names must be exactly "returnUrl" and "isFinished",
									// since no case-insensitive options are passed.
									retVal = await JsonSerializer.DeserializeAsync<SignFinishedResponse>(dataStream);
									Logger.Debug($"MobileSignFinished response {retVal?.IsFinished} and {retVal?.ReturnUrl}");

									if (retVal?.IsFinished == true)
									{
										// Only a finished reply has its URL unescaped. An
										// unfinished one returns ReturnUrl as received, and a JSON
										// null body yields null.
										retVal.ReturnUrl = Uri.UnescapeDataString(retVal.ReturnUrl);
									}
								}
								catch (JsonException e)
								{
									// Malformed JSON, or JSON whose values do not fit these
									// properties, is reported as an incompatible portal.
									throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorIncompatibleQESPortal, e);
								}
							}
						}
						else
						{
							// A status other than 200 that reaches this branch is thrown with its
							// status description as the message.
							throw new WebSignerException(webResponse.StatusDescription);
						}
					}
				}

				return retVal?.ReturnUrl;
		}
	}

	public class SignFinishedResponse
	{
		[JsonPropertyName("returnUrl")]
		[JsonInclude]
		public string ReturnUrl { get; set; }
		[JsonPropertyName("isFinished")]
		[JsonInclude]
		public Boolean IsFinished { get; set; }
	}
}
