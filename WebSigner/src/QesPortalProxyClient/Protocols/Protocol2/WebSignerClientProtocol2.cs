/*
 * Client for the second portal protocol, where one session covers several documents addressed by
 * id. GetWebSignerSettingsAsync fetches the portal's signing certificate with its CRL and OCSP
 * data, and VerifySignerCertificate validates it and stores its bytes. Until then, every call that
 * runs CommonSecurityChecks throws. After that, each signed reply must come from exactly that
 * certificate, echo the session and nonce, and carry proving data consistent with
 * _mainProvingData. GetProvingDataAsync and GetDocumentInfoAsync may add new document ids; page
 * and signing calls accept only ids that are already known.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Linq;
using WebSigner.QesPortalProxyClient.QS;
using System.Text.Json;
using WebSigner.Exceptions;
using System.Globalization;
using System.IO;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities;
using System.Text.Json.Serialization;
using WebSignerResources;

namespace WebSigner.QesPortalProxyClient.Protocols.Protocol2
{
    public class WebSignerClientProtocol2 : WebSignerProxyClient
    {
        /// <summary>
        /// Static, so one lock is shared by every instance of this client.
        /// </summary>
        private static readonly Object _sync = new Object();
        /// <summary>
        /// Set once from the constructor. The same value is also sent as the request's sessionId
        /// field through _operationId.
        /// </summary>
        private readonly string _sessionId;
        /// <summary>
        /// DER bytes of the certificate accepted by VerifySignerCertificate, null until that call
        /// succeeds.
        /// </summary>
        private byte[] _serverCertificate;

        /// <summary>
        /// Proving data for this session, keyed by document id. Once an id is stored its entry
        /// cannot change, because later entries for it must compare equal.
        /// </summary>
        private readonly Dictionary<string, ProvingData> _mainProvingData = new Dictionary<string, ProvingData>();

        /// <summary>
        /// Only sessionId is validated; a null or empty value throws ArgumentNullException.
        /// </summary>
        public WebSignerClientProtocol2(string baseUrl, string sessionId, string sigType, bool viewerMode)
            : base()
        {
            Logger.Info($"Entered WebSignerClientProtocol2: baseUrl= '{baseUrl}', sessionId = '{sessionId}', sigType='{sigType}', viewerMode='{viewerMode}'");
            if (String.IsNullOrEmpty(sessionId))
            {
                throw new ArgumentNullException(nameof(sessionId));
            }
            _baseUrl = baseUrl;
            _operationId = sessionId;
            _sessionId = sessionId;
            _sigType = sigType;
            _viewerMode = viewerMode;
        }

        /// <summary>
        /// ResponseCryptoProcessor checks the certificate against its CRL and OCSP response. The
        /// bytes are stored only if that call returns normally, so a failure leaves any earlier
        /// certificate in place.
        /// </summary>
        public void VerifySignerCertificate(ResponseSigningCertificate signingCertificate)
        {
            Logger.Info($"Entered VerifySignerCertificate");
            ResponseCryptoProcessor.VerifiyWebSignerCertificate(signingCertificate.Certificate,
                signingCertificate.Crl,
                signingCertificate.OcspResponse);

            Logger.Info($"WS Signer Certificate is valid");
            _serverCertificate = signingCertificate.Certificate;
        }

        /// <summary>
        /// Fetches proving data for the given ids. A reply with a missing or empty list throws;
        /// otherwise its entries are merged into _mainProvingData.
        /// </summary>
        public async Task GetProvingDataAsync(string[] docIds)
        {
            Logger.Info($"Entered GetProvingDataAsync");
            string nonce = PortalUtils.GenerateNonce();
            Dictionary<string, string> requestParams = new Dictionary<string, string>
            {
                {  "action", "GetProvingData" },
                {  "nonce", nonce },
                {  "sessionId", _operationId },
                {  "docIds", JsonSerializer.Serialize(docIds) },
                {  "lang", Lang }
            };
            // MakeHttpPostAsync writes the reply to a temporary file and returns its path, which
            // the finally block deletes.
            string tempDataFile = await MakeHttpPostAsync(_baseUrl, requestParams, EncryptionType.Sign).ConfigureAwait(false);
            try
            {
                using Stream stream = new FileStream(tempDataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The reply's signer certificate is taken from its signature and compared below
                // with the verified certificate.
                ResponseCryptoProcessor response = new ResponseCryptoProcessor(stream);
                using Stream responseData = response.ExtractedData;
                VoidResponse voidResponse = VoidResponse.Deserialize(responseData);

                if (voidResponse.ProvingData == null || voidResponse.ProvingData.Length == 0)
                {
                    Logger.Debug("Unable to get proving data!");
                    throw new WebSignerException("Unable to get proving data!");
                }

                Logger.Debug("set up proving data for all documents");
                // The signer, session and nonce are checked before anything is stored. New ids are
                // then added, and ids already present must match, so repeated calls cannot replace
                // established data.
                lock (_sync)
                {
                    CommonSecurityChecks(response.Signer,
                        voidResponse.SessionId,
                        voidResponse.ProvingData,
                        nonce,
                        voidResponse.Nonce,
                        true);
                }
            }
            finally
            {
                File.Delete(tempDataFile);
            }
        }

        /// <summary>
        /// Lists the documents of the session. The reply is read by PortalUtils.DeserializeResponse
        /// without ResponseCryptoProcessor, so only the nonce is checked, not the signer, the
        /// session or proving data.
        /// </summary>
        public async Task<List<WebSignerDocumenInfo>> GetOperationInfoAsync()
        {
            Logger.Info($"Entered GetOperationInfoAsync");
            string nonce = PortalUtils.GenerateNonce();
            Dictionary<string, string> requestParams = new Dictionary<string, string>
            {
                {  "action", "GetOperationInfo" },
                {  "nonce", nonce },
                {  "sessionId", _operationId }
            };

            string tempDataFile = await MakeHttpPostAsync(_baseUrl, requestParams, EncryptionType.Sign).ConfigureAwait(false);
            try
            {
                using Stream stream = new FileStream(tempDataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                Response response = PortalUtils.DeserializeResponse(stream);

                if (nonce != response.Nonce)
                {
                    throw new WebSignerException(LocalizationResources.ErrorCommunicationMismatchNonce);
                }

                // Property names match regardless of case. The converter lets Icon be given in
                // JSON as a DocumentInfoIcon member name as well as a number.
                var serializeOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                serializeOptions.Converters.Add(new JsonStringEnumConverter().CreateConverter(typeof(DocumentInfoIcon), new JsonSerializerOptions()));
                return JsonSerializer.Deserialize<List<WebSignerDocumenInfo>>(response.Data, serializeOptions);
            }
            finally
            {
                File.Delete(tempDataFile);
            }

        }

        /// <summary>
        /// Returns the certificate data unverified, because it is read without
        /// ResponseCryptoProcessor and only its nonce is checked. The caller must pass it to
        /// VerifySignerCertificate before any call that runs CommonSecurityChecks.
        /// </summary>
        public async Task<ResponseSigningCertificate> GetWebSignerSettingsAsync()
        {
            Logger.Info($"Entered GetWebSignerSettingsAsync");
            string nonce = PortalUtils.GenerateNonce();
            Dictionary<string, string> requestParams = new Dictionary<string, string>
                    {
                        {  "action", "GetWebSignerSettings" },
                        {  "nonce", nonce },
                        {  "sessionId", _operationId }
                    };

            string tempDataFile = await MakeHttpPostAsync(_baseUrl, requestParams, EncryptionType.Sign).ConfigureAwait(false);
            try
            {
                using Stream stream = new FileStream(tempDataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                Response response = PortalUtils.DeserializeResponse(stream);

                if (nonce != response.Nonce)
                {
                    throw new WebSignerException(LocalizationResources.ErrorCommunicationMismatchNonce);
                }

                // Case-insensitive names let JSON fields such as certificate, crl and ocspResponse
                // fill the byte[] properties, which System.Text.Json reads from base64 strings.
                return JsonSerializer.Deserialize<ResponseSigningCertificate>(response.Data, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            finally
            {
                File.Delete(tempDataFile);
            }

        }

        /// <summary>
        /// Passes true to CommonSecurityChecks, so document ids not seen before are added to
        /// _mainProvingData.
        /// </summary>
        public async Task<DocInfo> GetDocumentInfoAsync(string documentId)
        {
            Logger.Info($"Entered GetDocumentInfoAsync");
            string nonce = PortalUtils.GenerateNonce();
            Dictionary<string, string> requestParams = new Dictionary<string, string>
                    {
                        {  "action", "GetDocumentInfo" },
                        {  "nonce", nonce },
                        {  "sessionId", _operationId },
                        {  "docId", documentId },
                        {  "lang", Lang },
                        {  "viewerMode", _viewerMode ? "true" : "false"},
                    };
            string tempDataFile = await MakeHttpPostAsync(_baseUrl, requestParams, EncryptionType.Sign).ConfigureAwait(false);
            try
            {
                using Stream stream = new FileStream(tempDataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                ResponseCryptoProcessor response = new ResponseCryptoProcessor(stream);
                using Stream responseData = response.ExtractedData;
                GetDocumentInfoResponse getDocumentInfoResponse = GetDocumentInfoResponse.Deserialize(responseData);

                CommonSecurityChecks(response.Signer,
                    getDocumentInfoResponse.SessionId,
                    getDocumentInfoResponse.ProvingData,
                    nonce,
                    getDocumentInfoResponse.Nonce,
                    true);
                return getDocumentInfoResponse.DocInfo;
            }
            finally
            {
                File.Delete(tempDataFile);
            }
        }

        /// <summary>
        /// Passes false to CommonSecurityChecks, so any id in the reply's proving data that is not
        /// yet stored throws.
        /// </summary>
        public async Task<Page> GetDocumentPageAsync(int page, string documentId)
        {
            Logger.Info($"Entered GetDocumentPageAsync for page = {page}");
            string nonce = PortalUtils.GenerateNonce();
            Dictionary<string, string> requestParams = new Dictionary<string, string>
                    {
                        {  "action", "GetDocumentPage" },
                        {  "page", page.ToString( CultureInfo.InvariantCulture) },
                        {  "nonce", nonce },
                        {  "sessionId", _operationId },
                        {  "docId", documentId },
                        {  "lang", Lang },
                        { "viewerMode", _viewerMode ? "true" : "false" },
                    };
            string tempDataFile = await MakeHttpPostAsync(_baseUrl, requestParams, EncryptionType.Sign).ConfigureAwait(false);
            try
            {
                using Stream stream = new FileStream(tempDataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                ResponseCryptoProcessor response = new ResponseCryptoProcessor(stream);
                using Stream responseData = response.ExtractedData;
                GetDocumentPageResponse getDocumentPageResponse = GetDocumentPageResponse.Deserialize(responseData);

                CommonSecurityChecks(response.Signer,
                    getDocumentPageResponse.SessionId,
                    getDocumentPageResponse.ProvingData,
                    nonce,
                    getDocumentPageResponse.Nonce,
                    false);

                // The returned page must be the one requested. The message gets the received
                // number first, then the requested one.
                if (page != getDocumentPageResponse.Page.PageNumber)
                {
                    throw new WebSignerException(string.Format(LocalizationResources.ErrorCommunicationMismatchPage, getDocumentPageResponse.Page.PageNumber, page));
                }
                return getDocumentPageResponse.Page;
            }
            finally
            {
                File.Delete(tempDataFile);
            }
        }

        /// <summary>
        /// Wraps the DER certificate in PEM, then calls the string overload.
        /// </summary>
        public async Task<SignInitResponse> SignInitAsync(byte[] cert, string[] docIds)
        {
            Logger.Info($"Entered SignInitAsync with cert in bytes");
            return await SignInitAsync(PortalUtils.DER2PEM(cert, PortalUtils.CERTIFICATE_HEADER, PortalUtils.CERTIFICATE_FOOTER), docIds);
        }

        /// <summary>
        /// Starts signing for the given ids. The returned SignInitOutput holds the hex data to sign
        /// and the signature algorithm OID, which SignAction decodes and passes to the store.
        /// </summary>
        public async Task<SignInitResponse> SignInitAsync(string pemCert, string[] docIds)
        {
            Logger.Info($"Entered SignInitAsync with string cert");
            string nonce = PortalUtils.GenerateNonce();
            Dictionary<string, string> requestParams = new Dictionary<string, string>
                    {
                        {  "action", "SignInit" },
                        {  "certificate", pemCert},
                        {  "nonce", nonce },
                        {  "sessionId", _operationId },
                        {  "docIds", JsonSerializer.Serialize(docIds) },
                        {  "lang", Lang }
                    };
            string tempDataFile = await MakeHttpPostAsync(_baseUrl, requestParams, EncryptionType.Sign).ConfigureAwait(false);
            try
            {
                using Stream stream = new FileStream(tempDataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                ResponseCryptoProcessor response = new ResponseCryptoProcessor(stream);
                using Stream responseData = response.ExtractedData;
                SignInitResponse signInitResponse = SignInitResponse.Deserialize(responseData);

                CommonSecurityChecks(response.Signer,
                    signInitResponse.SessionId,
                    signInitResponse.ProvingData,
                    nonce,
                    signInitResponse.Nonce,
                    false);
                return signInitResponse;
            }
            finally
            {
                File.Delete(tempDataFile);
            }
        }

        /// <summary>
        /// Sends the signature as hex for the same ids. The reply carries nothing beyond what
        /// CommonSecurityChecks verifies.
        /// </summary>
        public async Task SignFinishAsync(byte[] signature, string[] docIds)
        {
            Logger.Info($"Entered SignFinishAsync");
            string nonce = PortalUtils.GenerateNonce();
            Dictionary<string, string> requestParams = new Dictionary<string, string>
                    {
                        {  "action", "SignFinish" },
                        {  "signature", PortalUtils.Bytes2HexString(signature) },
                        {  "nonce", nonce },
                        {  "sessionId", _operationId },
                        {  "docIds", JsonSerializer.Serialize(docIds) },
                        {  "lang", Lang }
                    };
            string tempDataFile = await MakeHttpPostAsync(_baseUrl, requestParams, EncryptionType.Sign).ConfigureAwait(false);
            try
            {
                using Stream stream = new FileStream(tempDataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                ResponseCryptoProcessor response = new ResponseCryptoProcessor(stream);
                using Stream responseData = response.ExtractedData;
                SignFinishResponse signFinishResponse = SignFinishResponse.Deserialize(responseData);

                CommonSecurityChecks(response.Signer,
                    signFinishResponse.SessionId,
                    signFinishResponse.ProvingData,
                    nonce,
                    signFinishResponse.Nonce,
                    false);
            }
            finally
            {
                File.Delete(tempDataFile);
            }
        }

        /// <summary>
        /// Known ids must match their stored entry. An unknown id is added when
        /// acceptAdditionalDocuments is true and throws when it is false. For example, with A
        /// stored, [A, B] adds B under true but throws at B under false. Entries added before a
        /// failure in the same array stay, and an empty array changes nothing.
        /// </summary>
        private void ProcessProvingData(ProvingData[] provingData, bool acceptAdditionalDocuments)
        {
            Logger.Debug($"Entered ProcessProvingData: proving data count = {provingData?.Length}");
            for (int i = 0; i < provingData.Length; i++)
            {
                if (_mainProvingData.ContainsKey(provingData[i].DocId))
                {
                    if (!_mainProvingData[provingData[i].DocId].Equals(provingData[i]))
                    {
                        throw new WebSignerException(LocalizationResources.ErrorCommunicatioMismatchDocument);
                    }
                }
                else if (acceptAdditionalDocuments)
                {
                    Logger.Debug("accept additional proving data key from response: " + provingData[i].DocId);
                    // Only GetProvingDataAsync holds _sync while this adds to the shared map.
                    _mainProvingData.Add(provingData[i].DocId, provingData[i]);
                }
                else
                {
                    throw new WebSignerException(LocalizationResources.ErrorCommunicatioMismatchDocument);
                }
            }
            Logger.Debug("Exit ProcessProvingData");
        }

        /// <summary>
        /// Checks run in this order: a certificate has been verified, the signer matches byte for
        /// byte, the session matches, the nonce matches, and the proving data is consistent. The
        /// first failure throws.
        /// </summary>
        private void CommonSecurityChecks(X509Certificate responseSigner, string responseSessionId, ProvingData[] responseProvingData,
            string requestNonce, string responseNonce, bool acceptAdditionalDocuments)
        {
            if (_serverCertificate == null)
            {
                throw new WebSignerException("WebSigner communication certificate was not verified");
            }

            // The reply signer's DER encoding must equal the stored bytes exactly.
            if (!Arrays.AreEqual(_serverCertificate, responseSigner.GetEncoded()))
            {
                throw new WebSignerException(LocalizationResources.ErrorCommunicationMismatchServer);
            }

            if (_sessionId != responseSessionId)
            {
                throw new WebSignerException(LocalizationResources.ErrorCommunicationMismatchSession);
            }
            if (requestNonce != responseNonce)
            {
                throw new WebSignerException(LocalizationResources.ErrorCommunicationMismatchNonce);

            }
            // Runs after the nonce check, so a reply with the wrong nonce adds no entries.
            ProcessProvingData(responseProvingData, acceptAdditionalDocuments);
        }

    }
}
