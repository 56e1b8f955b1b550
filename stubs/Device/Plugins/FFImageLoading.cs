// Stand-in for FFImageLoading (Xamarin.FFImageLoading.Forms): CachedImage is a plain Forms Image
// (the console screen draws no pixels), and there is no image cache to clear.
using System.Threading.Tasks;

namespace FFImageLoading.Cache
{
    public enum CacheType { Memory, Disk, All }
}

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();

        /// <summary>Nothing is cached on this machine, so there is nothing to invalidate.</summary>
        public Task InvalidateCacheAsync(Cache.CacheType cacheType) => Task.CompletedTask;
    }
}

namespace FFImageLoading.Forms
{
    public class CachedImage : Xamarin.Forms.Image { }
}
