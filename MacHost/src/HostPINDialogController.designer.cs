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
    [Register ("HostPINDialogController")]
    partial class HostPINDialogController
    {
        [Outlet]
        AppKit.NSTextField txtHostPIN { get; set; }

        void ReleaseDesignerOutlets ()
        {
            if (txtHostPIN != null) {
                txtHostPIN.Dispose ();
                txtHostPIN = null;
            }
        }
    }
}
