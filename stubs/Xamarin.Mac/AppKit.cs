// Stand-in for macOS AppKit: the application, windows loaded from nibs, controls, alerts, the
// status item, the workspace and the pasteboard. The screen is standard output and the user's
// mouse and keyboard are the input lines (see UserInput and NSApplication.HandleInput).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSResponder : NSObject
	{
		public NSResponder () { }
		public NSResponder (IntPtr handle) : base (handle) { }
		public NSResponder (NSCoder coder) : base (coder) { }
		public virtual void MouseDown (NSEvent theEvent) { }
		public virtual void MouseDragged (NSEvent theEvent) { }
		public virtual bool PerformKeyEquivalent (NSEvent theEvent) => false;
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void WillFinishLaunching (NSNotification notification) { }
		public virtual void DidFinishLaunching (NSNotification notification) { }
		public virtual void WillTerminate (NSNotification notification) { }
		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender) => true;
	}

	public partial class NSApplication : NSResponder
	{
		static NSApplication shared;
		public static NSApplication SharedApplication => shared ?? (shared = new NSApplication ());
		public NSApplicationDelegate Delegate { get; set; }
		internal readonly List<NSWindow> Windows = new List<NSWindow> ();
		internal NSStatusItem StatusItem;
		readonly Stack<ModalSession> modals = new Stack<ModalSession> ();
		bool terminating;

		class ModalSession { public NSWindow Window; public nint Result; public bool Done; }

		static NSApplication ()
		{
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies ())
				MapNativePaths (a);
			AppDomain.CurrentDomain.AssemblyLoad += (s, e) => MapNativePaths (e.LoadedAssembly);
		}

		// macOS framework paths in [DllImport] resolve to the stand-in libraries beside the program.
		static void MapNativePaths (Assembly a)
		{
			if (a.IsDynamic || a.GetName ().Name != "MacHost")
				return;
			try {
				NativeLibrary.SetDllImportResolver (a, (name, asm, path) =>
					name.StartsWith ("/System/Library/Frameworks/", StringComparison.Ordinal)
						? NativeLibrary.Load (Path.Combine (AppContext.BaseDirectory, "lib" + Path.GetFileName (name).ToLowerInvariant () + ".so"))
						: IntPtr.Zero);
			} catch (InvalidOperationException) { }
		}

		public static void Init ()
		{
			// On macOS the Personal folder is the home folder.
			if (Environment.GetEnvironmentVariable ("XDG_DOCUMENTS_DIR") == null)
				Environment.SetEnvironmentVariable ("XDG_DOCUMENTS_DIR", Environment.GetEnvironmentVariable ("HOME"));
			shared = new NSApplication ();
			MainLoop.Reset ();
		}

		// Runs the app on the calling thread until it terminates.
		public static void Main (string[] args)
		{
			var app = SharedApplication;
			MainLoop.Reset ();
			UserInput.Start ();
			var nib = (NSBundle.MainBundle.InfoDictionary ["NSMainNibFile"] as NSString) ?? new NSString ("MainMenu");
			Nib.Load (nib, app);
			app.Delegate?.WillFinishLaunching (new NSNotification ("NSApplicationWillFinishLaunchingNotification", app, null));
			// A link given to `open` (stubs/bin/open) arrives as the launch GetURL event.
			var url = Environment.GetEnvironmentVariable ("MACHOST_OPEN_URL");
			Environment.SetEnvironmentVariable ("MACHOST_OPEN_URL", null);
			if (!string.IsNullOrEmpty (url) && !MainLoop.Terminated)
				NSAppleEventManager.SharedAppleEventManager.OpenUrl (url);
			if (!MainLoop.Terminated)
				app.Delegate?.DidFinishLaunching (new NSNotification ("NSApplicationDidFinishLaunchingNotification", app, null));
			MainLoop.Run (() => false, false, true);
			Console.Out.Flush ();
		}

		public void Terminate (NSObject sender)
		{
			if (terminating)
				return;
			terminating = true;
			try {
				Delegate?.WillTerminate (new NSNotification ("NSApplicationWillTerminateNotification", this, null));
			} finally {
				MainLoop.Terminated = true;
				Console.WriteLine ("app: terminated");
				Console.Out.Flush ();
			}
		}

		public nint RunModalForWindow (NSWindow theWindow)
		{
			var session = new ModalSession { Window = theWindow };
			modals.Push (session);
			theWindow.MakeKeyAndOrderFront (this);
			try {
				MainLoop.Run (() => session.Done, true, true);
			} finally {
				modals.Pop ();
			}
			return session.Result;
		}

		public void StopModal () => EndModal (-1000);
		public void AbortModal () => EndModal (-1001);
		void EndModal (nint result)
		{
			if (modals.Count > 0) {
				modals.Peek ().Result = result;
				modals.Peek ().Done = true;
			}
		}

		// A nil target goes along the responder chain: the key window's controller, the key window,
		// the application's delegate; the standard edit actions fall back to the sender's field.
		public bool SendAction (Selector theAction, NSObject theTarget, NSObject sender)
		{
			if (theTarget != null)
				return Dispatch.Send (theTarget, theAction.Name, sender);
			var front = FrontWindow;
			foreach (var r in new NSObject[] { front?.WindowController, front, Delegate })
				if (Dispatch.RespondsTo (r, theAction.Name))
					return Dispatch.Send (r, theAction.Name, sender);
			return (sender as NSTextField)?.Edit (theAction.Name) ?? false;
		}

		// What a click on a control or cell does: its Activated handlers, else its action sent to
		// its target.
		internal void Click (EventHandler activated, Selector action, NSObject target, NSObject sender)
		{
			if (activated != null)
				activated (sender, EventArgs.Empty);
			else if (action != null)
				SendAction (action, target, sender);
		}

		internal NSWindow FrontWindow => modals.Count > 0 ? modals.Peek ().Window : Windows.LastOrDefault (w => w.IsVisible);

		internal void Ordered (NSWindow w)
		{
			Windows.Remove (w);
			Windows.Add (w);
		}

		internal void UpdateWindows ()
		{
			foreach (var w in Windows.Where (w => w.IsVisible).ToArray ())
				w.Update ();
		}
	}

	public enum NSWindowLevel : long { Normal = 0, Floating = 3, ScreenSaver = 1000 }

	public class NSWindow : NSResponder
	{
		[ThreadStatic] internal static CGRect? NibFrame;
		public NSWindow () { TakeNibFrame (); }
		public NSWindow (IntPtr handle) : base (handle) { TakeNibFrame (); }
		public NSWindow (NSCoder coder) : base (coder) { TakeNibFrame (); }
		void TakeNibFrame ()
		{
			Frame = NibFrame ?? new CGRect (0, 0, 400, 300);
			NibFrame = null;
		}

		public string Title { get; set; } = "";
		public CGRect Frame { get; private set; }
		public bool IsVisible { get; private set; }
		public NSWindowLevel Level { get; set; }
		public bool ReleasedWhenClosed { get; set; }
		public NSColor BackgroundColor { get; set; }
		public NSWindowController WindowController { get; internal set; }
		internal NSObject Delegate;
		internal bool Closable = true;
		// Controls the user can name: outlet names of the nib's owner, then titles.
		internal readonly List<KeyValuePair<string, NSObject>> Named = new List<KeyValuePair<string, NSObject>> ();
		public event EventHandler WillClose;

		public virtual void MakeKeyAndOrderFront (NSObject sender) => Show ();
		public virtual void OrderFront (NSObject sender) => Show ();
		public virtual void OrderFrontRegardless () => Show ();

		void Show ()
		{
			NSApplication.SharedApplication.Ordered (this);
			if (!IsVisible) {
				IsVisible = true;
				Console.WriteLine ("window opened: " + Title);
			}
		}

		public void Close ()
		{
			WillClose?.Invoke (this, EventArgs.Empty);
			Dispatch.Send (Delegate, "windowWillClose:", new NSNotification ("NSWindowWillCloseNotification", this, null));
			if (IsVisible) {
				IsVisible = false;
				Console.WriteLine ("window closed: " + Title);
			}
		}

		public virtual void Update () { }
		public void Display () { }
		public void Center () => Frame = new CGRect ((NSScreen.MainScreen.Frame.Width - Frame.Width) / 2, (NSScreen.MainScreen.Frame.Height - Frame.Height) / 2, Frame.Width, Frame.Height);
		public void SetFrame (CGRect frameRect, bool display) => Frame = frameRect;
		public void SetFrameOrigin (CGPoint aPoint) => Frame = new CGRect (aPoint.X, aPoint.Y, Frame.Width, Frame.Height);
		public CGPoint CascadeTopLeftFromPoint (CGPoint topLeftPoint)
		{
			SetFrameOrigin (new CGPoint (topLeftPoint.X, topLeftPoint.Y - Frame.Height));
			return new CGPoint (topLeftPoint.X + 20, topLeftPoint.Y - 20);
		}
	}

	public class NSWindowController : NSResponder
	{
		readonly string nibName;
		NSWindow window;
		public NSWindowController (IntPtr handle) : base (handle) { }
		public NSWindowController (NSCoder coder) : base (coder) { }
		public NSWindowController (string windowNibName) { nibName = windowNibName; }

		public NSWindow Window {
			get {
				if (window == null && nibName != null)
					Nib.Load (nibName, this);
				return window;
			}
		}

		internal void SetWindow (NSWindow w)
		{
			window = w;
			w.WindowController = this;
		}

		public void Close () => Window?.Close ();
	}

	public class NSView : NSResponder
	{
		public NSView () { }
		public NSView (IntPtr handle) : base (handle) { }
		public bool Hidden { get; set; }
	}

	public class NSControl : NSView
	{
		public NSControl () { }
		public NSControl (IntPtr handle) : base (handle) { }
		public Selector Action { get; set; }
		public NSObject Target { get; set; }
		public virtual bool Enabled { get; set; } = true;
		public virtual string StringValue { get; set; } = "";
		public int IntValue { get => (int)Math.Round (DoubleValue); set => DoubleValue = value; }
		public virtual double DoubleValue {
			get => double.TryParse (StringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
			set => StringValue = value.ToString (CultureInfo.InvariantCulture);
		}
		public event EventHandler Activated;

		internal void SendAction () => NSApplication.SharedApplication.Click (Activated, Action, Target, this);
	}

	public class NSTextField : NSControl
	{
		public NSTextField () { }
		public NSTextField (IntPtr handle) : base (handle) { }
		public event EventHandler EditingEnded;
		internal void EndEditing () => EditingEnded?.Invoke (this, EventArgs.Empty);

		// The field editor's standard actions.
		internal bool Edit (string selector)
		{
			var pb = NSPasteboard.GeneralPasteboard;
			switch (selector) {
			case "copy:": pb.ClearContents (); pb.SetStringForType (StringValue, NSPasteboard.NSStringType); break;
			case "cut:": pb.ClearContents (); pb.SetStringForType (StringValue, NSPasteboard.NSStringType); StringValue = ""; break;
			case "paste:": StringValue = pb.GetStringForType (NSPasteboard.NSStringType) ?? StringValue; break;
			case "selectAll:": case "undo:": case "redo:": break;
			default: return false;
			}
			Console.WriteLine ("edit: " + selector);
			return true;
		}
	}

	public class NSComboBox : NSTextField
	{
		internal readonly List<NSObject> Items = new List<NSObject> ();
		public NSComboBox () { }
		public NSComboBox (IntPtr handle) : base (handle) { }
		public NSObject WeakDelegate { get; set; }
		public nint SelectedIndex { get; private set; } = -1;
		public void Add (NSObject item) => Items.Add (item);
		public void Select (NSObject obj) => SelectItem (Items.IndexOf (obj));
		public void SelectItem (nint index)
		{
			SelectedIndex = index >= 0 && index < Items.Count ? index : -1;
			if (SelectedIndex >= 0)
				StringValue = Items [(int)SelectedIndex].ToString ();
		}
		internal void UserSelect (int index)
		{
			SelectItem (index);
			Dispatch.Send (WeakDelegate, "comboBoxSelectionDidChange:", new NSNotification ("NSComboBoxSelectionDidChangeNotification", this, null));
		}
		public override string StringValue {
			get => base.StringValue;
			set { base.StringValue = value; SelectedIndex = Items.FindIndex (i => i.ToString () == value); }
		}
	}

	public class NSSlider : NSControl
	{
		internal double MinValue, MaxValue = 100;
		public NSSlider () { }
		public NSSlider (IntPtr handle) : base (handle) { }
	}

	public class NSSegmentedControl : NSControl
	{
		public NSSegmentedControl () { Cell = new NSSegmentedCell (); }
		public NSSegmentedCell Cell { get; }
		public nint SelectedSegment { get; internal set; } = -1;
	}

	public class NSProgressIndicator : NSView
	{
		public double DoubleValue { get; set; }
		public double MinValue { get; set; }
		public double MaxValue { get; set; } = 100;
		public bool Indeterminate { get; set; }
	}

	public enum NSCellStateValue : long { Mixed = -1, Off = 0, On = 1 }

	public class NSCell : NSObject
	{
		public NSFont Font { get; set; } = new NSFont ();
		public NSCellStateValue State { get; set; }
		public string StringValue { get; set; } = "";
		public string Title { get; set; } = "";
		public bool Enabled { get; set; } = true;
	}

	public class NSActionCell : NSCell
	{
		public event EventHandler Activated;
		internal Selector Action;
		internal NSObject Target;
		internal void SendAction () => NSApplication.SharedApplication.Click (Activated, Action, Target, this);
	}

	public class NSButtonCell : NSActionCell
	{
		public bool ImageDimsWhenDisabled { get; set; } = true;
		// The radio cells of one matrix.
		internal List<NSButtonCell> Group;
	}

	public class NSSegmentedCell : NSActionCell
	{
		internal readonly List<string> Labels = new List<string> ();
		internal readonly List<bool> EnabledSegments = new List<bool> ();
		public void SetEnabled (bool enabled, nint forSegment)
		{
			if (forSegment < 0 || forSegment >= EnabledSegments.Count)
				throw new ArgumentOutOfRangeException (nameof (forSegment));
			EnabledSegments [(int)forSegment] = enabled;
		}
	}

	public class NSButton : NSControl
	{
		public NSButton () { }
		public NSButton (IntPtr handle) : base (handle) { }
		public NSButtonCell Cell { get; } = new NSButtonCell ();
		public NSImage Image { get; set; }
		public string KeyEquivalent { get; set; } = "";
		public NSCellStateValue State { get => Cell.State; set => Cell.State = value; }
		public string Title { get => Cell.Title; set => Cell.Title = value; }
		internal string Kind = "push";
	}

	public class NSTableViewDataSource : NSObject
	{
		public virtual nint GetRowCount (NSTableView tableView) => 0;
		public virtual NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
	}

	public class NSTableViewDelegate : NSObject
	{
		public virtual void SelectionDidChange (NSNotification notification) { }
	}

	public class NSTableColumn : NSObject
	{
		public string Identifier { get; internal set; } = "";
		public NSCell DataCell { get; } = new NSCell ();
		public double Width { get; set; } = 100;
	}

	public class NSTableView : NSControl
	{
		internal readonly List<NSTableColumn> Columns = new List<NSTableColumn> ();
		public NSTableViewDataSource DataSource { get; set; }
		public NSTableViewDelegate Delegate { get; set; }
		public nint SelectedRow { get; private set; } = -1;
		public event EventHandler DoubleClick;
		internal int RowCount => DataSource == null ? 0 : (int)DataSource.GetRowCount (this);

		public NSCell GetCell (nint column, nint row)
			=> new NSCell { StringValue = DataSource?.GetObjectValue (this, Columns [(int)column], row)?.ToString () ?? "" };

		public void ReloadData ()
		{
			if (SelectedRow >= RowCount)
				SelectedRow = RowCount - 1;
		}

		public void SelectRow (nint row, bool byExtendingSelection)
		{
			SelectedRow = row;
			Delegate?.SelectionDidChange (new NSNotification ("NSTableViewSelectionDidChangeNotification", this, null));
		}

		internal void UserDoubleClick (int row)
		{
			SelectRow (row, false);
			DoubleClick?.Invoke (this, EventArgs.Empty);
		}
	}

	public class NSFont : NSObject { }

	public class NSStringAttributes
	{
		public NSFont Font { get; set; }
	}

	public class NSStringDrawingContext : NSObject { }

	public static class NSStringDrawing_NSString
	{
		// About 7 points a character, 17 a line.
		public static CGRect GetBoundingRect (this NSString This, CGSize size, NSStringDrawingOptions options, NSStringAttributes attributes, NSStringDrawingContext context)
			=> new CGRect (0, 0, ((string)This).Length * 7, 17);
	}

	public class NSImage : NSObject
	{
		static readonly Dictionary<string, NSImage> named = new Dictionary<string, NSImage> ();
		NSImage (string name) { Name = name; }
		public string Name { get; }
		public bool Template { get; set; }

		// The image of that name in the bundle's resources, or null.
		public static NSImage ImageNamed (string name)
		{
			lock (named) {
				if (!named.TryGetValue (name, out var img) && File.Exists (Path.Combine (NSBundle.MainBundle.ResourcePath, name)))
					named [name] = img = new NSImage (name);
				return img;
			}
		}
		public override string ToString () => Name;
	}

	public class NSColor : NSObject
	{
		NSColor (NSImage image) { PatternImage = image; }
		internal NSImage PatternImage { get; }
		public static NSColor FromPatternImage (NSImage image) => new NSColor (image ?? throw new ArgumentNullException (nameof (image)));
		public override string ToString () => PatternImage.Name;
	}

	public enum NSEventType : ulong { LeftMouseDown = 1, LeftMouseDragged = 6, KeyDown = 10 }

	[Flags]
	public enum NSEventModifierMask : ulong
	{
		AlphaShiftKeyMask = 1 << 16, ShiftKeyMask = 1 << 17, ControlKeyMask = 1 << 18, AlternateKeyMask = 1 << 19,
		CommandKeyMask = 1 << 20, DeviceIndependentModifierFlagsMask = 0xffff0000,
	}

	public class NSEvent : NSObject
	{
		public static CGPoint CurrentMouseLocation { get; internal set; } = new CGPoint (720, 450);
		public NSEventType Type { get; internal set; }
		public string CharactersIgnoringModifiers { get; internal set; } = "";
		public NSEventModifierMask ModifierFlags { get; internal set; }
		public CGPoint LocationInWindow { get; internal set; }
	}

	public class NSScreen : NSObject
	{
		public static NSScreen MainScreen { get; } = new NSScreen ();
		public CGRect Frame => new CGRect (0, 0, 1440, 900);
	}

	public enum NSAlertStyle : ulong { Warning, Informational, Critical }
	public enum NSAlertButtonReturn : long { First = 1000, Second = 1001, Third = 1002 }

	public class NSAlert : NSObject
	{
		readonly List<NSButton> buttons = new List<NSButton> ();
		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";
		public NSButton[] Buttons => buttons.ToArray ();

		public NSButton AddButton (string title)
		{
			var b = new NSButton { Title = title };
			buttons.Add (b);
			return b;
		}

		// Prints the alert and takes the next input line as the answer (a button's number or
		// title); at the end of input the last button answers.
		public nint RunModal ()
		{
			if (buttons.Count == 0)
				AddButton ("OK");
			Console.WriteLine ("alert: " + MessageText);
			if (!string.IsNullOrEmpty (InformativeText))
				Console.WriteLine ("alert info: " + InformativeText);
			Console.WriteLine ("alert buttons: " + string.Join (" ", buttons.Select ((b, i) => $"[{i + 1}] {b.Title}")));
			while (true) {
				var line = MainLoop.NextLine ()?.Trim ();
				if (line == null || MainLoop.Terminated)
					return 1000 + buttons.Count - 1;
				var i = int.TryParse (line, out var n) ? n - 1 : buttons.FindIndex (b => string.Equals (b.Title, line, StringComparison.OrdinalIgnoreCase));
				if (i >= 0 && i < buttons.Count) {
					Console.WriteLine ("alert answered: " + buttons [i].Title);
					return 1000 + i;
				}
				Console.WriteLine ("alert: answer with a button's number or title");
			}
		}

		public nint RunSheetModal (NSWindow window, NSApplication application) => RunModal ();
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace ();
		public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter ();

		internal static string VolumesFolder => Path.Combine (Path.GetTempPath (), "Volumes");

		// Opening a downloaded disk image (a zip here) "mounts" it: extracts it into a volume folder
		// named after the file and posts NSWorkspaceDidMountNotification with its NSDevicePath.
		public bool OpenFile (string fullPath, string appName, bool deactivate)
		{
			try {
				var volume = Path.Combine (VolumesFolder, Path.GetFileNameWithoutExtension (fullPath));
				if (Directory.Exists (volume))
					Directory.Delete (volume, true);
				System.IO.Compression.ZipFile.ExtractToDirectory (fullPath, volume);
				Console.WriteLine ("workspace: mounted " + volume);
				var info = new NSMutableDictionary ();
				info.Add (new NSString ("NSDevicePath"), new NSString (volume));
				NotificationCenter.Deliver ("NSWorkspaceDidMountNotification", null, info);
				return true;
			} catch (Exception e) {
				Console.WriteLine ("workspace: cannot open {0}: {1}", fullPath, e.Message);
				return false;
			}
		}

		public bool UnmountAndEjectDevice (string path)
		{
			if (!Directory.Exists (path))
				return false;
			Directory.Delete (path, true);
			Console.WriteLine ("workspace: ejected " + path);
			return true;
		}
	}

	public class NSStatusBar : NSObject
	{
		public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar ();
		public NSStatusItem CreateStatusItem (double length) => NSApplication.SharedApplication.StatusItem = new NSStatusItem ();
	}

	public class NSStatusItem : NSObject
	{
		NSImage image;
		public bool HighlightMode { get; set; }
		public NSMenu Menu { get; set; }
		public NSImage Image {
			get => image;
			set {
				if (value != image)
					Console.WriteLine ("status: " + (value?.Name ?? "none"));
				image = value;
			}
		}
	}

	public class NSMenu : NSObject
	{
		internal readonly List<NSMenuItem> Items = new List<NSMenuItem> ();
		public bool AutoEnablesItems { get; set; } = true;
		public NSMenuItem ItemAt (nint index) => index >= 0 && index < Items.Count ? Items [(int)index] : null;
	}

	public class NSMenuItem : NSObject
	{
		public string Title { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public NSCellStateValue State { get; set; }
		internal Selector Action;
		internal NSObject Target;
	}
}
