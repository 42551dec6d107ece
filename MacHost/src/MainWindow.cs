/*
 * Centers the window horizontally on the main screen when it is created and hands state-based
 * appearance to its controller on every Update. It also lets the user drag the window from any
 * point in it: MouseDown stores the click point in window coordinates, and MouseDragged moves the
 * frame origin by how far the pointer has moved from that point.
 */
using System;

using Foundation;
using AppKit;
using CoreGraphics;

namespace MacHost
{
	[Register("MainWindow")]
	public class MainWindow : NSWindow
	{
		CGPoint draggingInitialLocation = new CGPoint(0, 0);

		public MainWindow (IntPtr handle) : base (handle)
		{
			Initialize();
		}
		
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		void Initialize()
		{
			// center horizontally
			CascadeTopLeftFromPoint(new CGPoint(NSScreen.MainScreen.Frame.Left + (NSScreen.MainScreen.Frame.Width - Frame.Width)/2, 0));
		}

		public void AppClosing()
		{
		}

		public override void Update()
		{
			// set the background image and related to corresponding to state
			((MainWindowController)WindowController).UpdateState();
			base.Update();
		}


		// === EVENTS ===

		public override void MouseDown(NSEvent theEvent)
		{
			draggingInitialLocation.X = theEvent.LocationInWindow.X;
			draggingInitialLocation.Y = theEvent.LocationInWindow.Y;
			base.MouseDown(theEvent);
		}

		public override void MouseDragged(NSEvent theEvent)
		{
			// Example: a click at (40, 10) dragged to (55, 4) moves the origin by +15 in x and -6
			// in y.
			CGPoint pt = new CGPoint(Frame.X - (draggingInitialLocation.X - theEvent.LocationInWindow.X), Frame.Y - (draggingInitialLocation.Y - theEvent.LocationInWindow.Y));
			SetFrameOrigin(pt);
			base.MouseDragged(theEvent);
		}

		void ReleaseDesignerOutlets()
		{
		}
	}
}
