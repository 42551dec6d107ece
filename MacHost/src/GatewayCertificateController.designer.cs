using Foundation;

namespace MacHost
{
	[Register ("GatewayCertificateController")]
	partial class GatewayCertificateController
	{
		[Outlet]
		AppKit.NSButtonCell btnAcceptAny { get; set; }

		[Outlet]
		AppKit.NSButtonCell btnAcceptThis { get; set; }

		[Outlet]
		AppKit.NSButton btnCancel { get; set; }

		[Outlet]
		AppKit.NSButton btnOk { get; set; }

		[Outlet]
		AppKit.NSButtonCell btnReject { get; set; }

		[Outlet]
		AppKit.NSTextField txtErrorMessage { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnAcceptAny != null) {
				btnAcceptAny.Dispose ();
				btnAcceptAny = null;
			}

			if (btnAcceptThis != null) {
				btnAcceptThis.Dispose ();
				btnAcceptThis = null;
			}

			if (btnOk != null) {
				btnOk.Dispose ();
				btnOk = null;
			}

			if (btnReject != null) {
				btnReject.Dispose ();
				btnReject = null;
			}

			if (txtErrorMessage != null) {
				txtErrorMessage.Dispose ();
				txtErrorMessage = null;
			}

			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}
		}
	}
}
