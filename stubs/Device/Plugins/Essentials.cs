// Stand-in for Xamarin.Essentials 1.8 (the served package throws on this machine): the file picker
// reads a path from the console, Browser and Launcher record the intent in the device folder,
// DeviceInfo and DeviceDisplay read device.json (keys model, manufacturer, platform, version,
// orientation). Only the members the app calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DeviceHost;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string _name;
        DevicePlatform(string name) { _name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform Create(string devicePlatform) => new DevicePlatform(devicePlatform);
        public bool Equals(DevicePlatform other) => string.Equals(_name, other._name, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is DevicePlatform p && Equals(p);
        public override int GetHashCode() => _name == null ? 0 : _name.GetHashCode();
        public override string ToString() => _name ?? string.Empty;
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public class FilePickerFileType
    {
        /// <summary>The console picker offers every file, so the types are not used.</summary>
        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) { }
    }

    public class PickOptions
    {
        public FilePickerFileType FileTypes { get; set; }
    }

    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; FileName = Path.GetFileName(fullPath); }
        public string FullPath { get; }
        public string FileName { get; }
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class FilePicker
    {
        /// <summary>Asks the console for a path; empty, end of input or a missing file is a cancel (null).</summary>
        public static async Task<FileResult> PickAsync(PickOptions options = null)
        {
            var answer = (await ConsoleScreen.AskAsync("file picker: path of a file (empty = cancel)"))?.Trim();
            if (string.IsNullOrEmpty(answer)) return null;
            var path = Path.GetFullPath(answer);
            if (!File.Exists(path))
            {
                ConsoleScreen.Print("file picker: no such file: " + path);
                return null;
            }
            return new FileResult(path);
        }
    }

    public static class Browser
    {
        public static Task<bool> OpenAsync(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            DeviceFolder.LogIntent(uri.AbsoluteUri);
            // Nothing is opened, so the task is always true; the device folder's log line is the
            // only trace of the call.
            return Task.FromResult(true);
        }
    }

    public static class Launcher
    {
        public static Task<bool> OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) throw new ArgumentNullException(nameof(uri));
            return OpenAsync(new Uri(uri));
        }

        public static Task<bool> OpenAsync(Uri uri) => Browser.OpenAsync(uri);
    }

    public static class DeviceInfo
    {
        public static string Model => DeviceFolder.Setting("model", "Pixel");
        public static string Manufacturer => DeviceFolder.Setting("manufacturer", "Google");
        public static DevicePlatform Platform => DevicePlatform.Create(DeviceFolder.Setting("platform", "Android"));
        public static Version Version
        {
            get
            {
                var s = DeviceFolder.Setting("version", "13.0");
                return Version.TryParse(s, out var v) ? v : new Version(int.TryParse(s, out var major) ? major : 0, 0);
            }
        }
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(DisplayOrientation orientation) { Orientation = orientation; }
        public DisplayOrientation Orientation { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// A setting that names no DisplayOrientation member (letter case is ignored) gives
        /// Portrait, not Unknown.
        /// </summary>
        public static DisplayInfo MainDisplayInfo =>
            new DisplayInfo(Enum.TryParse(DeviceFolder.Setting("orientation", "Portrait"), true, out DisplayOrientation o) ? o : DisplayOrientation.Portrait);
    }
}
