using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Security;
using Java.Security;
using Org.BouncyCastle.X509;
using WebSigner.Exceptions;
using WebSigner.Stores;
using Resources = WebSignerResources.LocalizationResources;

namespace WebSigner.Droid
{
    /// <summary>
    /// The system credential storage (Android KeyChain): the user picks a certificate installed on
    /// the device with the system picker, and hashes are signed with its private key, which never
    /// leaves the system. KeyChain reads block, so they run off the main thread.
    /// </summary>
    public class KeyChainAndroid : IKeyChain
    {
        /// <summary>
        /// The key types the app can sign with (see SignHash); the picker offers only these.
        /// </summary>
        static readonly string[] KeyTypes = { "RSA", "EC" };

        /// <summary>
        /// Without an alias the system picker is shown first; a cancelled pick gives null, as does
        /// an alias that is no longer installed.
        /// </summary>
        public async Task<CertificateInfo> GetCertificate(string alias = null)
        {
            if (alias == null)
            {
                alias = await ChooseAlias();
                if (alias == null)
                {
                    Logger.Info("No certificate chosen");
                    return null;
                }
            }

            return await Task.Run(() => ReadCertificate(alias));
        }

        /// <summary>
        /// KeyChain with EC keys needs Android 4.3 (API 18).
        /// </summary>
        public void IsStoreSupported()
        {
            if ((int)Build.VERSION.SdkInt < 18)
            {
                throw new StoreNotSupportedException($"{Resources.StoreKeychain}: Android 4.3 (API 18) or later is needed.");
            }
        }

        /// <summary>
        /// RSA signs the PKCS#1 DigestInfo of the hash (NONEwithRSA adds only the padding); EC signs
        /// the hash itself and gives the DER sequence of r and s, as StorePkcs12 does.
        /// </summary>
        public Task<byte[]> SignHash(byte[] hashToSign, string hashOid, CertificateInfo certificateInfo)
        {
            return Task.Run(() =>
            {
                var alias = certificateInfo.Certificate.Name;
                var privateKey = KeyChain.GetPrivateKey(Application.Context, alias);
                if (privateKey == null)
                {
                    throw new WebSignerException(Resources.ErrorStoredCertificateNotFound);
                }

                Signature signature;
                byte[] data;
                switch (privateKey.Algorithm)
                {
                    case "RSA":
                        Logger.Debug("Sign with RSA");
                        signature = Signature.GetInstance("NONEwithRSA");
                        data = AppUtils.ConstructPkcs1DigestInfo(hashToSign, hashOid);
                        break;
                    case "EC":
                        Logger.Debug("Sign with ECC");
                        signature = Signature.GetInstance("NONEwithECDSA");
                        data = hashToSign;
                        break;
                    default:
                        throw new WebSignerException(Resources.ErrorPrivKeyTypeNotSupported);
                }

                signature.InitSign(privateKey);
                signature.Update(data);
                return signature.Sign();
            });
        }

        static Task<string> ChooseAlias()
        {
            var chosen = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            KeyChain.ChoosePrivateKeyAlias(MainActivity.GetApplicationActivity(), new AliasCallback(chosen), KeyTypes, null, null, -1, null);
            return chosen.Task;
        }

        /// <summary>
        /// The alias's certificate (the first of its chain) described as StorePkcs12 describes one;
        /// null when the alias is not installed.
        /// </summary>
        static CertificateInfo ReadCertificate(string alias)
        {
            var chain = KeyChain.GetCertificateChain(Application.Context, alias);
            if (chain == null || chain.Length == 0)
            {
                Logger.Info($"Certificate {alias} is not installed");
                return null;
            }

            var raw = chain[0].GetEncoded();
            var cert = new X509CertificateParser().ReadCertificate(raw);
            return new CertificateInfo
            {
                DeviceName = alias,
                Certificate = new KeyPoint.Data.Certificate
                {
                    Name = alias,
                    Raw = raw
                },
                CertificateDescription = AppUtils.GetX509PrettyString(cert.SubjectDN),
                ValidTo = cert.NotAfter.ToString(Resources.DateFormat),
                IsValid = cert.IsValidNow,
                Issuer = AppUtils.GetX509PrettyString(cert.IssuerDN)
            };
        }

        /// <summary>
        /// Receives the picker's answer (on a worker thread): the alias, or null when cancelled.
        /// </summary>
        class AliasCallback : Java.Lang.Object, IKeyChainAliasCallback
        {
            readonly TaskCompletionSource<string> _chosen;

            public AliasCallback(TaskCompletionSource<string> chosen)
            {
                _chosen = chosen;
            }

            public void Alias(string alias)
            {
                _chosen.TrySetResult(alias);
            }
        }
    }
}
