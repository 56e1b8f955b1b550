using System.Collections.Generic;
using ZXing.Mobile;

namespace WebSigner.Interfaces
{
    /// <summary>
    /// Platform helper of the QR scanner, taken from the DependencyService.
    /// </summary>
    public interface IZXingHelper
    {
        CameraResolution SelectLowestResolutionMatchingDisplayAspectRatio(List<CameraResolution> availableResolutions);
    }
}
