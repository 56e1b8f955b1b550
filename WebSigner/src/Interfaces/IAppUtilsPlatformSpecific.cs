/*
 * Platform services that the shared code calls through AppUtils: opening URLs, the file picker,
 * mail with an optional log file, store review, system settings, camera permission, theme and
 * status bar height. It also covers biometrics: checking availability, authenticating, and saving,
 * reading, deleting or migrating a password protected by biometrics. Each biometric prompt takes a
 * CancellationTokenSource from the caller, and DeleteSecuredPassword picks the saved password by
 * p12Hash.
 */
using System.Threading;
using System.Threading.Tasks;
using WebSigner.Settings;
using Xamarin.Forms;

namespace WebSigner.Interfaces
{
    /// <summary>
    /// Platform part of AppUtils (Droid/AppUtilsAndroid.cs).
    /// </summary>
    public interface IAppUtilsPlatformSpecific
    {
        void OpenUrl(string url);
        Task<bool> OpenFilePicker();
        Task<bool> SendMailAsync(string emailAddress, string subject, string text, bool includeLogFile);
        void OpenStoreReview();
        Task<bool> CheckCameraPermissions();
        Task<bool> OpenSystemSettings();
        bool IsModernDesignDevice();
        BiometryStatus CheckAvailabilityOfBiometrics();
        Task<bool> AuthenticateWithBiometrics(string title, string message, string cancelButtonText, CancellationTokenSource cts);
        Task<string> GetSecuredPasswordWithBiometrics(string title, string message, string cancelButtonText, CancellationTokenSource cts);
        Task<bool> SecurePasswordWithBiometrics(string title, string message, string cancelButtonText, string password, CancellationTokenSource cts);
        bool DeleteSecuredPassword(string p12Hash);
        bool MigrateBiometricsSettings(ISettings settings);
        int GetStatusBarHeight();
        void ChangeTheme(OSAppTheme theme);
    }
}
