// Stand-in for the Xamarin.Forms Android platform's start-up (Xamarin.Forms.Forms.Init) and its
// platform services: the UI thread is the host's main loop, sizes and fonts are Android's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DeviceHost;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Both arguments are ignored in this stub, while Xamarin.Forms on Android keeps the
        /// activity as the context for its platform services.
        /// </summary>
        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
            Device.PlatformServices = new HeadlessPlatformServices();
            Device.Info = new HeadlessDeviceInfo();
            // The idiom is always Phone here, where Android picks Phone, Tablet or TV from the
            // device.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResources>();
            DependencyService.Register<IDeserializer, HeadlessDeserializer>();
            IsInitialized = true;
        }
    }
}

namespace DeviceHost
{
    using Xamarin.Forms;

    public sealed class HeadlessPlatformServices : IPlatformServices
    {
        static OSAppTheme _systemTheme = OSAppTheme.Light;
        static readonly HashSet<Timer> Timers = new HashSet<Timer>();
        static readonly HttpClient Http = new HttpClient();

        /// <summary>The phone's dark-mode setting; a change is announced to the app as on Android.</summary>
        public static OSAppTheme SystemTheme
        {
            get => _systemTheme;
            set
            {
                if (_systemTheme == value) return;
                _systemTheme = value;
                var app = Application.Current;
                if (app != null) Device.BeginInvokeOnMainThread(() => app.TriggerThemeChanged(new AppThemeChangedEventArgs(value)));
            }
        }

        public bool IsInvokeRequired => MainLoop.Current != null && Thread.CurrentThread != MainLoop.Current.Thread;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => _systemTheme;

        public void BeginInvokeOnMainThread(Action action)
        {
            var loop = MainLoop.Current;
            if (loop == null) action(); else loop.Post(action);
        }

        public Ticker CreateTicker() => new HeadlessTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);
        /// <summary>
        /// Isolated storage is not available in this stub and throws, while Android returns a store
        /// for the application.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("isolated storage");
        /// <summary>
        /// A URI is only logged to the device folder and the console here, where Android starts a
        /// view intent for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => DeviceFolder.LogIntent(uri.ToString());
        public void QuitApplication() => MainLoop.Current?.Quit();

        // Android's text appearances (DeviceDefault 14/18/22 sp) and its named sizes.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Default => typeof(Button).IsAssignableFrom(targetElementType) || typeof(Label).IsAssignableFrom(targetElementType) ? 14 : 18,
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 18, NamedSize.Large => 22, NamedSize.Body => 16,
            NamedSize.Caption => 12, NamedSize.Header => 14, NamedSize.Subtitle => 16, NamedSize.Title => 24,
            _ => throw new ArgumentOutOfRangeException(nameof(size))
        };

        /// <summary>A measure as a native text view would give: characters of the font size, wrapped to the width.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Sizes are estimated from the text and font size, not measured by a native view as on
            // Android.
            string text = view switch { Label l => l.Text ?? l.FormattedText?.ToString(), Button b => b.Text, Entry e => e.Text ?? e.Placeholder, _ => null };
            double font = view is IFontElement f ? f.FontSize : 14;
            if (text == null) return new SizeRequest(new Size(view is Switch ? 48 : 40, 40));
            double w = Math.Max(1, text.Length) * font * 0.55, lines = 1;
            if (!double.IsInfinity(widthConstraint) && w > widthConstraint && widthConstraint > 0) { lines = Math.Ceiling(w / widthConstraint); w = widthConstraint; }
            return new SizeRequest(new Size(w, lines * font * 1.2 + (view is Label ? 0 : 24)));
        }

        // Android's Device.StartTimer re-posts after each run on the UI thread until the callback says stop.
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                bool again = false;
                try { again = callback(); }
                finally
                {
                    if (again) timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else { lock (Timers) Timers.Remove(timer); timer.Dispose(); }
                }
            }));
            lock (Timers) Timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Animation frames every 16 ms on the UI thread.</summary>
    public sealed class HeadlessTicker : Ticker
    {
        Timer _timer;
        protected override void EnableTimer() => _timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer() { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>A 1080x2340 phone at density 3, portrait.</summary>
    public sealed class HeadlessDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 2340);
        public override Size ScaledScreenSize => new Size(360, 780);
        public override double ScalingFactor => 3;
    }

    public sealed class HeadlessSystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// The dictionary is empty in this stub, while Android's provider fills it with the
        /// Device.Styles text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Application.Properties, kept in the app's files folder as Android keeps them.</summary>
    public sealed class HeadlessDeserializer : IDeserializer
    {
        static string PropertiesFile => Path.Combine(DeviceFolder.Files, "PropertyStore.forms");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> result = new Dictionary<string, object>();
            if (File.Exists(PropertiesFile))
                foreach (var p in JsonDocument.Parse(File.ReadAllText(PropertiesFile)).RootElement.EnumerateObject())
                    result[p.Name] = p.Value.ValueKind switch
                    {
                        JsonValueKind.String => p.Value.GetString(), JsonValueKind.Number => p.Value.GetDouble(),
                        JsonValueKind.True => true, JsonValueKind.False => false, _ => null
                    };
            return Task.FromResult(result);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(PropertiesFile, JsonSerializer.Serialize(properties));
            return Task.CompletedTask;
        }
    }
}
