/*
 * Client for the first portal protocol. Each public call posts a form through MakeHttpPostAsync
 * with protocol 1: the action, a fresh nonce, the operation id, the signature type and the
 * language. It then reads the signed reply from a temporary file through ResponseCryptoProcessor
 * and deserializes it. GetDocumentInfoAsync, or whichever of GetDocumentPageAsync and
 * SignInitAsync comes first, fixes the trust state: the certificate that signed that reply, the
 * session id and the main proving data. From then on a reply must come from the same certificate,
 * carry the same session and the request's nonce, and agree with the proving data seen so far.
 * SignFinishAsync never sets up this state, so one of the other calls must run before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using WebSigner.Exceptions;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities;
using WebSigner.QesPortalProxyClient.QS;

namespace WebSigner.QesPortalProxyClient.Protocols.Protocol1
{
    /// <summary>
    /// The fields set in the constructor, Lang and MakeHttpPostAsync come from
    /// WebSignerProxyClient. An instance keeps its trust state for its whole life and has no way to
    /// reset it.
    /// </summary>
    public class WebSignerClientProtocol1 : WebSignerProxyClient
    {
        /// <summary>
        /// protocol status
        /// </summary>
        private string _sessionId;
        /// <summary>
        /// Proving data of the main document, taken from the first entry of the reply that
        /// initialized the client. Every later reply's first entry must equal it.
        /// </summary>
        private ProvingData _mainProvingData;
        
        /// <summary>
        /// protocol security
        /// </summary>
        private X509Certificate _serverCertificate;
        /// <summary>
        /// Proving data of every other document, keyed by DocId. An id is stored the first time it
        /// appears at position one or later, and its entry cannot change after that.
        /// </summary>
        private readonly Dictionary<string, ProvingData> _additionalProvingData = new Dictionary<string, ProvingData>();
        
        /// <summary>
        /// Holds a copy of the trust state. GetDocumentPageAsync and SignInitAsync read the session
        /// and the main proving data back from it when they initialize the client.
        /// </summary>
        private readonly IPortalSecurity _portalSecurityState = new PortalSecurityState();

        /// <summary>
        /// Stays false until a reply has set the server certificate. After that, each reply goes
        /// through CommonSecurityChecks.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// operationId and sigType must be non-empty or ArgumentNullException is thrown. baseUrl is
        /// stored without any check.
        /// </summary>
        public WebSignerClientProtocol1(string baseUrl, string operationId, string sigType, bool viewerMode)
        {
            Logger.Info($"Entered WebSignerClientProtocol1: baseUrl= '{baseUrl}', operationId = '{operationId}', sigType='{sigType}', viewerMode='{viewerMode}'");

            if (string.IsNullOrEmpty(operationId)) 
                throw new ArgumentNullException("operationId"); 
            if (string.IsNullOrEmpty(sigType))
                throw new ArgumentNullException("sigType");

            _baseUrl = baseUrl;
            _operationId = operationId;
            _sigType = sigType;
            _viewerMode = viewerMode;
        }

        public async Task<DocInfo> GetDocumentInfoAsync()
        {
            Logger.Info("Entered GetDocumentInfoAsync");
            var nonce = PortalUtils.GenerateNonce();
            var additionalData = new Dictionary<string, string>
            {
                {"action", "GetDocumentInfo"},
                {"nonce", nonce},
                {"operationid", _operationId},
                {"sigtype", _sigType},
                {"lang", Lang},
                {"viewerMode", _viewerMode ? "true" : "false"}
            };

            // MakeHttpPostAsync returns the path of a temporary file that holds the raw reply. The
            // finally block deletes it whether parsing succeeds or throws.
            var tempPath = await MakeHttpPostAsync(_baseUrl, additionalData, 1).ConfigureAwait(false); //protocol 1
            try
            {
                // The using declarations end with the try block, so the stream and the extracted
                // data are closed before the finally block deletes the file.
                using var fstream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // ResponseCryptoProcessor exposes the reply's payload as ExtractedData and the
                // certificate that signed the reply as Signer.
                var decryptionProcessor = new ResponseCryptoProcessor(fstream);
                using var extractedData = decryptionProcessor.ExtractedData;
                var getDocInfoResponse = GetDocumentInfoResponse.Deserialize(extractedData);

                // The nonce is checked before any state is stored, so a mismatch records nothing.
                if (nonce != getDocInfoResponse.Nonce)
                {
                    throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchNonce);
                }
                // An initialized client checks this response against its trust state; otherwise this
                // call establishes it: the server certificate, session and main proving data are
                // taken from this response.
                if (_initialized)
                {
                    // Here a reply that lists new extra documents extends _additionalProvingData,
                    // but a different main entry throws.
                    CommonSecurityChecks(decryptionProcessor.Signer, getDocInfoResponse.SessionId, getDocInfoResponse.ProvingData, nonce, getDocInfoResponse.Nonce);
                    return getDocInfoResponse.DocInfo;
                }
                _serverCertificate = decryptionProcessor.Signer; 
                _portalSecurityState.ServerCertificate = _serverCertificate;               
                _sessionId = getDocInfoResponse.SessionId;
                _portalSecurityState.QesSessionId = _sessionId;
                // The reply must hold at least one proving data entry, and the first one becomes
                // the main document.
                _mainProvingData = getDocInfoResponse.ProvingData[0];
                _portalSecurityState.MainProvingData = _mainProvingData;

                // Set before ProcessProvingData, so later calls check against this state even if
                // the check below throws.
                _initialized = true;

                // Entry 0 is compared with itself here. A later entry whose DocId repeats an
                // earlier one in the same array must equal the entry stored for that id.
                ProcessProvingData(getDocInfoResponse.ProvingData);

                return getDocInfoResponse.DocInfo;
            }
            finally
            {
                File.Delete(tempPath);
            }

        }

        public async Task<Page> GetDocumentPageAsync(int page)
        {
            Logger.Info($"Entered GetDocumentPageAsync for page = {page}");
            var nonce = PortalUtils.GenerateNonce();
            var additionalData = new Dictionary<string, string>
                                     {
                                         {"action", "GetDocumentPage"},
                                         {"page", page.ToString(CultureInfo.InvariantCulture)},
                                         {"nonce", nonce},
                                         {"operationid", _operationId},
                                         {"sigtype", _sigType},
                                         {"lang", Lang},
                                         {"viewerMode", _viewerMode ? "true" : "false"}
                                 };

            var tempPath = await MakeHttpPostAsync(_baseUrl, additionalData, 1).ConfigureAwait(false);  //protocol 1
            try
            {
                using var fstream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var decryptionProcessor = new ResponseCryptoProcessor(fstream);
                using var extractedData = decryptionProcessor.ExtractedData;
                var getDocumentPageResponse = GetDocumentPageResponse.Deserialize(extractedData);

                // On a client that has not yet called GetDocumentInfoAsync, the signer of this
                // very reply becomes the trusted certificate. The session and main proving data
                // are read back from _portalSecurityState, and the checks below compare this reply
                // against them.
                if (!_initialized)
                {
                    _serverCertificate = decryptionProcessor.Signer;
                    _portalSecurityState.ServerCertificate = _serverCertificate;
                    _sessionId = _portalSecurityState.QesSessionId;
                    _mainProvingData = _portalSecurityState.MainProvingData;
                    _initialized = true;
                }
                CommonSecurityChecks(decryptionProcessor.Signer,
                    getDocumentPageResponse.SessionId,
                    getDocumentPageResponse.ProvingData,
                    nonce,
                    getDocumentPageResponse.Nonce);
                // The returned page must be the one requested. The error message gets the received
                // number first, then the requested one.
                if (page != getDocumentPageResponse.Page.PageNumber)
                {
                    throw new WebSignerException(
                            string.Format(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchPage,
                                          getDocumentPageResponse.Page.PageNumber, page));
                }

                return getDocumentPageResponse.Page;
            }
            finally
            {
                File.Delete(tempPath);
            }
        }
                 
        /// <summary>
        /// Wraps the DER certificate in PEM with the certificate header and footer, then calls the
        /// string overload.
        /// </summary>
        public async Task<SignInitResponse> SignInitAsync(byte[] cert, bool signed)
        {
            Logger.Info("Entered SignInitAsync with cert in bytes");
            return await SignInitAsync(PortalUtils.DER2PEM(cert, PortalUtils.CERTIFICATE_HEADER, PortalUtils.CERTIFICATE_FOOTER), signed);
        }

        public async Task<SignInitResponse> SignInitAsync(string pemCert, bool signed)
        {

            Logger.Info("Entered SignInitAsync with string cert");
            var nonce = PortalUtils.GenerateNonce();
            var additionalData = new Dictionary<string, string>
                                        {
                                            {"action", "SignInit"},
                                            {"certificate", pemCert},
                                            {"nonce", nonce},
                                            {"operationid", _operationId},
                                            {"signed", signed.ToString()},
                                            {"sigtype", _sigType},
                                            {"lang", Lang}
                                    };
            string tempPath = await MakeHttpPostAsync(_baseUrl, additionalData, 1).ConfigureAwait(false); //protocol 1
            try
            {
                using var fstream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var decryptionProcessor = new ResponseCryptoProcessor(fstream);
                using var extractedData = decryptionProcessor.ExtractedData;
                var signInitResponse = SignInitResponse.Deserialize(extractedData);

                // Same lazy initialization as in GetDocumentPageAsync.
                if (!_initialized)
                {
                    _serverCertificate = decryptionProcessor.Signer;
                    _portalSecurityState.ServerCertificate = _serverCertificate;
                    _sessionId = _portalSecurityState.QesSessionId;
                    _mainProvingData = _portalSecurityState.MainProvingData;
                    _initialized = true;
                    Logger.Info("SignInit initialized");
                }

                // The whole response is returned so the caller can read SignInitOutput, which
                // these checks do not inspect.
                CommonSecurityChecks(decryptionProcessor.Signer, signInitResponse.SessionId, signInitResponse.ProvingData, nonce, signInitResponse.Nonce);

                return signInitResponse;
            }
            finally
            {
                File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Sends the signature bytes as a hex string. Nothing is returned, so success means only
        /// that the reply passed every check.
        /// </summary>
        public async Task SignFinishAsync(byte[] signature, bool signed)
        {
            Logger.Info("Entered SignFinishAsync");
            var nonce = PortalUtils.GenerateNonce();
            var additionalData = new Dictionary<string, string>
                                        {
                                            {"action", "SignFinish"},
                                            {"signature", PortalUtils.Bytes2HexString(signature)},
                                            {"nonce",nonce},
                                            {"operationid", _operationId},
                                            {"signed", signed.ToString()},
                                            {"sigtype", _sigType},
                                            {"lang", Lang}
                                        };

            string tempPath = await MakeHttpPostAsync(_baseUrl, additionalData, 1).ConfigureAwait(false); //protocol 1
            try
            {
                using var fstream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var decryptionProcessor = new ResponseCryptoProcessor(fstream);
                using var extractedData = decryptionProcessor.ExtractedData;
                var signFinishResponse = SignFinishResponse.Deserialize(extractedData);

                // There is no initialization branch here. On a client that has not yet accepted a
                // reply, _serverCertificate is null and CommonSecurityChecks throws.
                CommonSecurityChecks(decryptionProcessor.Signer, signFinishResponse.SessionId, signFinishResponse.ProvingData, nonce, signFinishResponse.Nonce);

            }
            finally
            {
                File.Delete(tempPath);
            }

        }

        /// <summary>
        /// Entry 0 must equal the main proving data, and a null main entry fails. Later entries are
        /// matched by DocId: an unseen id is stored, and a known id must equal its stored entry.
        /// For example, with main entry M and stored entry B, the reply [M, B, C] stores C, while
        /// [M, B2] with B2 unequal to B throws. Entries stored before a failing entry stay stored,
        /// and an empty array changes nothing.
        /// </summary>
        private void ProcessProvingData(ProvingData[] provingData)
        {
            for (var i = 0; i < provingData.Length; i++)
			{
                if (i == 0)
                {
                    if (_mainProvingData == null || !_mainProvingData.Equals(provingData[i]))
                    {
                        throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicatioMismatchDocument);
                    }
                }
                else
                {
                    if (_additionalProvingData.ContainsKey(provingData[i].DocId))
                    {
                        if (!_additionalProvingData[provingData[i].DocId].Equals(provingData[i]))
                        {
                            throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicatioMismatchDocument);
                        }
                    }
                    else
                    {
                        _additionalProvingData.Add(provingData[i].DocId, provingData[i]);
                    }
                }
			}
			
        }

        /// <summary>
        /// Order matters: certificate, then session, then nonce, then documents, so the most basic
        /// mismatch is reported first and a reply with the wrong nonce stores no documents.
        /// </summary>
        private void CommonSecurityChecks(X509Certificate responseSigner, string responseSessionId, ProvingData[] responseProvingData, string requestNonce, string responseNonce)
        {
            if (_serverCertificate == null)
            {
                throw new WebSignerException("WebSigner communication certificate was not verified");
            }

            // Compares the full DER encoding rather than the subject or serial number, so any
            // difference at all counts as a different server.
            if (!Arrays.AreEqual(_serverCertificate.GetEncoded(), responseSigner.GetEncoded()))
            {
                // Only the serial numbers, in upper-case hex, are logged so the two certificates
                // can be told apart.
                Logger.Debug("original server certificate: " + _serverCertificate.SerialNumber.ToString(16).ToUpperInvariant() + ", response signer: " + responseSigner.SerialNumber.ToString(16).ToUpperInvariant());
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchServer);
            }
            if (_sessionId != responseSessionId)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchSession);
            }
            if (requestNonce != responseNonce)
            {
                throw new WebSignerException(WebSignerResources.LocalizationResources.ErrorCommunicationMismatchNonce);
            }
            ProcessProvingData(responseProvingData);

        }

    }
}
