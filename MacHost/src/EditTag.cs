using System;
using Foundation;
using AppKit;

namespace MacHost
{
	/// <summary>
	/// Window class for the tag editor. It is cast by EditTagController.Window.
	/// </summary>
	[Register ("EditTag")]
	public class EditTag : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public EditTag (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public EditTag (NSCoder coder) : base (coder)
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
