// Stand-in for nib loading: reads Resources/<name>.xib (Interface Builder XML), creates its
// objects (custom classes through [Register]), connects outlets and actions and wakes them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AppKit;
using CoreGraphics;
using ObjCRuntime;

namespace Foundation
{
	static class Nib
	{
		static Dictionary<string, Type> registered;

		static Type Registered (string name)
		{
			if (registered == null) {
				registered = new Dictionary<string, Type> ();
				foreach (var a in AppDomain.CurrentDomain.GetAssemblies ().Where (a => !a.IsDynamic)) {
					Type[] types;
					try { types = a.GetTypes (); } catch (ReflectionTypeLoadException e) { types = e.Types.Where (t => t != null).ToArray (); }
					foreach (var t in types)
						if (t.GetCustomAttribute<RegisterAttribute> (false)?.Name is string n)
							registered [n] = t;
				}
			}
			return registered.TryGetValue (name, out var type) ? type : null;
		}

		static readonly Dictionary<string, Type> elements = new Dictionary<string, Type> {
			["window"] = typeof (NSWindow), ["textField"] = typeof (NSTextField), ["secureTextField"] = typeof (NSTextField),
			["button"] = typeof (NSButton), ["comboBox"] = typeof (NSComboBox), ["slider"] = typeof (NSSlider),
			["segmentedControl"] = typeof (NSSegmentedControl), ["tableView"] = typeof (NSTableView),
			["tableColumn"] = typeof (NSTableColumn), ["progressIndicator"] = typeof (NSProgressIndicator),
			["buttonCell"] = typeof (NSButtonCell), ["menu"] = typeof (NSMenu), ["menuItem"] = typeof (NSMenuItem),
		};

		static object Create (Type t)
		{
			var ctors = t.GetConstructors (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			var coder = ctors.FirstOrDefault (c => c.GetParameters ().Select (p => p.ParameterType).SequenceEqual (new[] { typeof (NSCoder) }));
			if (coder != null)
				return coder.Invoke (new object[] { new NSCoder () });
			var handle = ctors.FirstOrDefault (c => c.GetParameters ().Select (p => p.ParameterType).SequenceEqual (new[] { typeof (IntPtr) }));
			if (handle != null)
				return handle.Invoke (new object[] { IntPtr.Zero });
			return Activator.CreateInstance (t, true);
		}

