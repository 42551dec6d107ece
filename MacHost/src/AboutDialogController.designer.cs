using Foundation;

namespace MacHost
{
	[Register ("AboutDialogController")]
	partial class AboutDialogController
	{
		[Outlet]
		AppKit.NSTextField txtMessage { get; set; }

		[Outlet]
		AppKit.NSTextField txtVersion { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (txtVersion != null) {
				txtVersion.Dispose ();
				txtVersion = null;
			}

			if (txtMessage != null) {
				txtMessage.Dispose ();
				txtMessage = null;
			}
		}
	}
}
