/*
 * NSWindow subclass built by AppKit from an interface file through either constructor; it adds no
 * behaviour of its own.
 */
using System;

using Foundation;
using AppKit;

namespace MacHost
{
  public partial class HostPINDialog : NSWindow
  {
    public HostPINDialog (IntPtr handle) : base (handle)
    {
    }

    [Export ("initWithCoder:")]
    public HostPINDialog (NSCoder coder) : base (coder)
    {
    }

    public override void AwakeFromNib ()
    {
      base.AwakeFromNib ();
    }
  }
}
