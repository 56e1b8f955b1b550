/*
 * Keeps QES portal session state in the app's private shared preferences: a session identifier,
 * the proving data as JSON, and the server's X509 certificate as PEM text. Getters treat missing
 * or empty values and any read, parse or decode error the same way, by returning null. Setters
 * write one key each with Apply, and null clears the key.
 */
using System;

using Android.Content;
using Android.App;

using Org.BouncyCastle.X509;
using WebSigner.QesPortalProxyClient;
using WebSigner.QesPortalProxyClient.QS;
using System.Text.Json;

namespace WebSigner
{
    public class PortalSecurityState : IPortalSecurity
    {
        #region Constructor

        public PortalSecurityState()
        {
            var context = WebSigner.Droid.MainActivity.GetApplicationActivity();
            // Opens the same package-named preference file as the other settings classes, so these
            // keys must stay unique across them.
            preferences = context.GetSharedPreferences(context.PackageName, FileCreationMode.Private);
        }

        #endregion

        #region Private memebers

        readonly ISharedPreferences preferences;

        #endregion

        #region IPortalSecurity implementation

        /// <summary>
        ///     Gets or sets the current session identifier for the QES portal communication.
        /// </summary>
        public String? QesSessionId
        {
            get
            {
                try
                {
                    // Null when no session has been stored or the key was cleared.
                    return preferences.GetString("QesSessionId", null);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = preferences.Edit())
                {
                    valueEditor.PutString("QesSessionId", value);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the proving data.
        /// </summary>
        public ProvingData? MainProvingData
        {
            get
            {
                try
                {
                    var valueText = preferences.GetString("MainProvingData", null);
                    // An empty string is treated like a missing key, so it never reaches the JSON
                    // parser.
                    if (String.IsNullOrEmpty(valueText))
                    {
                        return null;
                    }
                    return JsonSerializer.Deserialize<ProvingData>(valueText);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = preferences.Edit())
                {
                    String? valueText = null;
                    if (value != null)
                    {
                        // Both directions use the default System.Text.Json options, so the stored
                        // text round-trips through the getter.
                        valueText = JsonSerializer.Serialize(value);
                    }
                    valueEditor.PutString("MainProvingData", valueText);
                    valueEditor.Apply();
                }
            }
        }

        /// <summary>
        ///     Gets or sets the X509 certificate used by server.
        /// </summary>
        public Org.BouncyCastle.X509.X509Certificate? ServerCertificate
        {
            get
            {
                try
                {
                    var valueText = preferences.GetString("ServerCertificate", null);
                    if (String.IsNullOrEmpty(valueText))
                    {
                        return null;
                    }
                    var certparser = new X509CertificateParser();
                    // The stored PEM text is turned back into DER bytes before BouncyCastle parses
                    // it; any failure in either step reads as null.
                    var derData = PortalUtils.PEM2DER(valueText);
                    return certparser.ReadCertificate(derData);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                using (var valueEditor = preferences.Edit())
                {
                    String? valueText = null;
                    if (value != null)
                    {
                        // GetEncoded gives the certificate's DER bytes, which are wrapped as PEM
                        // with the certificate header and footer from PortalUtils.
                        valueText = PortalUtils.DER2PEM(value.GetEncoded(), PortalUtils.CERTIFICATE_HEADER, PortalUtils.CERTIFICATE_FOOTER);
                    }
                    valueEditor.PutString("ServerCertificate", valueText);
                    valueEditor.Apply();
                }
            }
        }

        #endregion
    }
}
