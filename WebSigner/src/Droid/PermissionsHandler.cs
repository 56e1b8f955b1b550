using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;

namespace WebSigner.Droid
{
    /// <summary>
    /// Runtime permissions (API 23 and later). A request completes when MainActivity passes the
    /// answer on to OnRequestPermissionsResult.
    /// </summary>
    public static class PermissionsHandler
    {
        static readonly Dictionary<int, TaskCompletionSource<bool>> _pendingRequests = new Dictionary<int, TaskCompletionSource<bool>>();
        static int _nextRequestCode = 1000;

        public static string[] StoragePermissions { get; } = { Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage };

        public static string[] CameraPermissions { get; } = { Manifest.Permission.Camera };

        /// <summary>
        /// True when at least one of the permissions is not granted yet. Below API 23 every permission
        /// is granted at install time.
        /// </summary>
        public static bool NeedsPermissionRequest(Activity activity, string[] permissions)
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                return false;

            return permissions.Any(p => ContextCompat.CheckSelfPermission(activity, p) != Permission.Granted);
        }

        /// <summary>
        /// Asks the user for the permissions. True only when all of them were granted.
        /// </summary>
        public static Task<bool> RequestPermissionsAsync(Activity activity, string[] permissions)
        {
            var tcs = new TaskCompletionSource<bool>();
            int requestCode;
            lock (_pendingRequests)
            {
                requestCode = _nextRequestCode++;
                _pendingRequests[requestCode] = tcs;
            }

            ActivityCompat.RequestPermissions(activity, permissions, requestCode);
            return tcs.Task;
        }

        /// <summary>
        /// Called by MainActivity.OnRequestPermissionsResult. An empty result means the request was
        /// interrupted, which counts as denied.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            TaskCompletionSource<bool> tcs;
            lock (_pendingRequests)
            {
                if (!_pendingRequests.TryGetValue(requestCode, out tcs))
                    return;
                _pendingRequests.Remove(requestCode);
            }

            tcs.TrySetResult(grantResults.Length > 0 && grantResults.All(r => r == Permission.Granted));
        }
    }
}
