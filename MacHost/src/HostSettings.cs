using System;
using Foundation;
using AppKit;

namespace MacHost
{
	/// <summary>
	/// Window class for the preferences window. BeforeOrderFront is raised each time the window
	/// is about to come up, so the controller can load its fields first.
	/// </summary>
	[Register ("HostSettings")]
	public class HostSettings : NSWindow
	{
		public HostSettings (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public HostSettings (NSCoder coder) : base (coder)
		{
		}

		public event EventHandler BeforeOrderFront;

		public override void MakeKeyAndOrderFront (NSObject sender)
		{
			BeforeOrderFront?.Invoke (this, EventArgs.Empty);
			base.MakeKeyAndOrderFront (sender);
		}

		public override void OrderFront (NSObject sender)
		{
			BeforeOrderFront?.Invoke (this, EventArgs.Empty);
			base.OrderFront (sender);
		}
	}
}
