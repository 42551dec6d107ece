using System;
using Foundation;
using AppKit;

namespace MacHost
{
	/// <summary>
	/// Window class for the connection permission prompt, registered for the XIB.
	/// </summary>
	[Register ("PermissionToConnect")]
	public class PermissionToConnect : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public PermissionToConnect (IntPtr handle) : base (handle)
		{
			// Initialize is empty for both construction paths.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public PermissionToConnect (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}
		
		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
