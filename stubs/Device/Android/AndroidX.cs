// Stand-in for AndroidX Biometric (BiometricManager, BiometricPrompt) and Core (ContextCompat,
// FileProvider, ActivityCompat). The fingerprint sensor and the permission dialog are the console:
// device.json "Biometrics" (Enrolled|NotEnrolled|NoHardware|Unavailable, default NotEnrolled) says what the
// device has, device.json "GrantedPermissions" (comma-separated) keeps the permissions the user allowed.
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using DeviceHost;
using Java.Util.Concurrent;

namespace AndroidX.Biometric
{
    public class BiometricManager
    {
        public const int BiometricSuccess = 0;
        public const int BiometricErrorHwUnavailable = 1;
        public const int BiometricErrorNoneEnrolled = 11;
        public const int BiometricErrorNoHardware = 12;

        public static class Authenticators
        {
            public const int BiometricStrong = 15;
            public const int BiometricWeak = 255;
        }

        BiometricManager() { }

        public static BiometricManager From(Context context) => new BiometricManager();

        /// <summary>
        /// The authenticators argument is ignored here, so the answer comes from device.json alone;
        /// the real BiometricManager.CanAuthenticate judges the requested authenticator classes
        /// against what the device supports.
        /// </summary>
        public int CanAuthenticate(int authenticators)
        {
            switch (DeviceFolder.Setting("Biometrics", "NotEnrolled"))
            {
                case "Enrolled": return BiometricSuccess;
                case "NoHardware": return BiometricErrorNoHardware;
                case "Unavailable": return BiometricErrorHwUnavailable;
                default: return BiometricErrorNoneEnrolled;
            }
        }
    }

    /// <summary>The system's fingerprint dialog, answered on the console: r = recognised finger,
    /// n = not recognised, c (or end of input) = dismissed, b = negative button. Five unrecognised
    /// fingers in a row lock the sensor for 30 seconds.</summary>
    public class BiometricPrompt : IDisposable
    {
        public const int ErrorHwUnavailable = 1;
        public const int ErrorCanceled = 5;
        public const int ErrorLockout = 7;
        public const int ErrorLockoutPermanent = 9;
        public const int ErrorUserCanceled = 10;
        public const int ErrorNoBiometrics = 11;
        public const int ErrorHwNotPresent = 12;
        public const int ErrorNegativeButton = 13;

        static DateTime _lockedUntil;

        readonly Context _activity;
        readonly IExecutor _executor;
        readonly AuthenticationCallback _callback;
        int _session; // the open dialog's number, 0 when none is open

        public BiometricPrompt(AndroidX.Fragment.App.FragmentActivity activity, IExecutor executor, AuthenticationCallback callback)
        {
            _activity = activity ?? throw new ArgumentNullException(nameof(activity));
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        public void Authenticate(PromptInfo info) => Authenticate(info, null);

        public void Authenticate(PromptInfo info, CryptoObject crypto)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            int session;
            lock (this) session = _session = Math.Abs(_session) + 1;
            var status = BiometricManager.From(_activity).CanAuthenticate(info.AllowedAuthenticators);
            if (status != BiometricManager.BiometricSuccess)
                Error(session, status, status == ErrorNoBiometrics ? "No fingerprints enrolled." : "Biometric hardware unavailable.");
            else if (DateTime.UtcNow < _lockedUntil)
                Error(session, ErrorLockout, "Too many attempts. Try again later.");
            else
                _ = AskAsync(session, info, crypto);
        }

        /// <summary>Dismisses the open dialog; the callback then gets ErrorCanceled, once.</summary>
        public void CancelAuthentication()
        {
            int session;
            lock (this) session = _session;
            if (session > 0) Error(session, ErrorCanceled, "Fingerprint operation canceled.");
        }

        /// <summary>
        /// The body is empty here, whereas the binding's Dispose releases the underlying Java
        /// object.
        /// </summary>
        public void Dispose() { }

        async Task AskAsync(int session, PromptInfo info, CryptoObject crypto)
        {
            var failures = 0;
            while (true)
            {
                var line = await ConsoleScreen.AskAsync($"fingerprint ({info.Title}): r = recognised, n = not recognised, c = cancel");
                if (!IsOpen(session))
                {
                    // The dialog was dismissed meanwhile: the line was meant for whatever comes next.
                    if (line != null) MainLoop.Current?.Post(() => ConsoleScreen.Feed(line));
                    return;
                }
                switch (line?.Trim().ToLowerInvariant() ?? "c")
                {
                    case "r":
                        if (!Close(session)) return;
                        if (crypto?.Cipher != null) crypto.Cipher.Authenticated = true;
                        Post(() => _callback.OnAuthenticationSucceeded(new AuthenticationResult(crypto)));
                        return;
                    case "n":
                        Post(_callback.OnAuthenticationFailed);
                        if (++failures < 5) continue;
                        _lockedUntil = DateTime.UtcNow.AddSeconds(30);
                        Error(session, ErrorLockout, "Too many attempts. Try again later.");
                        return;
                    case "b":
                        Error(session, ErrorNegativeButton, info.NegativeButtonText);
                        return;
                    case "c":
                        Error(session, ErrorUserCanceled, "Fingerprint operation canceled by the user.");
                        return;
                }
            }
        }

