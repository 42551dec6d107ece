// WARNING
//
// This file has been generated automatically by Xamarin Studio from the outlets and
// actions declared in your storyboard file.
// Manual changes to this file will not be maintained.
//
using Foundation;
using System.CodeDom.Compiler;

namespace MacHost
{
    [Register ("AppUpdateController")]
    partial class AppUpdateController
    {
        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator progressUpdate { get; set; }

        [Outlet]
        AppKit.NSTextField txtUpdate { get; set; }

        void ReleaseDesignerOutlets ()
        {
            if (btnCancel != null) {
                btnCancel.Dispose ();
                btnCancel = null;
            }

            if (progressUpdate != null) {
                progressUpdate.Dispose ();
                progressUpdate = null;
            }

            if (txtUpdate != null) {
                txtUpdate.Dispose ();
                txtUpdate = null;
            }
        }
    }
}
