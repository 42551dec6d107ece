// Stand-in for the macOS pasteboard, CoreGraphics geometry, uniform type identifiers and the
// Security namespace: the plain in-memory behaviour the app relies on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Foundation;

namespace AppKit
{
	public interface INSPasteboardWriting { }
	public interface INSPasteboardItemDataProvider { }

	public class NSPasteboardItemDataProvider : NSObject, INSPasteboardItemDataProvider
	{
		public virtual void FinishedWithDataProvider (NSPasteboard pasteboard) { }
		public virtual void ProvideDataForType (NSPasteboard pasteboard, NSPasteboardItem item, string type) { }
	}

	public class NSPasteboardItem : NSObject, INSPasteboardWriting
	{
		readonly List<string> types = new List<string> ();
		readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]> ();
		internal readonly Dictionary<string, NSPasteboardItemDataProvider> Providers = new Dictionary<string, NSPasteboardItemDataProvider> ();

		public string[] Types => types.ToArray ();

		// The legacy name of the plain-text type is the same type.
		static string Uti (string type) => type == "NSStringPboardType" ? NSPasteboard.NSStringType : type;

		// Data a provider renders lazily is asked for on the first read.
		public NSData GetDataForType (string type)
		{
			type = Uti (type);
			if (!data.ContainsKey (type) && Providers.TryGetValue (type, out var p))
				p.ProvideDataForType (NSPasteboard.GeneralPasteboard, this, type);
			return data.TryGetValue (type, out var d) ? new NSData (d) : null;
		}

		public string GetStringForType (string type)
		{
			var d = GetDataForType (type);
			return d == null ? null : Encoding.UTF8.GetString (d.ToArray ());
		}

		public bool SetDataForType (NSData data, string type) { type = Uti (type); Put (type); this.data [type] = data.ToArray (); return true; }
		public bool SetStringForType (string str, string type) { type = Uti (type); Put (type); data [type] = Encoding.UTF8.GetBytes (str ?? ""); return true; }

		public bool SetDataProviderForTypes (INSPasteboardItemDataProvider dataProvider, string[] types)
		{
			foreach (var t in types) {
				Put (t);
				Providers [t] = (NSPasteboardItemDataProvider)dataProvider;
			}
			return true;
		}

		void Put (string type) { if (!types.Contains (type)) types.Add (type); }
	}

	public class NSPasteboard : NSObject
	{
		internal const string NSStringType = "public.utf8-plain-text";
		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard ();
		readonly List<NSPasteboardItem> items = new List<NSPasteboardItem> ();
		long changeCount;

		public nint ChangeCount { get { lock (items) return (nint)changeCount; } }
		public NSPasteboardItem[] PasteboardItems { get { lock (items) return items.ToArray (); } }

		public nint ClearContents ()
		{
			NSPasteboardItem[] old;
			lock (items) { old = items.ToArray (); items.Clear (); changeCount++; }
			foreach (var p in old.SelectMany (i => i.Providers.Values).Distinct ())
				p.FinishedWithDataProvider (this);
			return ChangeCount;
		}

		public bool SetStringForType (string str, string type)
		{
			NSPasteboardItem item;
			lock (items) {
				if (items.Count == 0)
					items.Add (new NSPasteboardItem ());
				item = items [0];
			}
			return item.SetStringForType (str, type);
		}

		internal string GetStringForType (string type) => PasteboardItems.Select (i => i.GetStringForType (type)).FirstOrDefault (s => s != null);

		public bool WriteObjects (INSPasteboardWriting[] objects)
		{
			lock (items) items.AddRange (objects.OfType<NSPasteboardItem> ());
			return true;
		}
	}
}

namespace CoreGraphics
{
	public struct CGPoint
	{
		public CGPoint (double x, double y) { X = x; Y = y; }
		public double X { get; set; }
		public double Y { get; set; }
	}

	public struct CGSize
	{
		public CGSize (double width, double height) { Width = width; Height = height; }
		public double Width { get; set; }
		public double Height { get; set; }
	}

	public struct CGRect
	{
		public CGRect (double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double Left => X;
		public double Top => Y;
		public CGPoint Location => new CGPoint (X, Y);
	}
}

namespace MobileCoreServices
{
	public static class UTType
	{
		public static NSString Item { get; } = new NSString ("public.item");
		public static NSString Content { get; } = new NSString ("public.content");
		public static NSString Data { get; } = new NSString ("public.data");
		public static NSString Text { get; } = new NSString ("public.text");
		public static NSString PlainText { get; } = new NSString ("public.plain-text");
		public static NSString UTF8PlainText { get; } = new NSString ("public.utf8-plain-text");
		public static NSString UTF16PlainText { get; } = new NSString ("public.utf16-plain-text");
		public static NSString HTML { get; } = new NSString ("public.html");
		public static NSString RTF { get; } = new NSString ("public.rtf");
		public static NSString CommaSeparatedText { get; } = new NSString ("public.comma-separated-values-text");
		public static NSString Image { get; } = new NSString ("public.image");
		public static NSString TIFF { get; } = new NSString ("public.tiff");
		public static NSString URL { get; } = new NSString ("public.url");
		public static NSString FileURL { get; } = new NSString ("public.file-url");

		// Each type's parent in the conformance tree of the types the app names.
		static readonly Dictionary<string, string> parents = new Dictionary<string, string> {
			["public.content"] = "public.item", ["public.data"] = "public.item",
			["public.text"] = "public.data", ["public.plain-text"] = "public.text",
			["public.utf8-plain-text"] = "public.plain-text", ["public.utf16-plain-text"] = "public.plain-text",
			["public.html"] = "public.text", ["public.rtf"] = "public.text",
			["public.comma-separated-values-text"] = "public.text", ["public.image"] = "public.data",
			["public.tiff"] = "public.image", ["public.url"] = "public.data", ["public.file-url"] = "public.url",
		};
		static readonly HashSet<string> content = new HashSet<string> { "public.text", "public.image" };

		public static bool ConformsTo (string uti, string conformsToUti)
		{
			for (var t = uti; t != null; t = parents.TryGetValue (t, out var p) ? p : null) {
				if (t == conformsToUti || (conformsToUti == "public.content" && content.Contains (t)))
					return true;
			}
			return false;
		}
	}
}

namespace Security
{
	// The app imports this namespace and uses none of it.
	public static class SecurityNamespace { }
}
