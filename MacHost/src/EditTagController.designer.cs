using Foundation;
using AppKit;

namespace MacHost
{
	[Register ("EditTagController")]
	public partial class EditTagController
	{
		[Outlet]
		NSButton btnCancel { get; set; }

		[Outlet]
		NSButton btnOk { get; set; }

		[Outlet]
		NSTextFieldExtended txtName { get; set; }

		[Outlet]
		NSTextFieldExtended txtValue { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (txtName != null) {
				txtName.Dispose ();
				txtName = null;
			}

			if (txtValue != null) {
				txtValue.Dispose ();
				txtValue = null;
			}

			if (btnOk != null) {
				btnOk.Dispose ();
				btnOk = null;
			}

			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}
		}
	}
}
