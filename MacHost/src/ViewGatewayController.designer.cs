using Foundation;
using AppKit;

namespace MacHost
{
	[Register ("ViewGatewayController")]
	public partial class ViewGatewayController : NSWindowController
	{
		[Outlet]
		NSButton btnOk { get; set; }

		[Outlet]
		NSTableView tblGatewayInfo { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (tblGatewayInfo != null) {
				tblGatewayInfo.Dispose ();
				tblGatewayInfo = null;
			}

			if (btnOk != null) {
				btnOk.Dispose ();
				btnOk = null;
			}
		}
	}
}