		static string Attr (XElement e, string name) => e?.Attribute (name)?.Value;
		static bool Yes (XElement e, string name) => Attr (e, name) == "YES";
		static double Num (XElement e, string name, double dflt) => double.TryParse (Attr (e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : dflt;
		static XElement Cell (XElement e) => e.Elements ().FirstOrDefault (c => Attr (c, "key") == "cell");

		// Loads the nib; owner is File's Owner (id -2).
		public static void Load (string name, NSObject owner)
		{
			var path = Path.Combine (NSBundle.MainBundle.ResourcePath, name + ".xib");
			var doc = XDocument.Load (path);
			var objects = new Dictionary<string, NSObject> { ["-2"] = owner, ["-3"] = NSApplication.SharedApplication };
			var created = new List<NSObject> ();
			NSWindow window = null;
			var groups = new Dictionary<XElement, List<NSButtonCell>> ();

			foreach (var e in doc.Descendants ()) {
				var id = Attr (e, "id");
				if (id == null || objects.ContainsKey (id) || Attr (e, "key") == "cell")
					continue;
				var custom = Attr (e, "customClass");
				Type t = custom != null ? Registered (custom) : null;
				if (t == null && !elements.TryGetValue (e.Name.LocalName, out t))
					continue;
				if (e.Name.LocalName == "window") {
					// The frame is there before the window's constructor runs, as with initWithCoder:.
					var r = e.Elements ("rect").FirstOrDefault (x => Attr (x, "key") == "contentRect");
					NSWindow.NibFrame = new CGRect (Num (r, "x", 0), Num (r, "y", 0), Num (r, "width", 400), Num (r, "height", 300));
				}
				var o = (NSObject)Create (t);
				objects [id] = o;
				created.Add (o);
				Configure (e, o);
				if (o is NSWindow w)
					window = w;
				if (o is NSButtonCell bc && e.Ancestors ("matrix").FirstOrDefault () is XElement matrix) {
					if (!groups.TryGetValue (matrix, out var group))
						groups [matrix] = group = new List<NSButtonCell> ();
					group.Add (bc);
					bc.Group = group;
				}
				if (o is NSTableColumn col && e.Ancestors ("tableView").FirstOrDefault () is XElement tv && objects.TryGetValue (Attr (tv, "id"), out var table))
					((NSTableView)table).Columns.Add (col);
				if (o is NSMenuItem item && e.Ancestors ("menu").FirstOrDefault () is XElement me && objects.TryGetValue (Attr (me, "id"), out var menu))
					((NSMenu)menu).Items.Add (item);
			}

			foreach (var c in doc.Descendants ("connections")) {
				var src = c.Parent;
				if (Attr (src, "key") == "cell")
					src = src.Parent;
				if (!objects.TryGetValue (Attr (src, "id") ?? "", out var source))
					continue;
				foreach (var k in c.Elements ()) {
					if (k.Name.LocalName == "outlet" && objects.TryGetValue (Attr (k, "destination"), out var dest))
						Connect (source, Attr (k, "property"), dest, window);
					else if (k.Name.LocalName == "action")
						SetAction (source, new Selector (Attr (k, "selector")), objects.TryGetValue (Attr (k, "target") ?? "", out var target) ? target : null);
				}
			}

			if (window != null) {
				var outlets = owner.GetType ().GetProperties (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					.Where (p => p.GetCustomAttribute<OutletAttribute> () != null);
				foreach (var p in outlets)
					if (p.GetValue (owner) is NSObject v)
						window.Named.Add (new KeyValuePair<string, NSObject> (p.Name, v));
				foreach (var o in created) {
					var title = (o as NSButton)?.Title ?? (o as NSButtonCell)?.Title;
					if (!string.IsNullOrEmpty (title) && !window.Named.Any (n => n.Value == o))
						window.Named.Add (new KeyValuePair<string, NSObject> (title, o));
				}
			}
			foreach (var o in created)
				o.AwakeFromNib ();
			if (!(owner is NSApplication))
				owner.AwakeFromNib ();
		}

		static void Connect (NSObject source, string property, NSObject dest, NSWindow window)
		{
			if (source is NSWindowController wc && property == "window") { wc.SetWindow ((NSWindow)dest); return; }
			if (source is NSApplication app && property == "delegate") { app.Delegate = (NSApplicationDelegate)dest; return; }
			if (source is NSWindow w && property == "delegate") { w.Delegate = dest; return; }
			for (var t = source.GetType (); t != null; t = t.BaseType) {
				var p = t.GetProperty (property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
				if (p != null && p.CanWrite) { p.SetValue (source, dest); return; }
			}
		}

		static void SetAction (NSObject source, Selector selector, NSObject target)
		{
			switch (source) {
			case NSControl c: c.Action = selector; c.Target = target; break;
			case NSActionCell cell: cell.Action = selector; cell.Target = target; break;
			case NSMenuItem item: item.Action = selector; item.Target = target; break;
			}
		}

		static void Configure (XElement e, NSObject o)
		{
			var cell = Cell (e);
			switch (o) {
			case NSWindow w:
				w.Title = Attr (e, "title") ?? "";
				var style = e.Elements ("windowStyleMask").FirstOrDefault ();
				if (style != null)
					w.Closable = Yes (style, "closable");
				break;
			case NSComboBox combo:
				foreach (var s in cell?.Element ("objectValues")?.Elements ("string") ?? Enumerable.Empty<XElement> ())
					combo.Add (new NSString (s.Value));
				break;
			case NSSlider slider:
				slider.MinValue = Num (cell, "minValue", 0);
				slider.MaxValue = Num (cell, "maxValue", 100);
				slider.DoubleValue = Num (cell, "doubleValue", slider.MinValue);
				break;
			case NSSegmentedControl seg:
				foreach (var s in cell?.Element ("segments")?.Elements ("segment") ?? Enumerable.Empty<XElement> ()) {
					seg.Cell.Labels.Add (Attr (s, "label") ?? "");
					seg.Cell.EnabledSegments.Add (Attr (s, "enabled") != "NO");
				}
				break;
			case NSButton b:
				b.Title = Attr (cell, "title") ?? "";
				b.Kind = Attr (cell, "type") ?? "push";
				b.State = Attr (cell, "state") == "on" ? NSCellStateValue.On : NSCellStateValue.Off;
				break;
			case NSTextField f:
				f.StringValue = Attr (cell, "title") ?? "";
				break;
			case NSTableColumn col:
				col.Identifier = Attr (e, "identifier") ?? "";
				col.Width = Num (e, "width", 100);
				break;
			case NSProgressIndicator p:
				p.MinValue = Num (e, "minValue", 0);
				p.MaxValue = Num (e, "maxValue", 100);
				p.Indeterminate = Yes (e, "indeterminate");
				break;
			case NSButtonCell bc:
				bc.Title = Attr (e, "title") ?? "";
				bc.State = Attr (e, "state") == "on" ? NSCellStateValue.On : NSCellStateValue.Off;
				break;
			case NSMenuItem item:
				item.Title = Attr (e, "title") ?? "";
				break;
			}
			if (o is NSView v)
				v.Hidden = Yes (e, "hidden");
			if (o is NSControl control)
				control.Enabled = Attr (e, "enabled") != "NO" && Attr (cell, "enabled") != "NO";
		}
	}
}
