/*
 * Builds a read-only page listing the main properties of one certificate passed in as raw bytes.
 * The constructor parses the bytes with BouncyCastle and logs the subject, issuer and serial
 * number. It then creates a bold caption label and a value label for each property, and every
 * label switches its text colour with the app theme. IsQualified supplies the qualified flag by
 * checking the certificate's extensions, and GetThumbprint hashes its encoding. The labels are
 * stacked inside a scroll view, so long distinguished names stay reachable on small screens.
 */
using System;
using NLog;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using WebSigner.QesPortalProxyClient;
using WebSigner.View;
using Xamarin.Forms;

namespace WebSigner.Screen
{
    public class CertificateDetailPage : DefaultContentPage
    {
        public CertificateDetailPage(byte[] certificate)
        {
            // Logged on entry and again after parsing, so if parsing throws, only this first
            // message appears.
            Logger.Info("Entered CertificateDetailPage");
            Title = WebSignerResources.LocalizationResources.CertFormCertProperties;

            // The parser accepts the certificate in DER or PEM form.
            X509CertificateParser x509CertParser = new X509CertificateParser();
            var x509Cert = x509CertParser.ReadCertificate(certificate);

            Logger.Info(
                $"showing detail of certificate - {x509Cert.SubjectDN} issued by {x509Cert.IssuerDN} (serial number = {x509Cert.SerialNumber})");

            // Set before any label is created, because every label reads commonTextSize in its
            // initializer and would otherwise take whatever value it held before.
            commonTextSize = sizeMediumLabel;

            var certSubject = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertFormCertSubject,
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold
            };

            certSubject.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            // Subject and issuer names are shown through AppUtils.GetX509PrettyString rather than
            // in their raw string form.
            var certSubjectValue = new Label
            {
                Text = AppUtils.GetX509PrettyString(x509Cert.SubjectDN),
                FontSize = commonTextSize
            };

            certSubjectValue.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var certIssuer = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertFormCertIssuer,
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold
            };

            certIssuer.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var certIssuerValue = new Label
            {
                Text = AppUtils.GetX509PrettyString(x509Cert.IssuerDN),
                FontSize = commonTextSize
            };

            certIssuerValue.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var notValidBefore = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertFormCertNotBefore,
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold
            };

            notValidBefore.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            // Both validity dates are formatted with the localized DateTimeFormat resource, so the
            // pattern follows the app language.
            var notValidBeforeValue = new Label
            {
                Text = $"{x509Cert.NotBefore.ToString(WebSignerResources.LocalizationResources.DateTimeFormat)}",
                FontSize = commonTextSize
            };

            notValidBeforeValue.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var notValidAfter = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertFormCertNotAfter,
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold
            };

            notValidAfter.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var notValidAfterValue = new Label
            {
                Text = $"{x509Cert.NotAfter.ToString(WebSignerResources.LocalizationResources.DateTimeFormat)}",
                FontSize = commonTextSize
            };

            notValidAfterValue.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var qualified = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertFormCertQualified,
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold
            };

            qualified.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var qualifiedValue = new Label
            {
                Text = IsQualified(x509Cert)
                    ? WebSignerResources.LocalizationResources.CertFormTrue
                    : WebSignerResources.LocalizationResources.CertFormFalse,
                FontSize = commonTextSize
            };

            qualifiedValue.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var serial = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertFormCertSerial,
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold
            };

            serial.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            // BigInteger.ToString(16) gives hex with no padding or separators, upper-cased here; a
            // serial of 4011 shows as FAB.
            var serialValue = new Label
            {
                Text = x509Cert.SerialNumber.ToString(16).ToUpperInvariant(),
                FontSize = commonTextSize
            };

            serialValue.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var thumbprint = new Label
            {
                Text = WebSignerResources.LocalizationResources.CertFormCertThumbprint,
                FontSize = commonTextSize,
                FontAttributes = FontAttributes.Bold
            };

            thumbprint.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            // The thumbprint is hashed from the DER encoding of the parsed certificate, so a PEM
            // certificate shows the same one.
            var thumbprintValue = new Label
            {
                Text = GetThumbprint(x509Cert.GetEncoded()),
                FontSize = commonTextSize
            };

            thumbprintValue.SetOnAppTheme(Label.TextColorProperty, AppStyles.CommonTextColor,
                AppStyles.CommonDarkTextColor);

            var scrollView = new ScrollView();

            // Display order is set here, not by creation order: serial follows issuer, and the
            // validity dates follow the serial.
            var stack = new StackLayout()
            {
                Padding = commonMargin,
                Children =
                {
                    certSubject,
                    certSubjectValue,
                    certIssuer,
                    certIssuerValue,
                    serial,
                    serialValue,
                    notValidBefore,
                    notValidBeforeValue,
                    notValidAfter,
                    notValidAfterValue,
                    qualified,
                    qualifiedValue,
                    thumbprint,
                    thumbprintValue
                }
            };
            scrollView.Content = stack;
            Content = scrollView;
        }

        /// <summary>
        /// Returns true when the OID 1.3.6.1.5.5.7.1.3 appears among the non-critical extensions.
        /// Only its presence is tested: the extension's content is not parsed, and the same OID in
        /// a critical extension does not count.
        /// </summary>
        public bool IsQualified(X509Certificate cert)
        {
            var isQualified = false;

            // The loop does not stop at a match, but no later OID can clear the flag, so the
            // result depends only on whether the OID occurs at all.
            foreach (string oid in cert.GetNonCriticalExtensionOids())
                if (oid == "1.3.6.1.5.5.7.1.3")
                {
                    isQualified = true;
                }

            return isQualified;
        }

        /// <summary>
        /// Computes the 20-byte SHA-1 digest of the given bytes and turns it into text with
        /// PortalUtils.Bytes2HexString. The constructor passes the DER encoding, which is what a
        /// certificate's SHA-1 thumbprint is computed over.
        /// </summary>
        public string GetThumbprint(byte[] rawCertificate)
        {
            return PortalUtils.Bytes2HexString(DigestUtilities.CalculateDigest("SHA-1", rawCertificate));
        }
    }
}
