using Foundation;
using AppKit;

namespace MacHost
{
	[Register ("EditGatewayController")]
	public partial class EditGatewayController : NSWindowController
	{
		[Outlet]
		NSButton btnCancel { get; set; }

		[Outlet]
		NSButton btnOk { get; set; }

		[Outlet]
		NSComboBox comboPort { get; set; }

		[Outlet]
		NSComboBox comboProtocol { get; set; }

		[Outlet]
		NSTextFieldExtended txtStationSpecifier { get; set; }

		[Outlet]
		NSTextField txtTestingLabel { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}

			if (btnOk != null) {
				btnOk.Dispose ();
				btnOk = null;
			}

			if (comboPort != null) {
				comboPort.Dispose ();
				comboPort = null;
			}

			if (comboProtocol != null) {
				comboProtocol.Dispose ();
				comboProtocol = null;
			}

			if (txtStationSpecifier != null) {
				txtStationSpecifier.Dispose ();
				txtStationSpecifier = null;
			}

			if (txtTestingLabel != null) {
				txtTestingLabel.Dispose ();
				txtTestingLabel = null;
			}
		}
	}
}
