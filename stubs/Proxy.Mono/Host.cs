// Replacement for the vendor's host library: the module state passed between copies, settings
// kept through the configuration handler, and the namespaces the app imports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Common.Host
{
	public enum HostServerPlatform { Windows, OSX, Mac = OSX, MAC = OSX }
	public enum HostServerMode { Service, Console, managed, notLogged, NORMAL = Console }

	public class HostModuleState
	{
		public HostModuleState (HostServerPlatform platform, HostServerMode mode) { ServerPlatform = platform; ServerMode = mode; }
		public static HostModuleState Instance { get; } = new HostModuleState (HostServerPlatform.OSX, HostServerMode.notLogged);

		public bool DebugMode { get; set; }
		public bool FromOtherInstance { get; set; }
		public bool FromCommandLine { get; set; }
		public string GatewayWorkstationID { get; set; }
		public string HODVersion { get; set; }
		public string HODSettingsUrl { get; set; }
		public string HODSettingsBlob { get; set; }
		public string WebConsoleURL { get; set; }
		public string WebConsolAppsURL { get; set; }
		public HostServerMode ServerMode { get; set; }
		public HostServerPlatform ServerPlatform { get; set; }

		public void CopyFrom (HostModuleState other)
		{
			DebugMode = other.DebugMode; FromOtherInstance = other.FromOtherInstance; FromCommandLine = other.FromCommandLine;
			GatewayWorkstationID = other.GatewayWorkstationID; HODVersion = other.HODVersion;
			HODSettingsUrl = other.HODSettingsUrl; HODSettingsBlob = other.HODSettingsBlob;
			WebConsoleURL = other.WebConsoleURL; WebConsolAppsURL = other.WebConsolAppsURL;
			ServerMode = other.ServerMode; ServerPlatform = other.ServerPlatform;
		}

		// The command-line switches of this state, each switch and value a separate item.
		public string[] ConvertToCommandLine ()
		{
			var args = new List<string> ();
			if (DebugMode) args.Add ("-debug");
			if (FromOtherInstance) args.Add ("-from_instance");
			void Add (string name, string value) { if (!string.IsNullOrEmpty (value)) { args.Add ("-" + name); args.Add (value); } }
			Add ("hod", HODSettingsUrl);
			Add ("hodsettings", HODSettingsBlob);
			Add ("ver", HODVersion);
			Add ("wc", WebConsoleURL);
			Add ("wcapps", WebConsolAppsURL);
			Add ("gwsid", GatewayWorkstationID);
			return args.ToArray ();
		}

		public override string ToString ()
			=> string.Format ("[{0} {1} debug={2} from_instance={3} cmdline={4} gwsid={5} ver={6} hod={7} hodsettings={8} wc={9} wcapps={10}]",
				ServerPlatform, ServerMode, DebugMode, FromOtherInstance, FromCommandLine, GatewayWorkstationID, HODVersion,
				HODSettingsUrl, HODSettingsBlob == null ? null : HODSettingsBlob.Length + " chars", WebConsoleURL, WebConsolAppsURL);
	}
}

namespace Proxy.Mono.Host.PhSettings
{
	public static class GatewayStatus
	{
		public const int SUCCESS = 0;
		public const int NotAttempted = 1;
	}

	public enum SettingsID
	{
		StationName = 1, Permission = 9, GrantTime = 10, RequestTime = 11, WorkstationID = 28, HostNotifications = 45,
		RCUserModeActiveProfile = 47, ExtensionTags = 49, HostRCConfiguration = 50, GatewayConfigs = 93, GatewayStatus = 95,
		ShowBugPanel = 302, HostPIN = 304, StationNameEvaluated = 306,
	}

	public enum UserModeImageType
	{
		UncompressedDOS8, CompressedDOS8, UncompressedUMSC8, CompressedUMSC8, UncompressedDOSTriple8, CompressedDOSTriple8, JPG,
	}

