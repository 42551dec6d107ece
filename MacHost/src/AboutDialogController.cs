using System;

using Foundation;
using CoreGraphics;

namespace MacHost
{
	public partial class AboutDialogController : AppKit.NSWindowController
	{
		private bool showMessage;

		#region Constructors
		
		// Called when created from unmanaged code
		public AboutDialogController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AboutDialogController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public AboutDialogController () : base ("AboutDialog")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()	{ }
		
		#endregion

		public override void AwakeFromNib ()
		{
			Window.Center();
			// Shows the bundle's short version string from Info.plist.
			txtVersion.StringValue = "Version " + ((NSString)NSBundle.MainBundle.InfoDictionary ["CFBundleShortVersionString"]);
		}

		public new AboutDialog Window
		{
			get { return (AboutDialog)base.Window; }
		}

		/// <summary>
		/// Requires the nib to be loaded, because it touches txtMessage and Window.
		/// </summary>
		public bool ShowMessage
		{
			get { return showMessage; }
			set {
				this.showMessage = value;
				this.txtMessage.Hidden = !showMessage;
				var rect = this.Window.Frame;
				// The window is 294 points tall with the message and 215 without; the height
				// changes while the origin stays fixed.
				rect.Height = this.showMessage ? 294 : 215;
				this.Window.SetFrame(rect, true);
			}
		}
	}
}