        bool IsOpen(int session) { lock (this) return _session == session; }

        bool Close(int session)
        {
            lock (this)
            {
                if (_session != session) return false;
                _session = -session;
                return true;
            }
        }

        void Error(int session, int code, string message)
        {
            if (Close(session)) Post(() => _callback.OnAuthenticationError(code, new Java.Lang.String(message)));
        }

        void Post(Action action) => _executor.Execute(new Java.Lang.Runnable(action));

        public abstract class AuthenticationCallback
        {
            public virtual void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString) { }
            public virtual void OnAuthenticationFailed() { }
            public virtual void OnAuthenticationSucceeded(AuthenticationResult result) { }
        }

        public class AuthenticationResult
        {
            public AuthenticationResult(CryptoObject crypto) { CryptoObject = crypto; }
            public CryptoObject CryptoObject { get; }
        }

        public class CryptoObject
        {
            public CryptoObject(Javax.Crypto.Cipher cipher) { Cipher = cipher; }
            public Javax.Crypto.Cipher Cipher { get; }
        }

        public class PromptInfo
        {
            PromptInfo() { }

            public string Title { get; private set; }
            public string Description { get; private set; }
            public string NegativeButtonText { get; private set; }
            public int AllowedAuthenticators { get; private set; } = BiometricManager.Authenticators.BiometricWeak;

            public class Builder
            {
                readonly PromptInfo _info = new PromptInfo();
                public Builder SetTitle(string title) { _info.Title = title; return this; }
                public Builder SetDescription(string description) { _info.Description = description; return this; }
                public Builder SetNegativeButtonText(string text) { _info.NegativeButtonText = text; return this; }
                public Builder SetAllowedAuthenticators(int authenticators) { _info.AllowedAuthenticators = authenticators; return this; }

                public PromptInfo Build()
                {
                    if (string.IsNullOrEmpty(_info.Title)) throw new Java.Lang.IllegalArgumentException("Title must be set and non-empty.");
                    if (string.IsNullOrEmpty(_info.NegativeButtonText)) throw new Java.Lang.IllegalArgumentException("Negative text must be set and non-empty.");
                    return _info;
                }
            }
        }
    }
}

namespace AndroidX.Core.Content
{
    public class ContextCompat
    {
        public static IExecutor GetMainExecutor(Context context) => MainThreadExecutor.Instance;

        /// <summary>
        /// Below API 23 this stub counts every permission as granted, whether or not it is
        /// declared; on such Android versions only permissions declared in the manifest are granted
        /// at install.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) =>
            (int)Build.VERSION.SdkInt < (int)BuildVersionCodes.M || AndroidX.Core.App.ActivityCompat.Granted().Contains(permission)
                ? Permission.Granted : Permission.Denied;
    }

    public class FileProvider
    {
        /// <summary>content://&lt;authority&gt;/&lt;file name&gt;; the uri keeps the file's path for the log.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // Only the file name goes into the path and the file's location is not checked, unlike
            // the real FileProvider, which maps the file through its configured path roots and
            // throws IllegalArgumentException for a file outside them.
            var uri = Android.Net.Uri.Parse($"content://{authority}/{Uri.EscapeDataString(file.Name)}");
            uri.LocalPath = file.AbsolutePath;
            return uri;
        }
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat
    {
        internal static string[] Granted() =>
            DeviceFolder.Setting("GrantedPermissions", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>Asks the console "allow &lt;permission&gt;? y/n" for each permission not yet granted, keeps the
        /// ones allowed, then calls activity.OnRequestPermissionsResult on the main loop.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => _ = RequestAsync(activity, permissions, requestCode);

        static async Task RequestAsync(Activity activity, string[] permissions, int requestCode)
        {
            var results = new Permission[permissions.Length];
            for (var i = 0; i < permissions.Length; i++)
            {
                results[i] = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(activity, permissions[i]);
                if (results[i] == Permission.Granted) continue;
                var answer = await ConsoleScreen.AskAsync($"allow {permissions[i]}? y/n");
                if (answer?.Trim().ToLowerInvariant() != "y") continue;
                results[i] = Permission.Granted;
                DeviceFolder.SetSetting("GrantedPermissions", string.Join(",", Granted().Append(permissions[i]).Distinct()));
            }
            void Deliver() => activity.OnRequestPermissionsResult(requestCode, permissions, results);
            if (MainLoop.Current == null) Deliver();
            else MainLoop.Current.Post(Deliver);
        }
    }
}
