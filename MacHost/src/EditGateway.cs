using System;
using Foundation;
using AppKit;

namespace MacHost
{
	/// <summary>
	/// Window class for the gateway editor. The controller's Window property casts to this type.
	/// </summary>
	[Register ("EditGateway")]
	public class EditGateway : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public EditGateway (IntPtr handle) : base (handle)
		{
			// Both native construction paths share the empty Initialize.
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public EditGateway (NSCoder coder) : base (coder)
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
