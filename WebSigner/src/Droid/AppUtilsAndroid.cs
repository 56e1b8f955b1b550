/*
 * Implements the Android side of the platform utility interface: opening links, the store page and
 * app settings, copying a picked PKCS#12 file into the app's personal folder, sending mail with an
 * optional merged log attachment, camera permission checks, theme switching and biometric prompts.
 * The biometric methods share state through AppData settings, where P12BiometricsInfos maps the
 * current P12Hash to a BiometricsInfo holding a keystore key name, a GCM IV and an encrypted
 * password. SecurePasswordWithBiometrics creates that key, IV and ciphertext.
 * GetSecuredPasswordWithBiometrics later decrypts with the same key and IV, and
 * DeleteSecuredPassword removes both. Each prompt reports its outcome through a callback handler
 * whose TaskCompletionSource the calling method awaits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Biometric;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Xamarin.Essentials;
using WebSigner.Exceptions;
using WebSigner.Interfaces;
using WebSigner.Settings;
using Xamarin.Forms;
using Javax.Crypto;
using Javax.Crypto.Spec;
using Java.Security.Spec;
using Java.Security;
using Android.Security.Keystore;
using Plugin.StoreReview;
using Java.IO;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace WebSigner.Droid
{
    public class AppUtilsAndroid : IAppUtilsPlatformSpecific
    {

        public void OpenUrl(string url)
        {
            // Both null and empty strings are rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(url))
                throw new ArgumentNullException(nameof(url));

            var uri = Android.Net.Uri.Parse(url);
            var intent = new Intent(Intent.ActionView, uri);
            // NewTask starts the viewer in its own task instead of on top of this app's back
            // stack.
            intent.SetFlags(ActivityFlags.NewTask);

            MainActivity.GetApplicationActivity().StartActivity(intent);
        }

        public async Task<bool> OpenFilePicker()
        {
            try
            {
                // On Android the picker only offers files with the PKCS#12 MIME type.
                var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new string[] { "application/x-pkcs12" } }
                });
                // A null result means nothing was picked, and the method returns false.
                var result = await FilePicker.PickAsync(new PickOptions { FileTypes = fileTypes });
                if (result != null)
                {
                    // The copy keeps only the picked file's name and goes into the Personal
                    // folder. FileMode.Create overwrites an earlier copy with the same name.
                    using (var outFile = new System.IO.FileStream(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "/" + System.IO.Path.GetFileName(result.FileName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    using (var inputStream = await result.OpenReadAsync())
                    {
                        await inputStream.CopyToAsync(outFile);
                    }

                    return true;
                }

                return false;
            }
            catch (PermissionException e)
            {
                // Permission failures are rethrown as the app's PermissionsException so callers
                // can tell them apart. Any other error is only logged and reported as false.
                Logger.Error("OpenFilePicker error: " + e.Message);
                throw new PermissionsException(e.Message, e);
            }
            catch (Exception e)
            {
                Logger.Error("OpenFilePicker error: " + e.Message);
                return false;
            }
        }

        public async Task<bool> SendMailAsync(string emailAddress, string subject, string text, bool includeLogFile)
        {
            // ActionSend with the message/rfc822 type limits the handlers to apps that accept
            // e-mail messages.
            Intent mail = new Intent(Intent.ActionSend);
            mail.SetType("message/rfc822");

            // When no installed app resolves the intent, nothing is started and the result is
            // false.
            if (mail.ResolveActivity(MainActivity.GetApplicationActivity().PackageManager) != null)
            {
                mail.PutExtra(Intent.ExtraEmail, new string[] { emailAddress });
                mail.PutExtra(Intent.ExtraSubject, subject);
                mail.PutExtra(Intent.ExtraText, text);

                if (includeLogFile)
                {
                    var writeStoragePermission = true;
                    // Storage permission is only requested when it is not already held. If it is
                    // denied, the mail is still sent, just without the attachment.
                    if (PermissionsHandler.NeedsPermissionRequest(MainActivity.GetApplicationActivity(), PermissionsHandler.StoragePermissions))
                    {
                        writeStoragePermission = await PermissionsHandler.RequestPermissionsAsync(MainActivity.GetApplicationActivity(), PermissionsHandler.StoragePermissions);
                    }
                    Logger.Debug($"Have permissions to write log file: {writeStoragePermission}");

                    if (writeStoragePermission)
                    {
                        // The merged log goes to the app-specific external Downloads directory
                        // under a fixed name, so each mail reuses the same path.
                        var logFilePath = System.IO.Path.Combine(MainActivity.GetApplicationActivity().BaseContext.GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads).AbsolutePath, "websigner.log"); 
                        Logger.Debug("downloads dir = '" + logFilePath + "'");

                        // File.Create truncates any earlier merged log, so each mail carries a
                        // fresh copy.
                        using (Stream destinationFile = System.IO.File.Create(logFilePath))
                        {
                            var sourceDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                            // Every top-level *.log file in the Personal folder is appended into
                            // the one destination file, in the reverse of the order
                            // Directory.GetFiles returns them.
                            var files = Directory.GetFiles(sourceDir, "*.log", SearchOption.TopDirectoryOnly).Reverse().ToList();
                            foreach (var file in files)
                            {
                                using (Stream sourceFile = System.IO.File.OpenRead(file))
                                {
                                    sourceFile.CopyTo(destinationFile);
                                }
                            }
                        }

                        var jFile = new Java.IO.File(logFilePath);

                        if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
                        {
                            Logger.Debug("targetSdkVersion is 24, get uri from fileprovider");
                            mail.PutExtra(Intent.ExtraStream, FileProvider.GetUriForFile(MainActivity.GetApplicationActivity(), "sk.valrotra.WebSignerMobile.provider", jFile));
                            mail.AddFlags(ActivityFlags.GrantReadUriPermission);
                        }
                        else
                        {
                            Logger.Debug("get classic file uri");
                            // Older versions accept a plain file URI for the attachment.
                            mail.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(jFile));
                        }
                    }
                }

                MainActivity.GetApplicationActivity().StartActivity(mail);
                // True only means the mail intent was started, not that a mail was actually sent.
                return await Task.FromResult(true);
            }

            return await Task.FromResult(false);
        }

        public void OpenStoreReview()
        {
            CrossStoreReview.Current.OpenStoreReviewPage("sk.valrotra.WebSignerMobile");
        }

        public async Task<bool> CheckCameraPermissions()
        {
            var cameraPermission = true;
            // When the permission is already held, this returns true without prompting; otherwise
            // it returns the outcome of the request.
            if (PermissionsHandler.NeedsPermissionRequest(MainActivity.GetApplicationActivity(), PermissionsHandler.CameraPermissions))
            {
                cameraPermission = await PermissionsHandler.RequestPermissionsAsync(MainActivity.GetApplicationActivity(),
                    PermissionsHandler.CameraPermissions);
            }

            return cameraPermission;
        }

        public async Task<bool> OpenSystemSettings()
        {
            // Opens the application details settings screen for a fixed package name.
            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, Android.Net.Uri.Parse("package:sk.valrotra.WebSignerMobile"));
            MainActivity.GetApplicationActivity().StartActivity(intent);

            return await Task.FromResult(true);
        }

        public bool IsModernDesignDevice()
        {
            // "Modern" here means API 24 or newer, the same threshold the mail attachment branch
            // uses.
            return Build.VERSION.SdkInt >= BuildVersionCodes.N;
        }

        public BiometryStatus CheckAvailabilityOfBiometrics()
        {
            // Below API 23 biometrics are always reported as unavailable, without querying
            // BiometricManager.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                return BiometryStatus.BiometryNotAvailable;

            // Readiness is checked for strong biometrics. Only a success code yields
            // BiometryReady, and every other code, including ones not listed, maps to
            // BiometryNotAvailable.
            var error = BiometricManager.From(MainActivity.GetApplicationActivity().ApplicationContext).CanAuthenticate(BiometricManager.Authenticators.BiometricStrong);
            switch (error)
            {
                case BiometricManager.BiometricSuccess:
                    Logger.Debug("App can authenticate using biometrics.");
                    return BiometryStatus.BiometryReady;
                case BiometricManager.BiometricErrorNoHardware:
                    Logger.Error("No biometric features available on this device.");
                    return BiometryStatus.BiometryNotAvailable;
                case BiometricManager.BiometricErrorHwUnavailable:
                    Logger.Error("Biometric features are currently unavailable.");
                    return BiometryStatus.BiometryNotAvailable;
                case BiometricManager.BiometricErrorNoneEnrolled:
                    Logger.Error("No biometrics enrolled");
                    return BiometryStatus.BiometryNotAvailable;
                default:
                    return BiometryStatus.BiometryNotAvailable;
            }
        }

        public async Task<bool> AuthenticateWithBiometrics(string title, string message, string cancelButtonText, System.Threading.CancellationTokenSource cts)
        {
            Logger.Info("AuthenticateWithBiometrics entered");
            // The prompt here has no CryptoObject, so its result only says whether the user passed
            // the prompt.
            if (CheckAvailabilityOfBiometrics() == BiometryStatus.BiometryReady)
            {
                var promptInfo = new BiometricPrompt.PromptInfo.Builder()
                    .SetTitle(title)
                    .SetDescription(message)
                    .SetAllowedAuthenticators(BiometricManager.Authenticators.BiometricWeak)
                    .SetNegativeButtonText(cancelButtonText)
                    .Build();

                var biometricsAuthHandler = new BiometricsAuthHandler();
                using (var dialog = new BiometricPrompt(MainActivity.GetApplicationActivity(), GetMainExecutor(), biometricsAuthHandler))
                {
                    // Cancelling the token dismisses the prompt, and the handler's error callback
                    // then completes the awaited task.
                    cts.Token.Register(() =>
                    {
                        dialog.CancelAuthentication();
                    });
                    dialog.Authenticate(promptInfo);

                    // Awaiting inside the using block keeps the prompt alive until the handler
                    // completes. A cancel by the user or the negative button makes this await
                    // throw TaskCanceledException.
                    return await biometricsAuthHandler.GetTask();
                }
            }

            return false;
        }
        public async Task<string> GetSecuredPasswordWithBiometrics(string title, string message, string cancelButtonText, System.Threading.CancellationTokenSource cts)
        {
            Logger.Info("GetSecuredPasswordWithBiometrics entered");
            // Returns null when biometrics are not ready, or when no entry exists for the current
            // P12Hash.
            if (CheckAvailabilityOfBiometrics() == BiometryStatus.BiometryReady)
            {
                var promptInfo = new BiometricPrompt.PromptInfo.Builder()
                    .SetTitle(title)
                    .SetDescription(message)
                    .SetAllowedAuthenticators(BiometricManager.Authenticators.BiometricStrong)
                    .SetNegativeButtonText(cancelButtonText)
                    .Build();

                try
                {
                    var settings = AppData.GetInstance().Settings;
                    string hash = settings.P12Hash;
                    var biometricsInfos = settings.P12BiometricsInfos;
                    if (!biometricsInfos.TryGetValue(hash, out BiometricsInfo biometricsInfo))
                    {
                        return null;
                    }

                    // Create decryption mode and decryption handler
                    var biometricsHandler = new BiometricsHandler(false, biometricsInfo.KeyName);
                    CryptoManager cryptoManager = new CryptoManager();
                    var cipher = cryptoManager.GetCipher();
                    // A missing key is reported with the same KeyInvalidatedException that callers
                    // receive for a permanently invalidated keystore key.
                    var secretKey = cryptoManager.GetSecretKey(biometricsInfo.KeyName);

                    if (secretKey == null)
                    {
                        throw new KeyInvalidatedException("Key was not found in the keystore!");
                    }

                    // Init cipher for decryption operation
                    byte[] iv = biometricsInfo.Iv;
                    // GCM with a 128-bit tag must use the IV stored at encryption time; any other
                    // IV makes DoFinal fail the tag check in the handler.
                    cipher.Init(CipherMode.DecryptMode, secretKey, new GCMParameterSpec(128, iv));
                    using (var dialog = new BiometricPrompt(MainActivity.GetApplicationActivity(), GetMainExecutor(), biometricsHandler))
                    {
                        cts.Token.Register(() =>
                        {
                            dialog.CancelAuthentication();
                        });
                        // The initialized cipher travels as a CryptoObject and comes back in the
                        // success callback, where BiometricsHandler decrypts the stored password
                        // with it.
                        dialog.Authenticate(promptInfo, new BiometricPrompt.CryptoObject(cipher));

                        // The result is the decrypted password, or null if the user cancelled or
                        // biometrics are locked out.
                        return await biometricsHandler.GetTask();
                    }
                }
                catch (Android.Security.Keystore.KeyPermanentlyInvalidatedException e)
                {
                    // cipher.Init raises KeyPermanentlyInvalidatedException for a key the keystore
                    // has invalidated; it is mapped to the app's KeyInvalidatedException.
                    Logger.Error(e.Message, e);
                    throw new KeyInvalidatedException(e.Message);
                }
            }

            return null;
        }

        public async Task<bool> SecurePasswordWithBiometrics(string title, string message, string cancelButtonText, string password, System.Threading.CancellationTokenSource cts)
        {
            Logger.Info("SecurePasswordWithBiometrics entered");
            if (CheckAvailabilityOfBiometrics() == BiometryStatus.BiometryReady)
            {
                var promptInfo = new BiometricPrompt.PromptInfo.Builder()
                    .SetTitle(title)
                    .SetDescription(message)
                    .SetAllowedAuthenticators(BiometricManager.Authenticators.BiometricStrong)
                    .SetNegativeButtonText(cancelButtonText)
                    .Build();

                var settings = AppData.GetInstance().Settings;
                string hash = settings.P12Hash;
                var biometricsInfos = settings.P12BiometricsInfos;

                // The first use for a given P12Hash creates an entry whose key name is that hash.
                // An existing entry keeps the key name it already has.
                if (!biometricsInfos.TryGetValue(hash, out BiometricsInfo biometricsInfo))
                {
                    biometricsInfo = new BiometricsInfo
                    {
                        KeyName = hash
                    };
                    biometricsInfos.Add(hash, biometricsInfo);
                }

                // Create encrypt mode and encrypt handler
                var biometricsHandler = new BiometricsHandler(true, password);
                CryptoManager cryptoManager = new CryptoManager();
                var cipher = cryptoManager.GetCipher();
                // A new key is requested under the entry's key name, so any password encrypted
                // under the previous key can no longer be decrypted.
                var secretKey = cryptoManager.GetNewSecretKey(biometricsInfo.KeyName);

                // Init cipher for encryption operation
                cipher.Init(CipherMode.EncryptMode, secretKey);
                // The old ciphertext is cleared because it does not match the new key and IV.
                biometricsInfo.EncryptedPassword = null;
                biometricsInfo.Iv = cipher.GetIV();
                // The dictionary is assigned back to settings before the prompt, because the
                // handler rereads P12BiometricsInfos from settings to find this entry.
                settings.P12BiometricsInfos = biometricsInfos;

                using (var dialog = new BiometricPrompt(MainActivity.GetApplicationActivity(), GetMainExecutor(), biometricsHandler))
                {
                    cts.Token.Register(() =>
                    {
                        dialog.CancelAuthentication();
                    });
                    dialog.Authenticate(promptInfo, new BiometricPrompt.CryptoObject(cipher));

                    // The handler yields the string "true" after storing the ciphertext and null
                    // on cancel or lockout, so any non-null result counts as success.
                    return (await biometricsHandler.GetTask()) != null;
                }
            }

            return false;
        }

        public bool DeleteSecuredPassword(string p12Hash)
        {
            Logger.Info("DeleteSecuredPassword entered");
            var settings = AppData.GetInstance().Settings;
            var biometricsInfos = settings.P12BiometricsInfos;

            // Deletes the keystore key and the dictionary entry when an entry exists. The method
            // returns true whether or not anything was removed.
            if (biometricsInfos.TryGetValue(p12Hash, out BiometricsInfo biometricsInfo))
            {
                CryptoManager cryptoManager = new CryptoManager();
                cryptoManager.DeleteSecretKey(biometricsInfo.KeyName);
                biometricsInfos.Remove(p12Hash);
                settings.P12BiometricsInfos = biometricsInfos;
            }

            return true;
        }

        public bool MigrateBiometricsSettings(ISettings settings)
        {
            MainActivity activity = MainActivity.GetApplicationActivity();
            // Older data lived in this app's private SharedPreferences under two keys, stored as
            // Base64 strings.
            var prefs = activity.GetSharedPreferences(activity.PackageName, FileCreationMode.Private);
            var encryptedPassword = prefs.GetString("P12EncryptedPassword", null);
            // Migration runs only when an old encrypted password exists and biometrics are enabled
            // in settings. Otherwise the method returns false and leaves the preferences
            // untouched.
            if (encryptedPassword != null && settings.P12UseBiometrics)
            {
                var keyName = "WSM_P12";
                var iv = prefs.GetString("P12Iv", null);
                // The migrated entry uses a fixed key name and is keyed by the current P12Hash, so
                // it is found the same way as entries created by SecurePasswordWithBiometrics.
                BiometricsInfo biometricsInfo = new BiometricsInfo { KeyName = keyName, EncryptedPassword = System.Convert.FromBase64String(encryptedPassword), Iv = System.Convert.FromBase64String(iv) };
                var biometricsInfos = settings.P12BiometricsInfos;
                biometricsInfos.Add(settings.P12Hash, biometricsInfo);
                settings.P12BiometricsInfos = biometricsInfos;
                // The old preference keys are removed after the entry has been written back, so
                // migration does not repeat. Apply commits the edit asynchronously.
                using (var editor = prefs.Edit())
                {
                    editor.Remove("P12EncryptedPassword");
                    editor.Remove("P12Iv");
                    editor.Apply();
                }

                return true;
            }

            return false;
        }

        public int GetStatusBarHeight()
        {
            // Returns a fixed height, whatever the device.
            return 24;
        }

        public void ChangeTheme(OSAppTheme theme)
        {
            // Unspecified follows the system setting, while Light and Dark force a night mode. Any
            // other value leaves the current mode unchanged.
            if (theme == OSAppTheme.Unspecified)
            {
                AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightFollowSystem;
            }
            else if (theme == OSAppTheme.Light)
            {
                AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;
            }
            else if (theme == OSAppTheme.Dark)
            {
                AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightYes;
            }
        }

        public static void RefreshStatusBarColor()
        {
            var window = MainActivity.GetApplicationActivity().Window;
            // The window must draw the system bar backgrounds before SetStatusBarColor has any
            // effect.
            window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            window.SetStatusBarColor(new Android.Graphics.Color(MainActivity.GetApplicationActivity().GetColor(2131099682)));
        }

        private Java.Util.Concurrent.IExecutor GetMainExecutor()
        {
            // Context.MainExecutor exists from API 28, and ContextCompat provides the same
            // main-thread executor on older versions.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
            {
                return MainActivity.GetApplicationActivity().ApplicationContext.MainExecutor;
            }

            return ContextCompat.GetMainExecutor(MainActivity.GetApplicationActivity());
        }
    }

    /// <summary>
    /// Turns the callbacks of a crypto-less BiometricPrompt into a Task&lt;bool&gt;. Success gives
    /// true, the negative button or a user cancel cancels the task, and any other error faults it
    /// with WebSignerException.
    /// </summary>
    public class BiometricsAuthHandler : BiometricPrompt.AuthenticationCallback
    {
        readonly TaskCompletionSource<bool> _taskCompletionSource;
        public BiometricsAuthHandler() : base()
        {
            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        public Task<bool> GetTask()
        {
            return _taskCompletionSource.Task;
        }

        public override void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString)
        {
            base.OnAuthenticationError(errorCode, errString);
            Logger.Error($"Authentication error code {errorCode}, error message: {errString}");
            if (errorCode == BiometricPrompt.ErrorNegativeButton || errorCode == BiometricPrompt.ErrorUserCanceled)
            {
                _taskCompletionSource.TrySetCanceled();
                return;
            }

            // The Try* setters let only the first outcome complete the task; any later callback is
            // ignored.
            _taskCompletionSource.TrySetException(new WebSignerException(errString.ToString()));
        }

        public override void OnAuthenticationFailed()
        {
            base.OnAuthenticationFailed();
            // A rejected attempt is only logged. The prompt stays open for another try, so the
            // task is not completed here.
            Logger.Error("Authentication failed");
        }

        public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result)
        {
            base.OnAuthenticationSucceeded(result);
            Logger.Debug("Authentication succeeded");
            _taskCompletionSource.TrySetResult(true);
        }
    }

    /// <summary>
    /// Turns BiometricPrompt callbacks into a Task&lt;string&gt;. In encrypt mode, success stores
    /// the encrypted password and yields "true"; in decrypt mode, success yields the plaintext.
    /// Cancel and lockout yield null, and other errors fault the task.
    /// </summary>
    public class BiometricsHandler : BiometricPrompt.AuthenticationCallback
    {
        readonly TaskCompletionSource<string> _taskCompletionSource;
        /// <summary>
        /// In encrypt mode this holds the plaintext password to encrypt.
        /// </summary>
        readonly string _password = null;
        readonly bool _encrypt = true;

        public BiometricsHandler(bool encryptOperation, string password = null) : base()
        {
            _taskCompletionSource = new TaskCompletionSource<string>();
            _encrypt = encryptOperation;
            _password = password;
        }

        public Task<string> GetTask()
        {
            return _taskCompletionSource.Task;
        }

        public override void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString)
        {
            base.OnAuthenticationError(errorCode, errString);
            Logger.Error($"Authentication error code {errorCode}, error message: {errString}");
            // A cancel and a lockout both resolve to null, so callers cannot tell them apart from
            // the result alone.
            if (errorCode == BiometricPrompt.ErrorNegativeButton || errorCode == BiometricPrompt.ErrorUserCanceled)
            {
                _taskCompletionSource.TrySetResult(null);
                return;
            }
            else if (errorCode == BiometricPrompt.ErrorLockout || errorCode == BiometricPrompt.ErrorLockoutPermanent)
            {
                _taskCompletionSource.TrySetResult(null);
                return;
            }

            _taskCompletionSource.TrySetException(new WebSignerException(errString.ToString()));
        }

        public override void OnAuthenticationFailed()
        {
            base.OnAuthenticationFailed();
            Logger.Error("Authentication failed");
        }

        public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result)
        {
            base.OnAuthenticationSucceeded(result);
            Logger.Debug("Authentication succeeded");
            // CryptoObject is null when the prompt was authenticated without one. That case faults
            // the task.
            if (result.CryptoObject != null)
            {
                try
                {
                    var settings = AppData.GetInstance().Settings;
                    string hash = settings.P12Hash;
                    var biometricsInfos = settings.P12BiometricsInfos;
                    // The entry is looked up again by the current P12Hash, so the entry prepared
                    // before the prompt must still be in settings.
                    biometricsInfos.TryGetValue(hash, out BiometricsInfo biometricsInfo);

                    if (_encrypt)
                    {
                        // The password is encoded as UTF-8 and encrypted; the GCM output includes
                        // the authentication tag.
                        var encryptedPassword = result.CryptoObject.Cipher.DoFinal(System.Text.Encoding.UTF8.GetBytes(_password));
                        biometricsInfo.EncryptedPassword = encryptedPassword;
                        // Biometric use is switched on only after encryption has succeeded.
                        settings.P12UseBiometrics = true;
                        biometricsInfos[hash] = biometricsInfo;
                        settings.P12BiometricsInfos = biometricsInfos;
                        _taskCompletionSource.TrySetResult("true");
                    }
                    else
                    {
                        var encryptedPassword = biometricsInfo.EncryptedPassword;
                        // DoFinal verifies the GCM tag. A mismatched key, IV or ciphertext throws
                        // a Java exception, which the catch below turns into a faulted task.
                        var password = result.CryptoObject.Cipher.DoFinal(encryptedPassword);
                        if (password != null)
                        {
                            _taskCompletionSource.SetResult(System.Text.Encoding.UTF8.GetString(password));
                        }
                    }
                }
                catch (Java.Lang.Exception e)
                {
                    _taskCompletionSource.SetException(e);
                }
            }
            else
            {
                _taskCompletionSource.SetException(new WebSignerException("Unable to obtain Crypto object"));
            }
        }
    }
}
