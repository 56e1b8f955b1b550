/*
 * Implements IStore on top of a platform keychain service resolved through Xamarin
 * DependencyService on each call. PrepareCertificateForSign either reloads the certificate
 * remembered in the settings or opens the picker, then saves the chosen certificate's name,
 * description and raw bytes back into the settings, so the next call can reuse it. SignHash passes
 * the hash, its OID and the chosen CertificateInfo to the same service.
 */
using System;
using System.Threading.Tasks;
using WebSigner.Exceptions;
using WebSigner.Interfaces;
using WebSigner.Screen;
using WebSigner.Settings;
using WebSignerResources;
using Xamarin.Forms;

namespace WebSigner.Stores
{
    public class StoreKeychain : IStore
    {
        public void CheckSettings(ISettings settings)
        {
        }

        /// <summary>
        /// Ignores settings; a GetCertificate call with no alias lets the keychain service choose,
        /// after a loading dialog is shown.
        /// </summary>
        public async Task<CertificateInfo> ChooseCertificate(ISettings settings)
        {
            Logger.Info("Entered ChooseCertificate");

            Dialogs.ShowLoading(LocalizationResources.LoadingCertStoreReading);

            var client = DependencyService.Get<IKeyChain>();
            return await client.GetCertificate();
        }

        public void IsStoreSupported()
        {
            Logger.Info("Entered IsStoreSupported");

            var client = DependencyService.Get<IKeyChain>();
            client.IsStoreSupported();
        }

        /// <summary>
        /// The remembered certificate is used only when the reuse flag is set and an alias is
        /// saved; if lookup by that alias returns null, an error is thrown and no picker is shown.
        /// </summary>
        public async Task<CertificateInfo> PrepareCertificateForSign()
        {
            Logger.Info("Entered PrepareCertificateForSign");

            var appData = AppData.GetInstance();

            CertificateInfo selectedCert = null;

            var lastCertificateAlias = appData.Settings.KeychainCertificateAlias;

            Logger.Info("Last used certificate = " + lastCertificateAlias);

            if (appData.Settings.KeychainUseLastStoredCertificate && !string.IsNullOrEmpty(lastCertificateAlias))
            {
                Logger.Info("Looking for last used certificate");

                var client = DependencyService.Get<IKeyChain>();
                selectedCert = await client.GetCertificate(lastCertificateAlias);

                if (selectedCert == null)
                {
                    throw new WebSignerException(LocalizationResources.ErrorStoredCertificateNotFound);
                }
                else
                {
                    Logger.Info("Certificate found = " + appData.Settings.KeychainCertificateDescription);
                    // Copies the description saved alongside the alias onto the looked-up
                    // certificate.
                    selectedCert.CertificateDescription = appData.Settings.KeychainCertificateDescription;
                }
            }

            // Reached when reuse is off or no alias is saved.
            if (selectedCert == null)
            {
                Logger.Info("No certificate was preselected");

                Dialogs.ShowLoading(LocalizationResources.LoadingCertStoreReading);

                var client = DependencyService.Get<IKeyChain>();
                selectedCert = await client.GetCertificate();
            }

            // A null from the picker is treated as user cancellation.
            if (selectedCert == null)
            {
                throw new CanceledByUserException(LocalizationResources.MsgUserCanceled);
            }

            // For example, choosing a certificate named "A" stores "A" and sets the reuse flag, so
            // the next call looks up "A" directly.
            appData.Settings.KeychainCertificateAlias = selectedCert.Certificate.Name;
            appData.Settings.KeychainCertificateDescription = selectedCert.CertificateDescription;
            appData.Settings.KeychainLastUsedCertificate = selectedCert.Certificate.Raw;
            appData.Settings.KeychainUseLastStoredCertificate = true;

            return selectedCert;
        }

        public async Task<byte[]> SignHash(byte[] hashToSign, string hashOid, CertificateInfo certificateInfo)
        {
            Logger.Info("Entered SignHash");

            var client = DependencyService.Get<IKeyChain>();
            return await client.SignHash(hashToSign, hashOid, certificateInfo);
        }
    }
}
