/*
 * NSWindow subclass that AppKit creates from an interface file, by native handle or by decoding;
 * it adds no behaviour.
 */
using System;

using Foundation;
using AppKit;

namespace MacHost
{
  public partial class AppUpdate : NSWindow
  {
    public AppUpdate (IntPtr handle) : base (handle)
    {
    }

    [Export ("initWithCoder:")]
    public AppUpdate (NSCoder coder) : base (coder)
    {
    }

    public override void AwakeFromNib ()
    {
      base.AwakeFromNib ();
    }
  }
}
