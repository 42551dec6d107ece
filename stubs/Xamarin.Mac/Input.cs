// Stand-in for the user at the screen, keyboard and mouse: each input line is one action on the
// frontmost window or the status menu (README lists the lines).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public partial class NSApplication
	{
		internal void HandleInput (string line)
		{
			if (line == null) {
				Terminate (null);
				return;
			}
			var words = line.Trim ().Split (new[] { ' ' }, line.TrimStart ().StartsWith ("drag") ? 4 : 3, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
				return;
			var arg = words.Length > 1 ? line.Trim ().Substring (words [0].Length).Trim () : "";
			try {
				if (!Handle (words [0], words, arg, line))
					Console.WriteLine ("input: cannot do '{0}'", line.Trim ());
			} catch (Exception e) when (e is FormatException || e is ArgumentException) {
				Console.WriteLine ("input: {0}: {1}", line.Trim (), e.Message);
			}
		}

		// A control of the frontmost window, else of the other visible windows front to back (which
		// then comes to the front); while a modal window is up, only of that window.
		NSObject Named (string name)
		{
			var front = FrontWindow;
			var windows = new[] { front }.Concat (modals.Count > 0 ? new NSWindow[0] : Windows.Where (w => w.IsVisible && w != front).Reverse ());
			foreach (var w in windows.Where (w => w != null)) {
				var o = w.Named.FirstOrDefault (n => n.Key == name).Value
					?? w.Named.FirstOrDefault (n => string.Equals (n.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
				if (o != null) {
					Ordered (w);
					return o;
				}
			}
			return null;
		}

		static int Int (string s) => int.Parse (s, CultureInfo.InvariantCulture);

		bool Handle (string command, string[] words, string arg, string line)
		{
			var w = FrontWindow;
			switch (command) {
			case "click": {
				var o = Named (arg);
				if (o is NSButton b && b.Enabled && !b.Hidden) {
					if (b.Kind == "check")
						b.State = b.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
					else if (b.Kind == "radio")
						b.State = NSCellStateValue.On;
					b.SendAction ();
					return true;
				}
				if (o is NSButtonCell cell && cell.Enabled) {
					foreach (var other in cell.Group ?? new System.Collections.Generic.List<NSButtonCell> ())
						other.State = NSCellStateValue.Off;
					cell.State = NSCellStateValue.On;
					cell.SendAction ();
					return true;
				}
				return false;
			}
			case "type": {
				var name = words.Length > 1 ? words [1] : "";
				if (!(Named (name) is NSTextField f) || !f.Enabled || f.Hidden)
					return false;
				// The text is everything after the name and one space.
				var start = line.IndexOf (name, line.IndexOf ("type", StringComparison.Ordinal) + 4, StringComparison.Ordinal) + name.Length + 1;
				f.StringValue = start < line.Length ? line.Substring (start) : "";
				f.EndEditing ();
				return true;
			}
			case "pick":
			case "double": {
				var o = Named (words.Length > 1 ? words [1] : "");
				var n = Int (words.Length > 2 ? words [2] : "");
				if (o is NSComboBox combo && combo.Enabled && command == "pick" && n >= 0 && n < combo.Items.Count) {
					combo.UserSelect (n);
					return true;
				}
				if (o is NSSegmentedControl seg && seg.Enabled && command == "pick" && n >= 0 && n < seg.Cell.EnabledSegments.Count && seg.Cell.EnabledSegments [n]) {
					seg.SelectedSegment = n;
					seg.SendAction ();
					return true;
				}
				if (o is NSTableView table && n >= -1 && n < table.RowCount) {
					if (command == "double")
						table.UserDoubleClick (n);
					else
						table.SelectRow (n, false);
					return true;
				}
				return false;
			}
			case "key": {
				// A key equivalent typed into a field, e.g. "key txtName cmd+shift+z".
				if (!(Named (words.Length > 1 ? words [1] : "") is NSTextField f) || words.Length < 3)
					return false;
				var parts = words [2].ToLowerInvariant ().Split ('+');
				NSEventModifierMask mask = 0;
				foreach (var m in parts.Take (parts.Length - 1))
					mask |= m == "cmd" ? NSEventModifierMask.CommandKeyMask : m == "shift" ? NSEventModifierMask.ShiftKeyMask
						: m == "ctrl" ? NSEventModifierMask.ControlKeyMask : m == "alt" ? NSEventModifierMask.AlternateKeyMask
						: m == "caps" ? NSEventModifierMask.AlphaShiftKeyMask : throw new FormatException ("unknown modifier " + m);
				return f.PerformKeyEquivalent (new NSEvent { Type = NSEventType.KeyDown, CharactersIgnoringModifiers = parts.Last (), ModifierFlags = mask });
			}
			case "slide": {
				if (!(Named (words.Length > 1 ? words [1] : "") is NSSlider s) || !s.Enabled)
					return false;
				s.DoubleValue = Math.Max (s.MinValue, Math.Min (s.MaxValue, double.Parse (words.Length > 2 ? words [2] : "", CultureInfo.InvariantCulture)));
				s.SendAction ();
				return true;
			}
			case "menu": {
				var item = StatusItem?.Menu?.Items.FirstOrDefault (i => string.Equals (i.Title, arg, StringComparison.OrdinalIgnoreCase));
				if (item == null || !item.Enabled)
					return false;
				ObjCRuntime.Dispatch.Send (item.Target, item.Action?.Name, item);
				return true;
			}
			case "close":
				if (w == null || !w.Closable)
					return false;
				w.Close ();
				return true;
			case "drag": {
				if (words.Length > 3)
					w = Windows.LastOrDefault (x => x.IsVisible && x.Title == words [3]);
				if (w == null)
					return false;
				var grab = new CGPoint (10, 10);
				w.MouseDown (new NSEvent { Type = NSEventType.LeftMouseDown, LocationInWindow = grab });
				w.MouseDragged (new NSEvent { Type = NSEventType.LeftMouseDragged, LocationInWindow = new CGPoint (grab.X + Int (words [1]), grab.Y + Int (words [2])) });
				Console.WriteLine ("window moved: {0} to {1},{2}", w.Title, w.Frame.X, w.Frame.Y);
				return true;
			}
			case "print":
				if (arg == "menu") {
					foreach (var i in StatusItem?.Menu?.Items.Where (i => i.Title.Length > 0) ?? Enumerable.Empty<NSMenuItem> ())
						Console.WriteLine ("  menu {0}{1}{2}", i.Title, i.State == NSCellStateValue.On ? " [on]" : "", i.Enabled ? "" : " [disabled]");
					return StatusItem?.Menu != null;
				}
				if (arg.Length > 0)
					w = Windows.LastOrDefault (x => x.IsVisible && x.Title == arg);
				if (w == null)
					return false;
				Print (w);
				return true;
			case "url":
				NSAppleEventManager.SharedAppleEventManager.OpenUrl (arg);
				return true;
			case "sleep":
			case "screensleep":
			case "wake":
				NSWorkspace.SharedWorkspace.NotificationCenter.Deliver (command == "sleep" ? "NSWorkspaceWillSleepNotification" : command == "wake" ? "NSWorkspaceDidWakeNotification" : "NSWorkspaceScreensDidSleepNotification", null, null);
				return true;
			case "copy":
			case "copy-type":
			case "copy-file": {
				// What a Mac app puts on the pasteboard: text in its plain-text flavours, text of
				// one type, or a file's URL.
				var item = new NSPasteboardItem ();
				// "\n" in the line stands for a new line.
				arg = arg.Replace ("\\n", "\n");
				if (words.Length > 2)
					words [2] = words [2].Replace ("\\n", "\n");
				if (command == "copy") {
					item.SetStringForType (arg, NSPasteboard.NSStringType);
					item.SetStringForType (arg, "com.apple.traditional-mac-plain-text");
				} else if (command == "copy-type" && words.Length > 2) {
					item.SetStringForType (words [2], words [1]);
				} else if (command == "copy-file" && (File.Exists (arg) || Directory.Exists (arg))) {
					item.SetStringForType (new Uri (Path.GetFullPath (arg)).AbsoluteUri, "public.file-url");
				} else {
					return false;
				}
				NSPasteboard.GeneralPasteboard.ClearContents ();
				NSPasteboard.GeneralPasteboard.WriteObjects (new INSPasteboardWriting[] { item });
				return true;
			}
			case "paste":
				foreach (var item in NSPasteboard.GeneralPasteboard.PasteboardItems) {
					if (item.Types.Contains ("public.file-url")) {
						var url = item.GetStringForType ("public.file-url");
						if (url != null)
							Console.WriteLine ("pasteboard file: " + url);
					} else {
						Console.WriteLine ("pasteboard: " + item.GetStringForType (NSPasteboard.NSStringType));
					}
				}
				return true;
			case "wait":
				MainLoop.RunUntil (DateTime.UtcNow.AddSeconds (double.Parse (arg, CultureInfo.InvariantCulture)));
				return true;
			case "quit":
				Terminate (null);
				return true;
			}
			return false;
		}

		static void Print (NSWindow w)
		{
			Console.WriteLine ("window: " + w.Title);
			foreach (var n in w.Named) {
				var o = n.Value;
				string value;
				switch (o) {
				case NSButton b: value = b.Title + (b.Kind != "check" && b.Kind != "radio" ? "" : b.State == NSCellStateValue.On ? " [on]" : " [off]") + (b.Image != null ? " image " + b.Image.Name : ""); break;
				case NSButtonCell c: value = c.Title + (c.State == NSCellStateValue.On ? " [on]" : " [off]"); break;
				case NSSegmentedControl s: value = string.Join (" ", s.Cell.Labels.Select ((l, i) => s.Cell.EnabledSegments [i] ? l : "(" + l + ")")); break;
				case NSSlider s: value = s.IntValue.ToString (CultureInfo.InvariantCulture); break;
				case NSTableView t: value = t.RowCount + " rows" + (t.SelectedRow >= 0 ? ", row " + t.SelectedRow + " selected" : ""); break;
				case NSControl c: value = c.StringValue; break;
				case NSProgressIndicator p: value = p.DoubleValue.ToString (CultureInfo.InvariantCulture); break;
				default: continue;
				}
				var flags = ((o as NSControl)?.Enabled == false || (o as NSCell)?.Enabled == false ? " [disabled]" : "") + ((o as NSView)?.Hidden == true ? " [hidden]" : "");
				Console.WriteLine ("  {0}: {1}{2}", n.Key, value, flags);
				if (o is NSTableView table)
					for (int r = 0; r < table.RowCount; r++)
						Console.WriteLine ("    {0}", string.Join (" | ", table.Columns.Select (c => table.DataSource.GetObjectValue (table, c, r)?.ToString () ?? "")));
			}
			if (w.BackgroundColor != null)
				Console.WriteLine ("  background: " + w.BackgroundColor);
		}
	}
}
