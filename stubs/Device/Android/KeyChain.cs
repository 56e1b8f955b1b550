// Stand-in for Mono.Android's Android.Security.KeyChain (the system credential storage and its
// certificate picker) and the parts of Java.Security, Java.Security.Cert and Java.Lang it hands out:
// IPrivateKey, X509Certificate, IPrincipal, Signature ("NONEwithRSA", "NONEwithECDSA") and Object.
// Installed credentials: <device>/credentials/<alias>.p12, one credential a file, its alias the file
// name without ".p12". A .p12 with a password has it in <alias>.password beside it (the whole file,
// less a trailing line break); without that file the empty password is used. The first key entry of
// the .p12 is the credential. Each call reads the folder afresh: a file removed is uninstalled.
// As on Android, GetCertificateChain and GetPrivateKey refuse the main thread, return null for an
// alias that is not installed, and the picker answers its callback on a worker thread.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceHost;
using Java.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Java.Lang
{
    /// <summary>The base of app classes that implement a Java interface (here IKeyChainAliasCallback).</summary>
    public class Object { }
}

namespace Java.Security
{
    public interface IPrincipal { }

    public interface IPrivateKey : IKey { }

    public class SignatureException : GeneralSecurityException
    {
        public SignatureException(string message) : base(message) { }
    }

    /// <summary>"NONEwithRSA" (PKCS#1 v1.5 padding over the data as given, e.g. a DigestInfo) and
    /// "NONEwithECDSA" (ECDSA over the data as given, a hash; DER output), with BouncyCastle.</summary>
    public class Signature
    {
        readonly string _algorithm;
        ISigner _signer;
        Signature(string algorithm) { _algorithm = algorithm; }

        public static Signature GetInstance(string algorithm) =>
            algorithm == "NONEwithRSA" || algorithm == "NONEwithECDSA"
                ? new Signature(algorithm) : throw new NoSuchAlgorithmException(algorithm + " Signature not available");

        public void InitSign(IPrivateKey privateKey)
        {
            var key = (privateKey as Android.Security.KeyChainPrivateKey)?.Key;
            if (key == null || privateKey.Algorithm != (_algorithm == "NONEwithRSA" ? "RSA" : "EC"))
                throw new InvalidKeyException($"{privateKey?.Algorithm} key not usable with {_algorithm}");
            _signer = SignerUtilities.GetSigner(_algorithm);
            _signer.Init(true, key);
        }

        public void Update(byte[] data) => (_signer ?? throw new SignatureException("object not initialized for signing")).BlockUpdate(data, 0, data.Length);

        public byte[] Sign()
        {
            var signer = _signer ?? throw new SignatureException("object not initialized for signing");
            try { return signer.GenerateSignature(); }
            catch (CryptoException e) { throw new SignatureException(e.Message); }
        }
    }
}

namespace Java.Security.Cert
{
    public class X509Certificate
    {
        readonly byte[] _der;
        internal X509Certificate(byte[] der) { _der = der; }
        public byte[] GetEncoded() => (byte[])_der.Clone();
    }
}

namespace Android.Security
{
    public interface IKeyChainAliasCallback
    {
        void Alias(string alias);
    }

    public class KeyChainException : Java.Lang.Exception
    {
        public KeyChainException(string message, System.Exception cause) : base(message, cause) { }
    }

    internal sealed class KeyChainPrivateKey : IPrivateKey
    {
        public KeyChainPrivateKey(AsymmetricKeyParameter key) { Key = key; }
        public AsymmetricKeyParameter Key { get; }
        public string Algorithm => Key is RsaKeyParameters ? "RSA" : Key is ECPrivateKeyParameters ? "EC" : Key is DsaKeyParameters ? "DSA" : Key.GetType().Name;
    }

    public static class KeyChain
    {
        /// <summary>The system picker on the console: lists the installed credentials (only those whose
        /// key is of one of keyTypes, when given) and reads a number or an alias; an empty answer or end
        /// of input cancels. issuers, host, port and the preselected alias are not used here.</summary>
        public static void ChoosePrivateKeyAlias(Android.App.Activity activity, IKeyChainAliasCallback response, string[] keyTypes,
            IPrincipal[] issuers, string host, int port, string alias)
        {
            Task.Run(async () =>
            {
                var aliases = Aliases().Where(a => keyTypes == null || keyTypes.Contains(TryLoad(a)?.Key.Algorithm)).ToArray();
                var list = aliases.Length == 0 ? "none installed" : string.Join(", ", aliases.Select((a, i) => $"{i + 1} = {a}"));
                string chosen = null;
                while (true)
                {
                    var answer = (await ConsoleScreen.AskAsync($"choose a certificate: {list}; empty = cancel"))?.Trim();
                    if (string.IsNullOrEmpty(answer)) break;
                    chosen = int.TryParse(answer, out var n) && n >= 1 && n <= aliases.Length ? aliases[n - 1]
                        : aliases.Contains(answer) ? answer : null;
                    if (chosen != null) break;
                }
                try { response.Alias(chosen); }
                catch (System.Exception e) { Android.Util.Log.Error("KeyChain", "alias callback failed: " + e); }
            });
        }

        public static Java.Security.Cert.X509Certificate[] GetCertificateChain(Android.Content.Context context, string alias) =>
            Load(alias)?.Chain.Select(c => new Java.Security.Cert.X509Certificate(c.Certificate.GetEncoded())).ToArray();

        public static IPrivateKey GetPrivateKey(Android.Content.Context context, string alias) => Load(alias)?.Key;

        sealed class Credential
        {
            public KeyChainPrivateKey Key;
            public X509CertificateEntry[] Chain;
        }

        static string[] Aliases() =>
            Directory.GetFiles(DeviceFolder.Credentials, "*.p12").Select(Path.GetFileNameWithoutExtension).OrderBy(a => a, StringComparer.Ordinal).ToArray();

        static Credential TryLoad(string alias)
        {
            try { return Read(alias); }
            catch (System.Exception e) { Android.Util.Log.Warn("KeyChain", $"credential {alias} unreadable: {e.Message}"); return null; }
        }

        static Credential Load(string alias)
        {
            if (MainLoop.Current != null && MainLoop.Current.Thread == Thread.CurrentThread)
                throw new Java.Lang.IllegalStateException("calling this from your main thread can lead to deadlock");
            try { return Read(alias); }
            catch (System.Exception e) { throw new KeyChainException(e.Message, e); }
        }

        /// <summary>The alias's credential, or null when no such .p12 is installed.</summary>
        static Credential Read(string alias)
        {
            var file = Path.Combine(DeviceFolder.Credentials, alias + ".p12");
            if (string.IsNullOrEmpty(alias) || alias.IndexOfAny(new[] { '/', '\\' }) >= 0 || !File.Exists(file)) return null;
            var passwordFile = Path.Combine(DeviceFolder.Credentials, alias + ".password");
            var password = File.Exists(passwordFile) ? File.ReadAllText(passwordFile).TrimEnd('\r', '\n') : "";
            var store = new Pkcs12StoreBuilder().Build();
            using (var stream = File.OpenRead(file)) store.Load(stream, password.ToCharArray());
            var entry = store.Aliases.FirstOrDefault(store.IsKeyEntry);
            if (entry == null) return null;
            return new Credential { Key = new KeyChainPrivateKey(store.GetKey(entry).Key), Chain = store.GetCertificateChain(entry) };
        }
    }
}
