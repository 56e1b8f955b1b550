/*
 * Implements the store interface over a password-protected PKCS#12 file read with BouncyCastle.
 * PrepareCertificateForSign opens the file named in the app settings and asks for the password,
 * trying biometrics first when enabled. It keeps the loaded store in _store, picks a certificate
 * from the remembered alias or from a dialog listing key entries, and saves that choice to the
 * settings. SignHash then signs with the private key under the chosen alias, so it only works
 * after a successful PrepareCertificateForSign. ChooseCertificate repeats the open-and-list flow
 * on a local store for the settings it is given, without keeping the store or saving the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using WebSigner.Exceptions;
using WebSigner.KeyPoint.Data;
using WebSigner.Settings;
using WebSigner.Stores;
using static WebSigner.Screen.Dialogs;
using Resources = WebSignerResources.LocalizationResources;

namespace WebSigner.Stores
{
    public class StorePkcs12 : IStore
    {
        /// <summary>
        /// Set by PrepareCertificateForSign and read by SignHash. It is cleared to null when
        /// preparation fails with a non-cancel error, so a later SignHash throws "Store is not
        /// initialized" and the next preparation builds and loads a fresh store.
        /// </summary>
        private Pkcs12Store _store;

        /// <summary>
        /// Returns the certificate to sign with. It throws CanceledByUserException when a dialog is
        /// cancelled or the password is empty, and WrongPinException when loading fails with a
        /// "wrong password" message. It throws WebSignerException when the file holds no key entry.
        /// </summary>
        public async Task<CertificateInfo> PrepareCertificateForSign()
        {
            Logger.Info("Entered PrepareCertificateForSign");
            var appData = AppData.GetInstance();

            try
            {
                // A new empty store is built on every call, so nothing from an earlier load
                // survives into this attempt.
                _store = new Pkcs12StoreBuilder().Build();

                Logger.Info($"Opening store = {appData.Settings.P12FilePath}");

                // check lockout
                AppUtils.CheckPasswordLockout(appData.Settings.P12FailedAttempts, appData.Settings.P12LastFailedAttemptInTicks);

                // The lockout check runs before this line, so a locked-out user is refused before
                // the file is opened. FileShare.ReadWrite lets the open succeed while other
                // handles have the file open for reading or writing.
                var storeFile = new FileStream(appData.Settings.P12FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                try
                {
                    // get password from user
                    string pass = null;

                    // we know that it is Android
                    if (appData.Settings.P12UseBiometrics)
                    {
                        // Dialogs must run on the main thread, so each prompt goes through
                        // InvokeOnMainThread and is awaited here.
                        pass = await AppUtils.InvokeOnMainThread(() =>
                            // use native biomterics to retrieve pass
                            BiometricsGetPasswordDialogAsync(Path.GetFileName(appData.Settings.P12FilePath)));
                    }

                    if (pass == null) // ask for password if PIN was entered or biometrics failed
                    {
                        pass = await AppUtils.InvokeOnMainThread(() =>
                            PasswordDialogAsync(Path.GetFileName(appData.Settings.P12FilePath)));
                    }

                    // Null and empty input are both treated as a cancel, so an empty password
                    // never reaches Load.
                    if (string.IsNullOrEmpty(pass))
                    {
                        throw new CanceledByUserException(Resources.MsgUserCanceled);
                    }

                    ShowLoading(Resources.LoadingStoreReading);

                    // A bad password makes Load throw. The outer catch looks for "wrong password"
                    // in the message to raise WrongPinException.
                    _store.Load(storeFile, pass.ToCharArray());
                }
                finally
                {
                    // The stream is disposed whether the prompt, the cancel check or Load throws,
                    // so the file handle does not outlive this block.
                    if (storeFile != null)
                    {
                        storeFile.Dispose();
                    }
                }
                storeFile = null;

                // reset lockout
                appData.Settings.P12FailedAttempts = 0;
                // The failed-attempt counters are reset only after Load has succeeded.
                appData.Settings.P12LastFailedAttemptInTicks = 0;

                // Stays null until either the remembered alias or the list dialog supplies a
                // certificate. A null value after both steps is treated as a user cancel.
                CertificateInfo certificate = null;

                // last used certificate
                string lastCertificateAlias = appData.Settings.P12CertificateAlias;
                Logger.Info($"Last used certificate = {lastCertificateAlias}");

                // pick last used
                if (appData.Settings.P12UseLastStoredCertificate && !string.IsNullOrEmpty(lastCertificateAlias))
                {
                    Logger.Info("Looking for last used certificate");

                    // create a certificate object from data
                    string error = null;
                    try
                    {
                        // Exact, case-sensitive match against the aliases in the file. If the
                        // entry is missing, the throw below is caught in this same block.
                        var alias = _store.Aliases
                            .FirstOrDefault(a => a == lastCertificateAlias);

                        if (string.IsNullOrEmpty(alias))
                        {
                            throw new WebSignerException(Resources.ErrorStoredCertificateNotFound);
                        }

                        var entry = _store.GetCertificate(alias);

                        Logger.Info($"Certificate found = {appData.Settings.P12CertificateDescription}");

                        // Built only from the alias, the encoded certificate and the saved
                        // description, so ValidTo, IsValid and Issuer stay unset, unlike the
                        // entries built in the list path.
                        certificate = new CertificateInfo
                        {
                            Certificate = new KeyPoint.Data.Certificate
                            {
                                Name = alias,
                                Raw = entry.Certificate.GetEncoded()
                            },
                            CertificateDescription = appData.Settings.P12CertificateDescription,
                            DeviceName = alias
                        };
                    }
                    catch (Exception ex)
                    {
                        // Any failure here, including a missing alias, is only reported.
                        // certificate stays null, so after the alert the code falls through to the
                        // full list below.
                        error = ex.Message;
                    }

                    // show error
                    if (!string.IsNullOrEmpty(error))
                    {
                        await AppUtils.InvokeOnMainThread(() => ShowAlert(Resources.ErrorDialogTitle, error));
                    }
                }

                // no certificate has been selected
                if (certificate == null)
                {
                    Logger.Info("No certificate was preselected");

                    ShowLoading(Resources.LoadingCertStoreReading);

                    // get the actual list of certificates
                    var certificateList = new List<CertificateInfo>();
                    // Only aliases that hold a private key are offered, because SignHash later
                    // calls GetKey on the chosen alias. Entries holding only a certificate are
                    // skipped.
                    _store.Aliases
                        .Where(a => _store.IsKeyEntry(a))
                        .ToList()
                        .ForEach(alias =>
                        {
                            var cert = _store.GetCertificate(alias).Certificate;
                            certificateList.Add(
                                new CertificateInfo
                                {
                                    DeviceName = alias,
                                    Certificate = new KeyPoint.Data.Certificate
                                    {
                                        Name = alias,
                                        Raw = cert.GetEncoded()
                                    },
                                    CertificateDescription = AppUtils.GetX509PrettyString(cert.SubjectDN),
                                    ValidTo = cert.NotAfter.ToString(Resources.DateFormat),
                                    IsValid = cert.IsValidNow,
                                    Issuer = AppUtils.GetX509PrettyString(cert.IssuerDN)
                                });
                        });

                    // some certificate found
                    if (certificateList != null && certificateList.Count > 0)
                    {
                        Logger.Debug($"Found {certificateList.Count} certificates");

                        // Whatever the dialog returns is used as the choice, and a null result
                        // becomes a cancel at the check below.
                        certificate = await AppUtils.InvokeOnMainThread(() => CertificateListDialogAsync(certificateList));
                    }
                    else
                    {
                        // A file with no key entries is a hard error. It also clears _store
                        // through the WebSignerException catch.
                        throw new WebSignerException(Resources.ErrorToFindCertificateInPkcs12);
                    }
                }

                if (certificate == null)
                {
                    throw new CanceledByUserException(Resources.MsgUserCanceled);
                }

                // save selected settings
                appData.Settings.P12CertificateAlias = certificate.Certificate.Name;
                appData.Settings.P12CertificateDescription = certificate.CertificateDescription;
                appData.Settings.P12LastUsedCertificate = certificate.Certificate.Raw;
                // With this flag set, the next call goes straight to the saved alias and skips the
                // list dialog, unless that alias can no longer be found.
                appData.Settings.P12UseLastStoredCertificate = true;

                return certificate;
            }
            catch (TaskCanceledException)
            {
                // Cancelling any awaited dialog surfaces as TaskCanceledException and is reported
                // as a user cancel. This catch does not clear _store.
                throw new CanceledByUserException(Resources.MsgUserCanceled);
            }
            catch (WebSignerException)
            {
                // reset store object to reload it during next try
                _store = null;
                throw;
            }
            catch (Exception ex)
            {
                // reset store object to reload it during next try
                _store = null;

                // This is a plain text match on the exception message. Any other failure, such as
                // a missing file, is rethrown unchanged with its original stack.
                if (ex.Message.Contains("wrong password"))
                {
                    throw new WrongPinException(Resources.ErrorWrongPassword);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Signs a hash that was already computed, using the private key stored in _store under
        /// certificateInfo.Certificate.Name. The work is synchronous, and the result is wrapped in
        /// a completed task.
        /// </summary>
        public Task<byte[]> SignHash(byte[] hashToSign, string hashOid, CertificateInfo certificateInfo)
        {
            if (_store == null)
            {
                throw new WebSignerException("Store is not initialized");
            }

            // sign data
            var keyEntry = _store.GetKey(certificateInfo.Certificate.Name);

            byte[] signedHash;

            // The RSA path needs CRT private key parameters. The hash is wrapped in a DigestInfo
            // for hashOid and padded as PKCS#1 v1.5 by Pkcs1Encoding. The private-key RSA
            // operation then gives a signature as long as the modulus, for example 256 bytes for a
            // 2048-bit key.
            if (keyEntry.Key is RsaPrivateCrtKeyParameters)
            {
                Logger.Debug("Sign with RSA");

                // sign the data
                var encoder = new Pkcs1Encoding(new RsaEngine());

                // key is in keyEntry.Key
                encoder.Init(true, keyEntry.Key);

                // create digest info
                hashToSign = AppUtils.ConstructPkcs1DigestInfo(hashToSign, hashOid);

                signedHash = encoder.ProcessBlock(hashToSign, 0, hashToSign.Length);
            }
            else if (keyEntry.Key is ECPrivateKeyParameters)
            {
                Logger.Debug("Sign with ECC");

                // Android does not support NONEwithECDSA signer in BC provider. Thus, we must do our own implementation

                // sign the data
                var signer = new ECDsaSigner();

                // key is in keyEntry.Key
                signer.Init(true, keyEntry.Key);

                // The hash is passed in directly as the message to sign. The signer returns r and
                // s, which EncodeEcSignature combines into the returned bytes.
                BigInteger[] signature = signer.GenerateSignature(hashToSign);

                signedHash = AppUtils.EncodeEcSignature(signature[0], signature[1]);
            }
            else
            {
                // Any key type other than these two, such as DSA, is rejected.
                throw new WebSignerException(Resources.ErrorPrivKeyTypeNotSupported);
            }
            return Task.FromResult(signedHash);
        }

        /// <summary>
        /// Lets the user pick a certificate from the file named in the passed settings, which may
        /// differ from the saved app settings. The lockout counters are still read from, and reset
        /// in, the app settings. The store is local, so _store and the saved alias are not changed.
        /// </summary>
        public async Task<CertificateInfo> ChooseCertificate(ISettings settings)
        {
            try
            {
                Logger.Info("Entered ChooseCertificate");
                var store = new Pkcs12StoreBuilder().Build();

                Logger.Info($"Opening store = {settings.P12FilePath}");

                // check lockout
                var appData = AppData.GetInstance();
                var appSettings = appData.Settings;
                AppUtils.CheckPasswordLockout(appSettings.P12FailedAttempts, appSettings.P12LastFailedAttemptInTicks);

                var storeFile = new FileStream(settings.P12FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                try
                {
                    // get password from user
                    string pass = null;

                    // we know that it is Android
                    if (settings.P12UseBiometrics)
                    {
                        pass = await AppUtils.InvokeOnMainThread(() =>
                            // use native biomterics to retrieve pass
                            BiometricsGetPasswordDialogAsync(Path.GetFileName(settings.P12FilePath)));
                    }

                    if (pass == null) // ask for password if PIN was entered or biometrics failed
                    {
                        pass = await AppUtils.InvokeOnMainThread(() =>
                            PasswordDialogAsync(Path.GetFileName(settings.P12FilePath)));
                    }

                    if (string.IsNullOrEmpty(pass))
                    {
                        throw new CanceledByUserException(Resources.MsgUserCanceled);
                    }

                    ShowLoading(Resources.LoadingCertStoreReading);

                    // Password handling works as in PrepareCertificateForSign, but the loaded
                    // store is discarded when this method returns.
                    store.Load(storeFile, pass.ToCharArray());
                }
                finally
                {
                    if (storeFile != null)
                    {
                        storeFile.Dispose();
                    }
                }
                storeFile = null;

                // reset lockout
                appSettings.P12FailedAttempts = 0;
                appSettings.P12LastFailedAttemptInTicks = 0;

                CertificateInfo certificate = null;

                // get the actual list of certificates
                var certificateList = new List<CertificateInfo>();
                // There is no shortcut to a remembered alias here, so the list dialog is shown
                // whenever at least one key entry exists.
                store.Aliases
                    .Where(alias => store.IsKeyEntry(alias))
                    .ToList()
                    .ForEach(alias =>
                    {
                        var cert = store.GetCertificate(alias).Certificate;
                        certificateList.Add(
                            new CertificateInfo
                            {
                                DeviceName = alias,
                                Certificate = new KeyPoint.Data.Certificate
                                {
                                    Name = alias,
                                    Raw = cert.GetEncoded()
                                },
                                CertificateDescription = AppUtils.GetX509PrettyString(cert.SubjectDN),
                                ValidTo = cert.NotAfter.ToString(Resources.DateFormat),
                                IsValid = cert.IsValidNow,
                                Issuer = AppUtils.GetX509PrettyString(cert.IssuerDN)
                            });
                    });

                // some certificate found

                if (certificateList != null && certificateList.Count > 0)
                {
                    Logger.Debug($"Found {certificateList.Count} certificates");

                    certificate = await AppUtils.InvokeOnMainThread(() => CertificateListDialogAsync(certificateList));
                }
                else
                {
                    throw new WebSignerException(Resources.ErrorToFindCertificateInPkcs12);
                }

                // A null result from the dialog is returned as is rather than turned into a cancel
                // exception.
                return certificate;
            }
            catch (TaskCanceledException)
            {
                throw new CanceledByUserException(Resources.MsgUserCanceled);
            }
            catch (WebSignerException)
            {
                // Rethrown unchanged, because no shared store has to be reset here.
                throw;
            }
            catch (Exception ex)
            {
                // wrong password
                if (ex.Message.Contains("wrong password"))
                {
                    throw new WrongPinException(Resources.ErrorWrongPassword);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Only checks that a PKCS#12 path is set. The file is not opened, so a wrong path only
        /// shows up when a later call tries to read it.
        /// </summary>
        public void CheckSettings(ISettings settings)
        {
            Logger.Info($"Entered CheckSettings");

            if (string.IsNullOrEmpty(settings.P12FilePath))
            {
                throw new MissingSettingsException();
            }
        }

        public void IsStoreSupported()
        {
            // always supported
        }
    }
}
