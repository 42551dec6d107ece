using System;

using Foundation;
using AppKit;

namespace MacHost
{
	public partial class GatewayCertificate : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public GatewayCertificate (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public GatewayCertificate (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		private void Initialize () { }

		#endregion
	}
}
