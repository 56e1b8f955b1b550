// Stand-in for Mono.Android's Context, Activity, Application and Bundle, and AndroidX's FragmentActivity,
// AppCompatActivity and AppCompatDelegate: the one app context of the device on this machine.
using System;
using System.IO;
using DeviceHost;

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Content
{
    public partial class Context
    {
        public virtual string PackageName => DeviceFolder.PackageName;
        public virtual Context ApplicationContext => this;
        public virtual Context BaseContext => this;
        public virtual Android.Content.PM.PackageManager PackageManager => Android.Content.PM.PackageManager.Instance;
        public virtual Java.Util.Concurrent.IExecutor MainExecutor => Java.Util.Concurrent.MainThreadExecutor.Instance;

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferencesFile.Open(name);

        /// <summary>The app's folder on external storage: <device>/external[/type], made on first use.</summary>
        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var dir = type == null ? DeviceFolder.External : Path.Combine(DeviceFolder.External, type);
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }

        /// <summary>Hands the intent to the activity that resolves it: here, the device's log of started activities.</summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.ResolveActivity(PackageManager) == null)
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            DeviceFolder.LogIntent(intent.Describe());
        }

        /// <summary>A color resource. The app's resource table is not on this machine: device.json
        /// "Color.&lt;id&gt;" ("#RRGGBB" or "#AARRGGBB") supplies it, else Resources.NotFoundException as on Android.</summary>
        public int GetColor(int id)
        {
            var hex = DeviceFolder.Setting("Color." + id);
            if (hex == null) throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{id:x}");
            var argb = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return (int)(hex.Length <= 7 ? argb | 0xFF000000 : argb);
        }
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.App
{
    public partial class Activity : Android.Content.Context
    {
        public Activity()
        {
            if (Application.Context == null) Application.Context = this;
        }

        public Android.Content.Intent Intent { get; set; }
        public virtual Android.Views.Window Window { get; } = new Android.Views.Window();

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }

        /// <summary>What the device calls to start the activity.</summary>
        public void PerformCreate(Android.OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>Called on the main thread with the answers to ActivityCompat.RequestPermissions.</summary>
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
    }

    public partial class Application
    {
        public static Android.Content.Context Context { get; internal set; }
    }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Android.App.Activity { }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }

    public class AppCompatDelegate
    {
        public const int ModeNightFollowSystem = -1;
        public const int ModeNightNo = 1;
        public const int ModeNightYes = 2;

        public static int DefaultNightMode { get; set; } = ModeNightFollowSystem;
    }
}
