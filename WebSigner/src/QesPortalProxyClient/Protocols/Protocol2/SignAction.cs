/*
 * Signs the listed documents with a certificate from the given store, in one of two modes chosen
 * by the signature type in the application data. Batch mode runs SignInitAsync, store.SignHash and
 * SignFinishAsync once per document behind a cancellable progress dialog. Any other type signs all
 * documents together in a single round. Both modes return how many documents count as signed, and
 * PerformSignAction compares that number with the list size to log success or cancellation.
 * ResponseSigningCertificate carries a certificate together with its CRL and OCSP response for
 * WebSignerClientProtocol2.VerifySignerCertificate.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using WebSigner.QesPortalProxyClient.QS;
using WebSigner.Screen;
using WebSignerResources;

namespace WebSigner.QesPortalProxyClient.Protocols.Protocol2
{
    public class ResponseSigningCertificate
    {
        public byte[] Certificate { get; set; }
        public byte[] Crl { get; set; }
        public byte[] OcspResponse { get; set; }
    }

    public class SignAction
    {
        public static async Task<int> PerformSignAction(IStore store, WebSignerClientProtocol2 webSignerClient, ObservableCollection<CurrentDocument> documentsList, int lastSignedDocumentIndex)
        {
            Logger.Info("Entered SignAction");
            Dialogs.ShowLoading(LocalizationResources.LoadingStoreReading);
            var chosenCertInfo = await store.PrepareCertificateForSign();
            // Only a parsed value equal to Batch selects SignBatch; every other outcome goes to
            // SignSingle.
            QESPortalSigningType.TryParse(AppData.GetInstance().SigType, out QESPortalSigningType sigType);
            try
            {
                int resultSignedDocuments = 0;
                if (sigType == QESPortalSigningType.Batch)
                    resultSignedDocuments = await SignBatch(store, chosenCertInfo, webSignerClient, documentsList, lastSignedDocumentIndex);
                else
                    resultSignedDocuments = await SignSingle(store, chosenCertInfo, webSignerClient, documentsList);

                // A count below the list size can only come from the batch loop stopping at a
                // cancellation, because errors propagate as exceptions.
                if(resultSignedDocuments == documentsList.Count)
                    Logger.Info("Sign action ended successfully");
                else
                    Logger.Info("Sign action was cancelled");

                return resultSignedDocuments;
            }
            finally
            {
                // Hides the loading indicator whether signing returns or throws.
                Dialogs.HideLoading();
            }

        }

        /// <summary>
        /// Resumes at index lastSignedDocumentIndex and counts every document below that index as
        /// already signed.
        /// </summary>
        private static async Task<int> SignBatch(IStore store, CertificateInfo certificateInfo, WebSignerClientProtocol2 webSignerClient, ObservableCollection<CurrentDocument> documentsList, int lastSignedDocumentIndex)
        {
            //now sign each document in main sig type container
            Logger.Info("SignBatch init");
            // i is the 1-based position of the current document, used for logs and progress. For
            // example, lastSignedDocumentIndex 2 with 5 documents signs indexes 2, 3 and 4, logs
            // them as 3/5, 4/5 and 5/5, sets progress to 60, 80 and 100, and returns 5.
            int i = lastSignedDocumentIndex + 1;
            int signedDocumentsCount = lastSignedDocumentIndex;
            // This source is handed to the progress dialog. It is polled only before a document
            // starts, so a document already in SignInit or SignFinish runs to the end.
            var cts = new CancellationTokenSource();
            using (var dlg = Dialogs.ProgressDialog(LocalizationResources.LoadingSigningDocuments, cts))
            {
                for (int currentDocumentId = lastSignedDocumentIndex; currentDocumentId < documentsList.Count; currentDocumentId++)
                {
                    var doc = documentsList[currentDocumentId];
                    if (cts.IsCancellationRequested)
                        return signedDocumentsCount;

                    // Each round covers a single document id, so every document gets its own data
                    // to sign and its own signature.
                    var docIds = new[] { doc.PortalDocumentInfo.DocId };
                    int numOfDocs = documentsList.Count;
                    Logger.Info($"Sign init {i}/{numOfDocs}");
                    var signInitResponse = await webSignerClient.SignInitAsync(certificateInfo.Certificate.Raw, docIds);
                    var outputParams = signInitResponse.SignInitOutput;
                    // DataToSign arrives as hex and is decoded to bytes, which the store then
                    // signs with the algorithm named by the OID.
                    var dataToSignDecoded = PortalUtils.HexString2Bytes(outputParams.DataToSign);
                    var digestAlgorithmOID = outputParams.SignatureAlgorithmOID;

                    Logger.Info($"Sign data {i}/{numOfDocs}");
                    byte[] signedData = await store.SignHash(dataToSignDecoded, digestAlgorithmOID, certificateInfo);

                    Logger.Info($"Sign finish {i}/{numOfDocs}");
                    await webSignerClient.SignFinishAsync(signedData, docIds);

                    dlg.PercentComplete = (int)Math.Round(Convert.ToDouble(i) / Convert.ToDouble(numOfDocs) * 100.0);
                    i++;
                    signedDocumentsCount++;
                }

                return signedDocumentsCount;
            }
        }

        /// <summary>
        /// Runs one SignInit, one SignHash and one SignFinish for all document ids together. There
        /// is no cancellation point, and the whole list counts as signed once this returns.
        /// </summary>
        private static async Task<int> SignSingle(IStore store, CertificateInfo certificateInfo, WebSignerClientProtocol2 webSignerClient, ObservableCollection<CurrentDocument> documentsList)
        {
            //now sign select documents in main sig type container
            Logger.Info("SignSingle entered");
            var docIds = documentsList.Select(p => p.PortalDocumentInfo.DocId).ToArray();

            Logger.Info($"Sign init");
            Dialogs.ShowLoading(LocalizationResources.LoadingSignInit);
            var signInitResponse = await webSignerClient.SignInitAsync(certificateInfo.Certificate.Raw, docIds);
            var outputParams = signInitResponse.SignInitOutput;
            var dataToSignDecoded = PortalUtils.HexString2Bytes(outputParams.DataToSign);
            var digestAlgorithmOID = outputParams.SignatureAlgorithmOID;

            Logger.Info($"Sign data");
            Dialogs.ShowLoading(LocalizationResources.LoadingSigningDocument);
            byte[] signedData = await store.SignHash(dataToSignDecoded, digestAlgorithmOID, certificateInfo);

            Logger.Info($"Sign finish");
            Dialogs.ShowLoading(LocalizationResources.LoadingSignFinish);
            await webSignerClient.SignFinishAsync(signedData, docIds);

            return documentsList.Count;
        }
    }
}
