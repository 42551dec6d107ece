using Foundation;

namespace MacHost
{
	[Register ("GatewayErrorController")]
	partial class GatewayErrorController
	{
		[Outlet]
		AppKit.NSButton btnAcceptCert { get; set; }

		[Outlet]
		AppKit.NSButton btnClose { get; set; }

		[Outlet]
		AppKit.NSButton btnCopyToClipboard { get; set; }

		[Outlet]
		AppKit.NSButton btnEditHostSettings { get; set; }

		[Outlet]
		AppKit.NSButton btnErrorBack { get; set; }

		[Outlet]
		AppKit.NSButton btnErrorForward { get; set; }

		[Outlet]
		AppKit.NSTextField txtErrorMessage { get; set; }

		[Outlet]
		AppKit.NSTextField txtErrorNumbering { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnAcceptCert != null) {
				btnAcceptCert.Dispose ();
				btnAcceptCert = null;
			}

			if (btnEditHostSettings != null) {
				btnEditHostSettings.Dispose ();
				btnEditHostSettings = null;
			}

			if (btnCopyToClipboard != null) {
				btnCopyToClipboard.Dispose ();
				btnCopyToClipboard = null;
			}

			if (btnErrorBack != null) {
				btnErrorBack.Dispose ();
				btnErrorBack = null;
			}

			if (btnErrorForward != null) {
				btnErrorForward.Dispose ();
				btnErrorForward = null;
			}

			if (btnClose != null) {
				btnClose.Dispose ();
				btnClose = null;
			}

			if (txtErrorNumbering != null) {
				txtErrorNumbering.Dispose ();
				txtErrorNumbering = null;
			}

			if (txtErrorMessage != null) {
				txtErrorMessage.Dispose ();
				txtErrorMessage = null;
			}
		}
	}
}