	public class UserModeProfile
	{
		public UserModeProfile (string name, UserModeImageType imageType, int imageQuality, int fgFreq, int bgFreq, int captureFreq, int bandwidthLimit, string key)
		{
			Name = name; ImageType = imageType; ImageQuality = imageQuality; ForegroundPollingFrequency = fgFreq;
			BackgroundPollingFrequency = bgFreq; CaptureFrequency = captureFreq; BandwidthLimit = bandwidthLimit; Key = key;
		}
		public string Name { get; }
		public string Key { get; }
		public UserModeImageType ImageType { get; }
		int quality, capture, bandwidth;
		public int ImageQuality { get => quality; set { quality = value; Changed (); } }
		public int CaptureFrequency { get => capture; set { capture = value; Changed (); } }
		// Bytes per second, -1 for unlimited.
		public int BandwidthLimit { get => bandwidth; set { bandwidth = value; Changed (); } }
		// A change to the profile in use changes the host's remote-control configuration.
		void Changed () { if (Settings.Loaded && Settings.Instance.CurrentProfileKey == Key) Settings.Instance.Changed (SettingsID.HostRCConfiguration); }
		public int ForegroundPollingFrequency { get; }
		public int BackgroundPollingFrequency { get; }
	}

	public class UserModeProfiles
	{
		internal readonly List<UserModeProfile> All = new List<UserModeProfile> {
			new UserModeProfile ("Custom", UserModeImageType.JPG, 75, 5, 1, 5, -1, "0"),
			new UserModeProfile ("Best quality", UserModeImageType.JPG, 90, 5, 1, 10, -1, "1"),
			new UserModeProfile ("Balanced", UserModeImageType.JPG, 75, 5, 1, 5, 512 * 1024, "2"),
			new UserModeProfile ("Low bandwidth", UserModeImageType.JPG, 50, 3, 1, 3, 128 * 1024, "3"),
			new UserModeProfile ("Minimal", UserModeImageType.JPG, 30, 2, 1, 1, 32 * 1024, "4"),
		};
		public UserModeProfile ByKey (string key) => All.FirstOrDefault (p => p.Key == key);
	}

	public class ProtocolConfig
	{
		internal ProtocolConfig (string name, bool enabled, int port) { Name = name; IsEnabled = enabled; Port = port; }
		public string Name { get; }
		public bool IsEnabled { get; internal set; }
		public int Port { get; internal set; }
	}

	public class Protocols
	{
		internal readonly List<ProtocolConfig> All = new List<ProtocolConfig> { new ProtocolConfig ("TCP", false, 0) };
		public ProtocolConfig ByName (string name) => All.FirstOrDefault (p => p.Name == name);
	}

	public class GatewayConfig
	{
		static readonly DateTime never = DateTime.FromFileTime (0);
		public GatewayConfig () { }
		public int Port { get; set; }
		public string Protocol { get; set; } = "WSS";
		public string StationSpecifier { get; set; } = "";
		public int ControlMode { get; set; } = 1;
		public ProxyCertError CertError { get; set; }
		public int LastStatus { get; set; } = GatewayStatus.NotAttempted;
		public bool IsConnectionActive { get; internal set; }
		public bool IsControlConnection => IsConnectionActive && ControlMode != 0;
		public bool IsDuplicate { get; internal set; }
		public string Address { get; internal set; } = "";
		public string Name { get; internal set; } = "";
		public string Key => string.Format ("{0}:{1}:{2}", Protocol, Port, StationSpecifier);
		// Learned from the gateway's greeting; until then unique to this entry.
		public Guid GatewayGUID { get; internal set; } = Guid.NewGuid ();
		public DateTime LastConnect { get; internal set; } = never;
		public DateTime LastUpdate { get; internal set; } = never;
		public int Ordinal { get; internal set; }
		public string StatusReportingProtocol => Protocol;
		public int SecurityModel { get; internal set; }
	}

	public class GatewayConfigList : IEnumerable<GatewayConfig>
	{
		internal readonly List<GatewayConfig> Items = new List<GatewayConfig> ();
		public int Count { get { lock (Items) return Items.Count; } }
		public GatewayConfig this [int index] { get { lock (Items) return Items [index]; } }
		public void MoveUp (int index) => Swap (index - 1, index);
		public void MoveDown (int index) => Swap (index, index + 1);
		void Swap (int a, int b)
		{
			lock (Items) {
				if (a < 0 || b >= Items.Count) return;
				(Items [a], Items [b]) = (Items [b], Items [a]);
			}
			Settings.Instance.Changed (SettingsID.GatewayConfigs);
		}
		public IEnumerator<GatewayConfig> GetEnumerator () { lock (Items) return Items.ToList ().GetEnumerator (); }
		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();
	}

	public delegate void SettingsChangedHandler (int id);

