// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms 2.x: the scanner view's camera is the
// console. While IsScanning and IsAnalyzing are both true it offers the resolutions to
// Options.CameraResolutionSelector once, then asks for the path of a picture (PNG or JPEG), decodes
// it with the served ZXing.Net and raises OnScanResult from a worker thread, as a device does.
// A picture without a code (or a missing file) asks again; an empty answer or end of input stops
// asking. An answer that comes after scanning stopped is ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DeviceHost;
using StbImageSharp;
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public delegate CameraResolution CameraResolutionSelectorDelegate(List<CameraResolution> availableResolutions);

    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
        public int DelayBetweenAnalyzingFrames { get; set; } = 150;
        public int DelayBetweenContinuousScans { get; set; } = 1000;
        public CameraResolutionSelectorDelegate CameraResolutionSelector { get; set; }
        public bool? AutoRotate { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : Xamarin.Forms.View
    {
        public delegate void ScanResultDelegate(Result result);
        public event ScanResultDelegate OnScanResult;

        public static readonly BindableProperty OptionsProperty = BindableProperty.Create(nameof(Options), typeof(MobileBarcodeScanningOptions), typeof(ZXingScannerView));
        public static readonly BindableProperty IsScanningProperty = BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false,
            propertyChanged: (b, o, n) => ((ZXingScannerView)b).CameraState());
        public static readonly BindableProperty IsAnalyzingProperty = BindableProperty.Create(nameof(IsAnalyzing), typeof(bool), typeof(ZXingScannerView), true,
            propertyChanged: (b, o, n) => ((ZXingScannerView)b).CameraState());

        public MobileBarcodeScanningOptions Options { get => (MobileBarcodeScanningOptions)GetValue(OptionsProperty); set => SetValue(OptionsProperty, value); }
        public bool IsScanning { get => (bool)GetValue(IsScanningProperty); set => SetValue(IsScanningProperty, value); }
        public bool IsAnalyzing { get => (bool)GetValue(IsAnalyzingProperty); set => SetValue(IsAnalyzingProperty, value); }
        public Result Result { get; private set; }

        public void RaiseScanResult(Result result)
        {
            Result = result;
            OnScanResult?.Invoke(result);
        }

        readonly object _lock = new object();
        bool _running;
        int _session;
        Task<string> _question; // still open: a new session takes its answer instead of asking again

        void CameraState()
        {
            int session;
            lock (_lock)
            {
                var run = IsScanning && IsAnalyzing;
                if (run == _running) return;
                _running = run;
                session = ++_session;
                if (!run) return;
            }
            // The camera opens once the UI thread is idle, as after the page is drawn (a page
            // constructor sets IsScanning before it subscribes to OnScanResult).
            var loop = MainLoop.Current;
            if (loop == null || !loop.IsRunning) { Camera(session); return; }
            // Should the loop not go idle soon (work keeps coming), the camera opens anyway.
            var opened = 0;
            Action open = null;
            open = () => { loop.Idle -= open; if (Interlocked.Exchange(ref opened, 1) == 0) Camera(session); };
            loop.Idle += open;
            loop.Post(() => { });
            Task.Delay(500).ContinueWith(_ => loop.Post(open));
        }

        bool Current(int session) { lock (_lock) return _running && _session == session; }

        async void Camera(int session)
        {
            if (!Current(session)) return;
            Options?.CameraResolutionSelector?.Invoke(new List<CameraResolution>
            {
                new CameraResolution { Width = 640, Height = 480 },
                new CameraResolution { Width = 1280, Height = 720 },
                new CameraResolution { Width = 1920, Height = 1080 },
            });
            while (Current(session))
            {
                Task<string> question;
                lock (_lock) question = _question ??= ConsoleScreen.AskAsync("camera: path of a picture (empty = none)");
                // Answered from the input: the rest runs on a worker thread.
                var answer = await question.ConfigureAwait(false);
                lock (_lock) if (_question == question) _question = null;
                if (!Current(session) || string.IsNullOrWhiteSpace(answer)) return;
                var result = Decode(answer.Trim());
                if (result != null && Current(session)) RaiseScanResult(result);
            }
        }

        Result Decode(string answer)
        {
            var path = Path.GetFullPath(answer);
            if (!File.Exists(path))
            {
                ConsoleScreen.Print("camera: no such file: " + path);
                return null;
            }
            ImageResult image;
            try { image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha); }
            catch (Exception e)
            {
                ConsoleScreen.Print("camera: not a picture: " + e.Message);
                return null;
            }
            var formats = Options?.PossibleFormats;
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = Options?.AutoRotate ?? false,
                Options = new DecodingOptions { PossibleFormats = formats != null && formats.Count > 0 ? formats : null, TryHarder = true }
            };
            var result = reader.Decode(new RGBLuminanceSource(image.Data, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32));
            if (result == null) ConsoleScreen.Print("camera: no code found");
            return result;
        }
    }
}
