/*
 * Maps each CertificateStore value to the localized name shown for it in the UI.
 */
namespace WebSigner.Settings
{
    public static class CertificateStoreExtensions
    {
        public static string ToFriendlyName(this CertificateStore me)
        {
            switch (me)
            {
                case CertificateStore.Pkcs12:
                    return WebSignerResources.LocalizationResources.StorePkcs12;
                case CertificateStore.KeyPointWithGridCard:
                    return WebSignerResources.LocalizationResources.StoreGrid;
                case CertificateStore.None:
                    return WebSignerResources.LocalizationResources.StoreNone;
                case CertificateStore.Keychain:
                    return WebSignerResources.LocalizationResources.StoreKeychain;
                default:
                    // Any value without a localized string, including enum members added later,
                    // falls back to the enum member's own name.
                    return me.ToString();
            }
        }
    }
}
