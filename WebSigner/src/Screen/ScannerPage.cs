/*
 * Full-screen QR scanner page that raises OnScanResult with the first decoded code. The camera
 * view and a text overlay share one grid cell. The scan handler stops analysis and sets a flag, so
 * later frames are dropped. OnAppearing and OnDisappearing start and stop the camera and analysis
 * as the page shows and hides. The flag is never cleared here, so after one delivery a reappearing
 * page keeps scanning but raises no further results.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using WebSigner.Interfaces;
using WebSigner.View;

namespace WebSigner.Screen
{
    public class ScannerPage : DefaultContentPage
    {
        private readonly ZXingScannerView _zxing;
        private readonly Grid _scannerGrid;

        public event ScanResult OnScanResult;

        public delegate void ScanResult(ZXing.Result result);

        public ScannerPage(string title, string topMessage)
        {
            Title = title;
            BackgroundColor = AppStyles.CommonDarkBackgroundColor;

            var scanOverlay = new ScannerOverlay { TopText = topMessage, AutomationId = "zxingScannerOverlay" };

            _zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Options = new MobileBarcodeScanningOptions
                {
                    PossibleFormats = new List<ZXing.BarcodeFormat>{ ZXing.BarcodeFormat.QR_CODE },
                    DelayBetweenAnalyzingFrames = 5,
                    DelayBetweenContinuousScans = 5,
                    CameraResolutionSelector = DependencyService.Get<IZXingHelper>().SelectLowestResolutionMatchingDisplayAspectRatio,
                    AutoRotate = false
                },
                AutomationId = "zxingScannerView",
                IsScanning = true
            };

            _zxing.OnScanResult += OnScanResultHandler;

            _scannerGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0
            };

            _scannerGrid.Children.Add(_zxing, 0, 0);
            // Added after the scanner in the same cell (0,0), so the overlay draws on top of the
            // camera preview.
            _scannerGrid.Children.Add(scanOverlay, 0, 0);

            Content = _scannerGrid;
        }

        /// <summary>
        /// Set once a result has been delivered; it does not track whether the
        /// camera is running.
        /// </summary>
        bool _resultDelivered = false;

        private void OnScanResultHandler(ZXing.Result result)
        {
            // Frames already queued can still report after IsAnalyzing is set false, so this guard
            // keeps subscribers to a single result.
            if (_resultDelivered)
                return;

            Logger.Info("On scan result triggered");

            _zxing.IsAnalyzing = false;

            _resultDelivered = true;

            OnScanResult?.Invoke(result);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            _zxing.IsScanning = true;
            _zxing.IsAnalyzing = true;
        }

        protected override void OnDisappearing()
        {
            // Analysis stops before the camera, and base runs last, mirroring OnAppearing.
            _zxing.IsAnalyzing = false;
            _zxing.IsScanning = false;

            base.OnDisappearing();
        }
    }
}
