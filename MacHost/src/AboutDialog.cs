using System;
using Foundation;
using AppKit;

namespace MacHost
{
	public partial class AboutDialog : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public AboutDialog (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AboutDialog (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		private void Initialize () { }

		#endregion
	}
}
