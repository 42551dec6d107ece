// Stand-in for macOS Foundation: objects, strings, dictionaries and property lists, bundles,
// dates, timers, notifications, URLs and Apple events, kept in memory on this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;
using ObjCRuntime;

namespace Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute () { }
		public RegisterAttribute (string name) { Name = name; }
		public string Name { get; }
	}

	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute () { }
		public ExportAttribute (string selector) { Selector = selector; }
		public string Selector { get; }
	}

	[AttributeUsage (AttributeTargets.Property)]
	public class OutletAttribute : ExportAttribute { }

	[AttributeUsage (AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute (string selector) : base (selector) { }
	}

	public class NSObject : IDisposable
	{
		static long handles;
		public NSObject () { Handle = new IntPtr (System.Threading.Interlocked.Increment (ref handles)); }
		public NSObject (IntPtr handle) : this () { }
		public NSObject (NSCoder coder) : this () { }

		public IntPtr Handle { get; }
		public virtual void AwakeFromNib () { }
		public void InvokeOnMainThread (Action action) => MainLoop.Invoke (action);
		public void BeginInvokeOnMainThread (Action action) => MainLoop.Post (action);
		public static NSObject FromObject (object obj)
		{
			switch (obj) {
			case null: return null;
			case NSObject o: return o;
			case string s: return new NSString (s);
			case bool b: return NSNumber.FromBoolean (b);
			default: return new NSNumber (obj);
			}
		}
		public void Dispose () { Dispose (true); GC.SuppressFinalize (this); }
		protected virtual void Dispose (bool disposing) { }
	}

	public class NSCoder : NSObject { }

	public class NSString : NSObject
	{
		readonly string value;
		public NSString (string str) { value = str ?? ""; }
		public static implicit operator string (NSString s) => s?.value;
		public static explicit operator NSString (string s) => s == null ? null : new NSString (s);
		public override string ToString () => value;
		public override bool Equals (object obj) => obj is NSString s && s.value == value;
		public override int GetHashCode () => value.GetHashCode ();
	}

	public class NSNumber : NSObject
	{
		internal readonly object Value;
		internal NSNumber (object value) { Value = value; }
		public ulong UInt64Value => Convert.ToUInt64 (Value, CultureInfo.InvariantCulture);
		public static NSNumber FromBoolean (bool b) => new NSNumber (b);
		public override string ToString () => Convert.ToString (Value, CultureInfo.InvariantCulture);
	}

	public class NSArray : NSObject
	{
		internal readonly List<NSObject> Items = new List<NSObject> ();
	}

	public class NSData : NSObject
	{
		readonly byte[] bytes;
		internal NSData (byte[] data) { bytes = data ?? new byte[0]; }
		public static NSData FromArray (byte[] buffer) => new NSData ((byte[])buffer.Clone ());
		public byte[] ToArray () => (byte[])bytes.Clone ();
	}

	public class NSDate : NSObject
	{
		static readonly DateTime reference = new DateTime (2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		NSDate (double seconds) { SecondsSinceReferenceDate = seconds; }
		public double SecondsSinceReferenceDate { get; }
		public static NSDate FromTimeIntervalSinceNow (double secs) => (NSDate)DateTime.UtcNow.AddSeconds (secs);
		public static explicit operator NSDate (DateTime dt) => new NSDate ((dt.ToUniversalTime () - reference).TotalSeconds);
		public static explicit operator DateTime (NSDate d) => reference.AddSeconds (d.SecondsSinceReferenceDate);
	}

	public class NSDictionary : NSObject
	{
		internal readonly Dictionary<NSObject, NSObject> Items = new Dictionary<NSObject, NSObject> ();

		public NSObject this [NSString key] => ObjectForKey (key);
		public NSObject this [string key] => ObjectForKey (new NSString (key));
		public bool ContainsKey (NSObject key) => Items.ContainsKey (key);
		public NSObject ObjectForKey (NSObject key) => Items.TryGetValue (key, out var v) ? v : null;

		public static NSDictionary FromObjectsAndKeys (NSObject[] objects, NSObject[] keys)
		{
			var d = new NSDictionary ();
			for (int i = 0; i < keys.Length; i++)
				d.Items [keys [i]] = objects [i];
			return d;
		}

		// Reads an XML property list whose root is a dictionary; null when it is missing or not one.
		public static NSDictionary FromFile (string path)
		{
			if (!File.Exists (path))
				return null;
			try {
				return FromPlist (XDocument.Load (path).Root?.Elements ().FirstOrDefault ()) as NSDictionary;
			} catch (Exception) {
				return null;
			}
		}

		internal static NSObject FromPlist (XElement e)
		{
			switch (e?.Name.LocalName) {
			case "dict":
				var d = new NSMutableDictionary ();
				var items = e.Elements ().ToList ();
				for (int i = 0; i + 1 < items.Count; i += 2)
					d.Items [new NSString (items [i].Value)] = FromPlist (items [i + 1]);
				return d;
			case "array":
				var a = new NSArray ();
				a.Items.AddRange (e.Elements ().Select (FromPlist));
				return a;
			case "string": return new NSString (e.Value);
			case "integer": return new NSNumber (long.Parse (e.Value, CultureInfo.InvariantCulture));
			case "real": return new NSNumber (double.Parse (e.Value, CultureInfo.InvariantCulture));
			case "true": return NSNumber.FromBoolean (true);
			case "false": return NSNumber.FromBoolean (false);
			default: throw new FormatException ("Not a property list value: " + e?.Name);
			}
		}
	}

	public class NSMutableDictionary : NSDictionary
	{
		public void Add (NSObject key, NSObject value) => Items [key] = value;
	}

	public class NSBundle : NSObject
	{
		static NSBundle main;
		NSBundle (string path) { BundlePath = path; }

		// The .app folder this process runs from (Contents/MacOS/<app>), else the program's folder.
		public static NSBundle MainBundle {
			get {
				if (main == null) {
					var dir = new DirectoryInfo (AppContext.BaseDirectory);
					for (var d = dir; d != null; d = d.Parent)
						if (d.Name.EndsWith (".app", StringComparison.OrdinalIgnoreCase)) { dir = d; break; }
					main = new NSBundle (dir.FullName);
				}
				return main;
			}
		}

		public string BundlePath { get; }
		string Contents => Directory.Exists (Path.Combine (BundlePath, "Contents")) ? Path.Combine (BundlePath, "Contents") : BundlePath;
		public string ResourcePath => Path.Combine (Contents, "Resources");
		NSDictionary info;
		public NSDictionary InfoDictionary => info ?? (info = NSDictionary.FromFile (Path.Combine (Contents, "Info.plist")) ?? new NSDictionary ());
		public string LocalizedString (string key, string comment) => key;
	}

	public class NSProcessInfo : NSObject
	{
		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo ();
		public string OperatingSystemVersionString => "Version 10.15.7 (Build 19H15)";
	}

	public class NSThread : NSObject
	{
		public static NSThread Current => new NSThread ();
		public bool IsMainThread => MainLoop.IsMainThread;
	}

	public class NSNotification : NSObject
	{
		internal NSNotification (string name, NSObject obj, NSDictionary userInfo) { Name = name; Object = obj; UserInfo = userInfo; }
		public string Name { get; }
		public NSObject Object { get; }
		public NSDictionary UserInfo { get; }
	}

	public enum NSNotificationSuspensionBehavior : ulong { Drop = 1, Coalesce, Hold, DeliverImmediately }

	public class NSNotificationCenter : NSObject
	{
		readonly List<(NSObject observer, string selector, string name)> observers = new List<(NSObject, string, string)> ();

		public void AddObserver (NSObject observer, Selector aSelector, NSString aName, NSObject anObject)
			=> Observe (observer, aSelector.Name, aName);

		public void RemoveObserver (NSObject observer, string aName, NSObject anObject)
		{
			lock (observers) observers.RemoveAll (o => o.observer == observer && o.name == aName);
		}

		internal void Observe (NSObject observer, string selector, string name)
		{
			lock (observers) observers.Add ((observer, selector, name));
		}

		// Delivers a notification to the observers of its name, on the main run loop.
		internal void Deliver (string name, NSObject obj, NSDictionary userInfo)
		{
			MainLoop.Post (() => {
				(NSObject observer, string selector, string name)[] targets;
				lock (observers) targets = observers.Where (o => o.name == name).ToArray ();
				var note = new NSNotification (name, obj, userInfo ?? new NSDictionary ());
				foreach (var o in targets)
					Dispatch.Send (o.observer, o.selector, note);
			});
		}
	}

	// Reaches every running copy on this machine, the posting one included: each copy listens on a
	// Unix datagram socket in $TMPDIR/machost-notifications and a post goes to all of them.
	public class NSDistributedNotificationCenter : NSNotificationCenter
	{
		public static NSNotificationCenter DefaultCenter { get; } = new NSDistributedNotificationCenter ();
		static string Folder => Path.Combine (Path.GetTempPath (), "machost-notifications");
		Socket socket;
		string socketPath;

		NSDistributedNotificationCenter () { }

		void Listen ()
		{
			if (socket != null)
				return;
			Directory.CreateDirectory (Folder);
			socketPath = Path.Combine (Folder, Environment.ProcessId + "-" + Guid.NewGuid ().ToString ("N").Substring (0, 8) + ".sock");
			socket = new Socket (AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
			socket.Bind (new UnixDomainSocketEndPoint (socketPath));
			AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { File.Delete (socketPath); } catch (IOException) { } };
			new System.Threading.Thread (() => {
				var buffer = new byte[65536];
				while (true) {
					int n;
					try { n = socket.Receive (buffer); } catch (Exception) { return; }
					try {
						var doc = JsonDocument.Parse (new ReadOnlyMemory<byte> (buffer, 0, n)).RootElement;
						var info = new NSMutableDictionary ();
						foreach (var p in doc.GetProperty ("info").EnumerateObject ())
							info.Add (new NSString (p.Name), new NSString (p.Value.GetString ()));
						var obj = doc.GetProperty ("object").GetString ();
						Deliver (doc.GetProperty ("name").GetString (), obj == null ? null : new NSString (obj), info);
					} catch (Exception) { }
				}
			}) { IsBackground = true, Name = "notifications" }.Start ();
		}

		public void AddObserver (NSObject observer, Selector selector, string notificationName, string notificationSender, NSNotificationSuspensionBehavior suspensionBehavior)
		{
			Listen ();
			Observe (observer, selector.Name, notificationName);
		}

		public void RemoveObserver (NSObject observer, string notificationName, string notificationSender)
			=> RemoveObserver (observer, notificationName, (NSObject)null);

		public void PostNotificationName (string name, string anObject, NSDictionary userInfo, bool deliverImmediately)
		{
			var info = (userInfo?.Items ?? new Dictionary<NSObject, NSObject> ()).ToDictionary (kv => kv.Key.ToString (), kv => kv.Value?.ToString ());
			var data = JsonSerializer.SerializeToUtf8Bytes (new Dictionary<string, object> { ["name"] = name, ["object"] = anObject, ["info"] = info });
			if (!Directory.Exists (Folder))
				return;
			using (var s = new Socket (AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified))
				foreach (var path in Directory.GetFiles (Folder, "*.sock")) {
					try {
						s.SendTo (data, new UnixDomainSocketEndPoint (path));
					} catch (SocketException) {
						// No copy listens there any more.
						try { File.Delete (path); } catch (IOException) { }
					}
				}
		}
	}

	public enum NSRunLoopMode { Default, Common, ModalPanel, EventTracking }

	public class NSRunLoop : NSObject
	{
		public static NSRunLoop Current { get; } = new NSRunLoop ();
		public void AddTimer (NSTimer timer, NSRunLoopMode forMode)
		{
			if (forMode != NSRunLoopMode.Default)
				timer.Modal = true;
			MainLoop.AddTimer (timer);
		}
		public void RunUntil (NSDate date) => MainLoop.RunUntil (((DateTime)date).ToUniversalTime ());
	}

	public class NSTimer : NSObject
	{
		readonly double seconds;
		readonly bool repeats;
		readonly Action<NSTimer> block;
		internal DateTime FireAt;
		internal bool Modal;

		NSTimer (double seconds, bool repeats, Action<NSTimer> block)
		{
			this.seconds = seconds; this.repeats = repeats; this.block = block;
			FireAt = DateTime.UtcNow.AddSeconds (seconds);
			IsValid = true;
			MainLoop.AddTimer (this);
		}

		public static NSTimer CreateRepeatingScheduledTimer (double seconds, Action<NSTimer> block) => new NSTimer (seconds, true, block);
		public static NSTimer CreateScheduledTimer (double seconds, Action<NSTimer> block) => new NSTimer (seconds, false, block);
		public bool IsValid { get; private set; }
		public void Invalidate () { IsValid = false; MainLoop.RemoveTimer (this); }

		internal void Fire ()
		{
			if (repeats)
				FireAt = DateTime.UtcNow.AddSeconds (seconds);
			else
				Invalidate ();
			block (this);
		}
	}

	public class NSUrl : NSObject
	{
		readonly Uri uri;
		readonly string text;
		public NSUrl (string urlString) { text = urlString; Uri.TryCreate (urlString, UriKind.Absolute, out uri); }
		public string AbsoluteString => uri?.AbsoluteUri ?? text;
		public NSUrl AbsoluteUrl => this;
		public string LastPathComponent => Path.GetFileName ((uri?.AbsolutePath ?? text).TrimEnd ('/'));
		public string Query => string.IsNullOrEmpty (uri?.Query) ? null : uri.Query.Substring (1);
		public static NSUrl CreateFileUrl (string[] pathComponents) => new NSUrl (new Uri (Path.Combine (pathComponents)).AbsoluteUri);
		public override string ToString () => AbsoluteString;
	}

	public class NSAppleEventDescriptor : NSObject
	{
		readonly NSAppleEventDescriptor[] items;
		internal NSAppleEventDescriptor (string value, params NSAppleEventDescriptor[] items) { StringValue = value; this.items = items; }
		public nint NumberOfItems => items.Length;
		public NSAppleEventDescriptor DescriptorAtIndex (nint index) => index >= 1 && index <= items.Length ? items [index - 1] : null;
		public string StringValue { get; }
	}

	public enum AEEventClass : uint { Internet = 0x4755524c }
	public enum AEEventID : uint { GetUrl = 0x4755524c }

	public class NSAppleEventManager : NSObject
	{
		public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager ();
		NSObject handler;
		string selector;

		public void SetEventHandler (NSObject handler, Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID)
		{
			this.handler = handler; selector = handleEventSelector.Name;
		}

		public void RemoveEventHandler (AEEventClass eventClass, AEEventID eventID) { handler = null; }

		// The GetURL Apple event for a link the user opened.
		internal void OpenUrl (string url)
		{
			var evt = new NSAppleEventDescriptor (null, new NSAppleEventDescriptor (url));
			if (!Dispatch.Send (handler, selector, evt, null))
				Console.WriteLine ("url: no handler for " + url);
		}
	}

	public class NSAppleScript : NSObject
	{
		readonly string source;
		public NSAppleScript (string source) { this.source = source; }
		public NSAppleEventDescriptor ExecuteAndReturnError (out NSDictionary errorInfo)
		{
			Console.WriteLine ("applescript: " + source.Replace ("\n", " "));
			errorInfo = null;
			return new NSAppleEventDescriptor (null);
		}
	}

	public class NSUserNotification : NSObject
	{
		public static NSString NSUserNotificationDefaultSoundName { get; } = new NSString ("DefaultSound");
		public string Title { get; set; }
		public string InformativeText { get; set; }
		public NSDate DeliveryDate { get; set; }
		public string SoundName { get; set; }
	}

	public delegate bool UNCShouldPresentNotification (NSUserNotificationCenter center, NSUserNotification notification);
	public class UNCDidDeliverNotificationEventArgs : EventArgs { }
	public class UNCDidActivateNotificationEventArgs : EventArgs { }

	public class NSUserNotificationCenter : NSObject
	{
		public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter ();
		public UNCShouldPresentNotification ShouldPresentNotification { get; set; }
		public event EventHandler<UNCDidDeliverNotificationEventArgs> DidDeliverNotification;
		public event EventHandler<UNCDidActivateNotificationEventArgs> DidActivateNotification;

		public void ScheduleNotification (NSUserNotification notification)
		{
			if (ShouldPresentNotification == null || ShouldPresentNotification (this, notification))
				Console.WriteLine ("notification: {0}: {1}", notification.Title, notification.InformativeText);
			DidDeliverNotification?.Invoke (this, new UNCDidDeliverNotificationEventArgs ());
		}
	}

	[Flags]
	public enum NSStringDrawingOptions : ulong { UsesLineFragmentOrigin = 1, UsesFontLeading = 2 }
}
