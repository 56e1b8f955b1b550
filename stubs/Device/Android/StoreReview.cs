// Stand-in for Plugin.StoreReview: opening the store page starts a market:// intent, which goes to the
// device's log of started activities.
using DeviceHost;
using Plugin.StoreReview.Abstractions;

namespace Plugin.StoreReview.Abstractions
{
    public interface IStoreReview
    {
        void OpenStoreReviewPage(string appId);
    }
}

namespace Plugin.StoreReview
{
    public static class CrossStoreReview
    {
        public static IStoreReview Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation : IStoreReview
    {
        public void OpenStoreReviewPage(string appId) => DeviceFolder.LogIntent("market://details?id=" + appId);
    }
}
