using System;
using Foundation;
using AppKit;

namespace MacHost
{
	/// <summary>
	/// Window class for the gateway details dialog. It is cast by ViewGatewayController.Window.
	/// </summary>
	[Register ("ViewGateway")]
	public class ViewGateway : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public ViewGateway (IntPtr handle) : base (handle)
		{
			// Initialize is empty for both construction paths.
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ViewGateway (NSCoder coder) : base (coder)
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