	// The host's settings, kept in memory by the setters and written through
	// PrxConfig.Global.Handler by SaveSettings.
	public class Settings
	{
		static Settings instance;
		public static Settings Instance => instance ?? (instance = new Settings ());
		internal static bool Loaded => instance != null;

		readonly Dictionary<string, string> values = new Dictionary<string, string> ();
		readonly Dictionary<string, string> tags = new Dictionary<string, string> ();
		public event SettingsChangedHandler SettingsChangedOccasionally;
		public UserModeProfiles UserModeProfiles { get; } = new UserModeProfiles ();
		public GatewayConfigList GatewayConfigs { get; } = new GatewayConfigList ();
		public Protocols Protocols { get; } = new Protocols ();

		internal void Changed (SettingsID id) => SettingsChangedOccasionally?.Invoke ((int)id);

		string Get (string key, string dflt) { lock (values) return values.TryGetValue (key, out var v) ? v : dflt; }
		int GetInt (string key, int dflt) => int.TryParse (Get (key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : dflt;
		void Set (string key, object value, SettingsID id)
		{
			var text = Convert.ToString (value, CultureInfo.InvariantCulture);
			lock (values) {
				if (values.TryGetValue (key, out var old) && old == text) return;
				values [key] = text;
			}
			Changed (id);
			if (id == SettingsID.StationName) Changed (SettingsID.StationNameEvaluated);
		}

		public string StationName { get => Get ("station_name", ""); set => Set ("station_name", value ?? "", SettingsID.StationName); }
		// The station name with %COMPUTERNAME% and %USERNAME% expanded.
		public string StationNameEvaluated => StationName.Replace ("%COMPUTERNAME%", Environment.MachineName).Replace ("%USERNAME%", Environment.UserName);
		public int HostNotifications { get => GetInt ("host_notifications", 1); set => Set ("host_notifications", value, SettingsID.HostNotifications); }
		public string HostPIN => Made ("host_pin", () => new Random ().Next (0, 1000000).ToString ("D6"));
		public string WorkstationID => Made ("workstation_id", () => Guid.NewGuid ().ToString ("D").ToUpperInvariant ());
		public string CurrentProfileKey { get => Get ("current_profile", "2"); set => Set ("current_profile", value, SettingsID.RCUserModeActiveProfile); }
		public int Permission { get => GetInt ("permission", 0); set => Set ("permission", value, SettingsID.Permission); }
		public int GrantTime { get => GetInt ("grant_time", 30); set => Set ("grant_time", value, SettingsID.GrantTime); }
		public int RequestTime { get => GetInt ("request_time", 30); set => Set ("request_time", value, SettingsID.RequestTime); }
		public bool ShowBugPanel { get => Get ("show_bug_panel", "False") == "True"; set => Set ("show_bug_panel", value, SettingsID.ShowBugPanel); }

		// Made once, then kept.
		string Made (string key, Func<string> make)
		{
			var v = Get (key, null);
			if (string.IsNullOrEmpty (v)) {
				lock (values) values [key] = v = make ();
				Global.Handler?.SetValue (key, v);
			}
			return v;
		}

		public Dictionary<string, string> ExtensionTagsAsDictionary {
			get { lock (tags) return new Dictionary<string, string> (tags); }
			set {
				lock (tags) { tags.Clear (); foreach (var kv in value) tags [kv.Key] = kv.Value; }
				Changed (SettingsID.ExtensionTags);
			}
		}

		public void AddGatewayConfig (GatewayConfig config, int index)
		{
			lock (GatewayConfigs.Items) {
				if (index < 0 || index > GatewayConfigs.Items.Count) GatewayConfigs.Items.Add (config);
				else GatewayConfigs.Items.Insert (index, config);
			}
			Changed (SettingsID.GatewayConfigs);
		}

		public void DeleteGatewayConfig (GatewayConfig config)
		{
			lock (GatewayConfigs.Items) GatewayConfigs.Items.Remove (config);
			Changed (SettingsID.GatewayConfigs);
		}

		public string[] GetApplicationOptions () => new[] { "RemoteControl", "Clipboard" };

		// The values of a settings document (key=value lines) or of the saved configuration.
		static readonly string[] keys = { "station_name", "host_notifications", "host_pin", "workstation_id", "current_profile", "permission", "grant_time", "request_time", "show_bug_panel", "gateways", "tags", "profile_0", "tcp_port" };

		public void Load (IDictionary<string, string> document)
		{
			foreach (var key in document.Keys)
				if (!keys.Contains (key))
					throw new FormatException ("Unknown setting: " + key);
			lock (values) foreach (var kv in document) values [kv.Key] = kv.Value;
			if (document.TryGetValue ("gateways", out var gws)) {
				lock (GatewayConfigs.Items) {
					GatewayConfigs.Items.Clear ();
					foreach (var g in gws.Split (new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
						var p = g.Split (',');
						if (p.Length < 3 || !int.TryParse (p [1], out var port))
							throw new FormatException ("Bad gateway: " + g);
						var cfg = new GatewayConfig { Protocol = p [0], Port = port, StationSpecifier = p [2], ControlMode = p.Length > 3 ? int.Parse (p [3], CultureInfo.InvariantCulture) : 1 };
						// The certificate decided on: the action, then the error, thumbprint and name.
						if (p.Length > 4 && Enum.TryParse<CertErrorAction> (p [4], out var action))
							cfg.CertError = new ProxyCertError (p.Length > 5 ? int.Parse (p [5], NumberStyles.HexNumber) : 0,
								p.Length > 7 && p [6].Length > 0 ? new ProxyCertificate (Uri.UnescapeDataString (p [7]), p [6]) : null) { Action = action };
						GatewayConfigs.Items.Add (cfg);
					}
				}
			}
			if (document.TryGetValue ("tags", out var t))
				lock (tags) {
					tags.Clear ();
					foreach (var pair in t.Split (new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
						var kv = pair.Split (new[] { '=' }, 2);
						tags [Uri.UnescapeDataString (kv [0])] = kv.Length > 1 ? Uri.UnescapeDataString (kv [1]) : "";
					}
				}
			if (document.TryGetValue ("profile_0", out var prof)) {
				var p = prof.Split (',').Select (int.Parse).ToArray ();
				var custom = UserModeProfiles.ByKey ("0");
				custom.ImageQuality = p [0]; custom.CaptureFrequency = p [1]; custom.BandwidthLimit = p [2];
			}
			if (document.TryGetValue ("tcp_port", out var tcp) && int.TryParse (tcp, out var tcpPort)) {
				var proto = Protocols.ByName ("TCP");
				proto.Port = tcpPort; proto.IsEnabled = tcpPort > 0;
			}
		}

		public void LoadSaved ()
		{
			var doc = new Dictionary<string, string> ();
			if (Global.Handler != null)
				foreach (var key in keys)
					if (Global.Handler.GetValue (key, out var v) && v != null)
						doc [key] = v;
			Load (doc);
		}

		static string CertFields (ProxyCertError e)
			=> e == null ? "" : string.Join (",", e.Action, e.Error.ToString ("X8"), e.Cert?.Thumbprint ?? "", Uri.EscapeDataString (e.Cert?.Name ?? ""));

		public void SaveSettings ()
		{
			var handler = Global.Handler;
			if (handler == null)
				return;
			lock (values) foreach (var kv in values) handler.SetValue (kv.Key, kv.Value);
			handler.SetValue ("gateways", string.Join (";", GatewayConfigs.Select (g => string.Join (",", g.Protocol, g.Port, g.StationSpecifier, g.ControlMode, CertFields (g.CertError)))));
			lock (tags) handler.SetValue ("tags", string.Join (";", tags.Select (kv => Uri.EscapeDataString (kv.Key) + "=" + Uri.EscapeDataString (kv.Value))));
			var custom = UserModeProfiles.ByKey ("0");
			handler.SetValue ("profile_0", string.Join (",", custom.ImageQuality, custom.CaptureFrequency, custom.BandwidthLimit));
		}
	}
}

namespace Proxy.Mono.Host { public static class HostNamespace { } }
namespace Proxy.Mono.Host.Services { public static class ServicesNamespace { } }
namespace Proxy.Mono.Host.Interface { public static class InterfaceNamespace { } }
namespace Proxy.Mono.Host.PhEnum { public static class PhEnumNamespace { } }
namespace Proxy.Mono.Common.MsgServer { public static class MsgServerNamespace { } }
namespace Proxy.Mono.Platform { public static class PlatformNamespace { } }
namespace Proxy.Mono.Platforms.Common { public static class PlatformsCommonNamespace { } }
namespace Proxy.Mono.Networking.Common { public static class NetworkingCommonNamespace { } }
