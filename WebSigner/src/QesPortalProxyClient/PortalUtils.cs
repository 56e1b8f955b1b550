using Org.BouncyCastle.Utilities.Encoders;
using System.Text.RegularExpressions;
using WebSigner.Exceptions;
using WebSigner.QesPortalProxyClient;
using System.IO;
using System.Xml.Linq;

namespace WebSigner.QesPortalProxyClient
{
    /// <summary>
    /// Helpers shared by portal communication: PEM/DER conversion, byte and hex utilities, and
    /// parsing of the portal's XML Response envelope.
    /// </summary>
    public static class PortalUtils
    {
        #region CERTIFICATE
        /// <summary>
        /// These are static fields, not constants, so any code can reassign them.
        /// </summary>
        public static string CERTIFICATE_HEADER = "-----BEGIN CERTIFICATE-----";
        public static string CERTIFICATE_FOOTER = "-----END CERTIFICATE-----";
        #endregion

        #region UTILS
        /// <summary>
        /// generates a unique non empty identifier for communication protocol
        /// </summary>
        public static string GenerateNonce()
        {
            // A new random GUID string is used for each exchange.
            return System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Wraps DER bytes as PEM with 64-character Base64 lines. For example, 100 bytes become 136
        /// Base64 chars, written as a 64-char line, another 64-char line, then 8 chars.
        /// </summary>
        public static string DER2PEM(byte[] data, string header, string footer)
        {
            string base64 = System.Convert.ToBase64String(data);
            //remove empty spaces
            base64 = base64.Trim();
            //adding newlines after header
            //line width = 64
            string result = header + System.Environment.NewLine;
            // The loop body runs before the length check, so it always takes 64 characters at
            // least once. Input shorter than 64 Base64 chars (under 48 bytes) throws
            // ArgumentOutOfRangeException.
            do
            {
                result += base64.Substring(0, 64);
                base64 = base64.Remove(0, 64);
                result += System.Environment.NewLine;
            } while (64 < base64.Length);
            result += base64;
            //adding newlines before footer
            result = result + System.Environment.NewLine + footer;
            return result;
        }

        /// <summary>
        /// Converts PEM Base64 cert to DER
        /// </summary>
        public static byte[] PEM2DER(string data)
        {
            // ensure we have one PEM
            MatchCollection matches = Regex.Matches(data, @".*?-{5}.*?-{5}(.*?)-{5}.*?-{5}.*?", RegexOptions.Singleline);
            if (matches.Count != 1)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorPem2DerConvertFailed);
            }
            // Line breaks inside the PEM body are stripped before decoding.
            return System.Convert.FromBase64String(RemoveWhiteSpaceChars(matches[0].Groups[1].Value));
        }

        /// <summary>
        /// Odstrani biele znaky zo stringu
        /// </summary>
        /// <param name="str">odstrani z tohto stringu biele znaky</param>
        public static string RemoveWhiteSpaceChars(string str)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in str)
            {
                if (!System.Char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Skontroluje, či sa string nachádza v byte[]
        /// </summary>
        /// <param name="byteArray">byte[], v ktorom hľadám string</param>
        /// <param name="str">string, ktorý hľadám</param>
        public static bool ByteArrayContainsString(byte[] byteArray, string str)
        {
            byte[] strArray = System.Text.Encoding.UTF8.GetBytes(str);
            int strLen = strArray.Length;
            int byteArrayLen = byteArray.Length;
            byte firstMatchByte = strArray[0];
            for (int i = 0; i < byteArrayLen; i++)
            {
                // Candidates too close to the end to hold the whole pattern are skipped.
                if (firstMatchByte == byteArray[i] && byteArrayLen - i >= strLen)
                {
                    byte[] subArray = new byte[strLen];
                    System.Array.Copy(byteArray, i, subArray, 0, strLen);
                    if (ByteArrayCompare(strArray, subArray))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Porovna obsah 2 byte[]
        /// </summary>
        /// <returns>true ak sú identické, inak false</returns>
        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
            {
                return false;
            }
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// převede HEX řetětec na jeho binární podobu
        /// </summary>
        /// <param name="hexString">hex řetězec</param>
        public static byte[] HexString2Bytes(string hexString)
        {
            byte[] buffer = new byte[hexString.Length / 2];
            for (int i = 0; i < hexString.Length; i += 2)
                buffer[i / 2] = System.Convert.ToByte(hexString.Substring(i, 2), 16);
            return buffer;
        }

        /// <summary>
        /// převede binární podobu na HEX řetězec
        /// </summary>
        /// <param name="bytes">binární podoba</param>
        public static string Bytes2HexString(byte[] bytes)
        {
            // BitConverter writes uppercase pairs joined by dashes, for example "0A-FF". Removing
            // the dashes gives "0AFF".
            return System.BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Z ulozeneho XML response vytvori instanciu objektu Response a vrati ju
        /// </summary>
        public static Response DeserializeResponse(Stream data)
        {
            Response response = new Response();

            XDocument resp = XDocument.Load(data, System.Xml.Linq.LoadOptions.PreserveWhitespace);
            XElement res = resp.Element("Response");

            // extract data
            XElement data_elem = res.Element("Data");
            response.Data = (data_elem != null) ? data_elem.Value : null;

            // extract error
            XElement error_elem = res.Element("Error");
            response.Error = (error_elem != null) ? error_elem.Value : null;

            // extract nonce
            XElement nonce_elem = res.Element("Nonce");
            response.Nonce = (nonce_elem != null) ? nonce_elem.Value : null;

            // extract showError
            XElement showError_elem = res.Element("ShowError");
            // ShowError defaults to false when the element is absent. A value other than true or
            // false throws FormatException.
            response.ShowError = showError_elem != null && System.Convert.ToBoolean(showError_elem.Value);

            // A portal Error takes priority over Data: it always throws, even when Data is
            // present. Messages saying the document cannot be visualized, in English or Slovak,
            // get a separate exception type.
            if (response.Error != null)
            {
                if (response.Error.Contains("cannot be visualized") || response.Error.Contains("nie je možné vizualizovať"))
                    throw new UnableToVisualizeException(response.Error);
                else
                    throw new WebSignerException(response.Error, response.ShowError);
            }

            // When there is no error, a Data element is required. An empty Data element passes,
            // since only null is rejected.
            if (response.Data == null)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorResponseDataPartMissing);
            }

            return response;
        }

        #endregion
    }
    public class Response
    {
        public string Nonce { get; set; }
        public string Data { get; set; }
        public string Error { get; set; }
        public bool ShowError { get; set; }
    }
}
