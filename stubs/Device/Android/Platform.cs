// Stand-in for the small parts of Mono.Android that the app names: Android.Manifest, Build and
// Environment (Android.OS), Color, Settings, Preserve/ResourceIdManager (Android.Runtime), Log, Window and
// Toast. The SDK level comes from device.json "SdkInt" (default 33); logcat is standard error.
using System;
using DeviceHost;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28, Q = 29, R = 30,
        S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34,
    }

    public class Build
    {
        public class VERSION
        {
            /// <summary>
            /// Reread on each access, so it can change while the app runs, unlike Android's fixed
            /// value; a setting that is not a number makes int.Parse throw.
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)int.Parse(DeviceFolder.Setting("SdkInt", "33"));
        }
    }

    public class Environment
    {
        public static string DirectoryDownloads => "Download";
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int _argb;
        public Color(int argb) { _argb = argb; }
        public int ToArgb() => _argb;
        public override string ToString() => "#" + _argb.ToString("X8");
    }
}

namespace Android.Provider
{
    public class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Does nothing in this stub; Mono.Android's version updates the app's resource ids.
        /// </summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write("D", tag, msg);
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            var line = $"{level}/{tag}: {msg}";
            Console.Error.WriteLine(line);
            // Returns the character count of this line rather than the number of bytes Android's
            // Log reports as written.
            return line.Length;
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        DrawsSystemBarBackgrounds = int.MinValue,
    }

    /// <summary>The activity's window; it records what the app sets on it.</summary>
    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public Android.Graphics.Color? StatusBarColor { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>A toast shows on the console screen.</summary>
    public class Toast
    {
        readonly string _text;
        Toast(string text) { _text = text; }
        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => ConsoleScreen.Print("toast: " + _text);
    }
}
