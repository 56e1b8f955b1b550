/*
 * Picks the QR scanner's preview resolution by sorting resolutions by pixel count and taking the
 * first whose long-to-short side ratio is close to the screen's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebSigner.Interfaces;
using Xamarin.Forms;
using ZXing.Mobile;

namespace WebSigner.Droid
{
    public class ZXingHelperAndroid : IZXingHelper
    {
        /// <summary>
        /// The smallest camera resolution with the display's aspect ratio, else the smallest one.
        /// </summary>
        public CameraResolution SelectLowestResolutionMatchingDisplayAspectRatio(List<CameraResolution> availableResolutions)
        {
            if (availableResolutions == null || availableResolutions.Count == 0)
            {
                return null;
            }
            var screen = Device.Info.PixelScreenSize;
            // Long side over short side, so portrait and landscape give the same ratio; for
            // example, 2340x1080 gives about 2.17.
            var aspectRatio = Math.Max(screen.Width, screen.Height) / Math.Min(screen.Width, screen.Height);
            var bySize = availableResolutions.OrderBy(r => r.Width * r.Height).ToList();
            // A ratio matches within 0.1: 1280x720 gives about 1.78 and misses 2.17. Without a
            // match, bySize[0] is the smallest, and the empty-list check above keeps that index
            // valid.
            return bySize.FirstOrDefault(r => Math.Abs((double)Math.Max(r.Width, r.Height) / Math.Min(r.Width, r.Height) - aspectRatio) < 0.1)
                ?? bySize[0];
        }
    }
}
