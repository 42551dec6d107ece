using Foundation;

namespace MacHost
{
	[Register ("PermissionToConnectController")]
	partial class PermissionToConnectController
	{
		[Outlet]
		AppKit.NSButton btnDetails { get; set; }

		[Outlet]
		AppKit.NSButton btnNo { get; set; }

		[Outlet]
		AppKit.NSButton btnYes { get; set; }

		[Outlet]
		AppKit.NSTextField txtCountdown { get; set; }

		[Outlet]
		AppKit.NSTextField txtCountdownMessage { get; set; }

		[Outlet]
		AppKit.NSTextField txtUserMessage { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnNo != null) {
				btnNo.Dispose ();
				btnNo = null;
			}

			if (btnYes != null) {
				btnYes.Dispose ();
				btnYes = null;
			}

			if (btnDetails != null) {
				btnDetails.Dispose ();
				btnDetails = null;
			}

			if (txtCountdown != null) {
				txtCountdown.Dispose ();
				txtCountdown = null;
			}

			if (txtCountdownMessage != null) {
				txtCountdownMessage.Dispose ();
				txtCountdownMessage = null;
			}

			if (txtUserMessage != null) {
				txtUserMessage.Dispose ();
				txtUserMessage = null;
			}
		}
	}
}
