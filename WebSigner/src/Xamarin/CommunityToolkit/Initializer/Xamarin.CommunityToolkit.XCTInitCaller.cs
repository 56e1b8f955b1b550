/*
 * Exposes CallInit, which runs Helpers.XCT.Init; Preserve keeps its members from linker removal.
 */
using Android.Runtime;

namespace Xamarin.CommunityToolkit.Initializer
{
	[Preserve(AllMembers = true)]
	internal sealed class XCTInitCaller
	{
        public void CallInit()
        {
			Helpers.XCT.Init();
		}
	}
}
