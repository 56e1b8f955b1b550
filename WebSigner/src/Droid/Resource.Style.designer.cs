#pragma warning disable 1591

namespace WebSigner.Droid {
	public partial class Resource {
		
		public partial class Style {
			
			// aapt:style/MyAlertDialogStyle
			public const int MyAlertDialogStyle = 2131820551;
			
			static Style() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
