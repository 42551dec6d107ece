// Replacement for the vendor's remote-control server: it connects out to each configured gateway
// over real sockets on this machine (plain TCP, or TLS for WSS/SSL) and reports what happened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Host.PhSettings
{
	public enum ReportingModuleEventCode { Stat_Rpt_Idle, Stat_Rpt_Resolve_Gw, Stat_Rpt_Gw_Resolved, Stat_Rpt_Connect_Gw, Stat_Rpt_Gw_Connected, Stat_Rpt_Upd_Gw_Cfg }

	public class StatRpt
	{
		public static StatRpt Instance { get; } = new StatRpt ();
		public delegate void OnStatusReportingProgress (ReportingModuleEventCode eventCode, string info);
		public event OnStatusReportingProgress StatusReportingProgress;
		public Tuple<ReportingModuleEventCode, string> LastStatusReportingProgress { get; private set; }

		internal void Report (ReportingModuleEventCode code, string info)
		{
			LastStatusReportingProgress = Tuple.Create (code, info);
			StatusReportingProgress?.Invoke (code, info);
		}
	}
}

namespace Proxy.Mono.Host.PhServer
{
	public class AppIdEventArgs : EventArgs
	{
		public AppIdEventArgs (Guid id) { Id = id; }
		public Guid Id { get; }
	}

	public interface IHostApplication
	{
		event EventHandler<AppIdEventArgs> ApplicationDisconnected;
		void Start ();
		bool Stop ();
		Guid Id { get; }
		string Application { get; }
		Proxy.Mono.Transport.PrxNetClient.ClientApplication ClientApplicationInstance { get; }
	}

	// One attempt to reach a gateway: DNS, then TCP, then TLS for WSS and SSL.
	static class GatewayLink
	{
		public static int StandardPort (string protocol) => protocol == "TCP" ? 5002 : 443;

		public class Result
		{
			public int HResult;
			public string Message = "";
			public string Address = "";
			public ProxyCertError CertError;
			public Stream Stream;
			public TcpClient Client;
		}

		public static async Task<Result> Connect (string protocol, int port, string station, ProxyCertError previous, Action<ReportingModuleEventCode, string> progress, CancellationToken cancel)
		{
			var r = new Result ();
			var host = station;
			int colon = station.LastIndexOf (':');
			if (colon > 0 && int.TryParse (station.Substring (colon + 1), out var p)) { host = station.Substring (0, colon); port = port == 0 ? p : port; }
			if (port == 0) port = StandardPort (protocol);
			try {
				progress (ReportingModuleEventCode.Stat_Rpt_Resolve_Gw, station);
				// An empty station is a name that cannot be resolved, not this machine.
				if (host.Length == 0)
					throw new SocketException ((int)SocketError.HostNotFound);
				var addresses = await Dns.GetHostAddressesAsync (host, cancel);
				var address = addresses.FirstOrDefault (a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First ();
				r.Address = address + ":" + port;
				progress (ReportingModuleEventCode.Stat_Rpt_Gw_Resolved, r.Address);
				progress (ReportingModuleEventCode.Stat_Rpt_Connect_Gw, r.Address);
				r.Client = new TcpClient (address.AddressFamily);
				using (var timeout = CancellationTokenSource.CreateLinkedTokenSource (cancel)) {
					timeout.CancelAfter (10000);
					try { await r.Client.ConnectAsync (address, port, timeout.Token); }
					catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { throw new SocketException ((int)SocketError.TimedOut); }
				}
				r.Stream = r.Client.GetStream ();
				if (protocol == "WSS" || protocol == "SSL") {
					X509Certificate2 presented = null;
					SslPolicyErrors errors = SslPolicyErrors.None;
					var ssl = new SslStream (r.Stream, false, (s, cert, chain, e) => {
						presented = cert == null ? null : new X509Certificate2 (cert);
						errors = e;
						if (e == SslPolicyErrors.None || previous?.Action == CertErrorAction.ACCEPT_ANY)
							return true;
						return previous?.Action == CertErrorAction.ACCEPT_THIS && previous.Cert?.Thumbprint == presented?.Thumbprint;
					});
					try {
						await ssl.AuthenticateAsClientAsync (host);
					} catch (Exception) when (errors != SslPolicyErrors.None) {
						r.CertError = new ProxyCertError (CertHResult (errors), new ProxyCertificate (presented?.Subject, presented?.Thumbprint));
						throw new AuthenticationFailed (r.CertError.Error);
					}
					if (errors != SslPolicyErrors.None)
						r.CertError = previous;
					r.Stream = ssl;
				}
				progress (ReportingModuleEventCode.Stat_Rpt_Gw_Connected, r.Address);
				r.HResult = HRESULT.S_OK;
			} catch (Exception e) {
				r.Client?.Dispose ();
				r.Client = null;
				r.Stream = null;
				r.HResult = ErrorOf (e);
				r.Message = HRESULT.GetProxyErrorString (r.HResult);
				if (r.Message.Length == 0) r.Message = e.Message;
			}
			return r;
		}

		class AuthenticationFailed : Exception { public AuthenticationFailed (int hr) { HResult = hr; } }

		static int CertHResult (SslPolicyErrors e)
			=> e.HasFlag (SslPolicyErrors.RemoteCertificateNameMismatch) ? HRESULT.E_CERT_NAME_MISMATCH
				: e.HasFlag (SslPolicyErrors.RemoteCertificateChainErrors) ? HRESULT.E_CERT_UNTRUSTED : HRESULT.E_CERT_INVALID;

		static int ErrorOf (Exception e)
		{
			switch (e) {
			case AuthenticationFailed a: return a.HResult;
			case SocketException s when s.SocketErrorCode == SocketError.ConnectionRefused: return HRESULT.E_CONNECTION_REFUSED;
			case SocketException s when s.SocketErrorCode == SocketError.TimedOut: return HRESULT.E_TIMEOUT;
			case SocketException s when s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.TryAgain || s.SocketErrorCode == SocketError.NoData: return HRESULT.E_HOST_NOT_FOUND;
			default: return HRESULT.E_FAIL;
			}
		}
	}

	public class Server
	{
		public static Server Instance { get; } = new Server ();
		readonly object gate = new object ();
		readonly HashSet<GatewayConfig> attempted = new HashSet<GatewayConfig> ();
		readonly List<Link> openLinks = new List<Link> ();
		CancellationTokenSource cancel;

		// Raised whenever a gateway's status changes.
		public event EventHandler StatusChanged;
		// Raised when a gateway tells this host to stop.
		public event EventHandler StopRequested;
		// What the host installs: its clipboard services and the application for each session.
		public Proxy.Mono.Common.PrxClipboard.ClipboardServices ClipboardServices { get; set; }
		public Func<Proxy.Mono.Transport.PrxNetClient.ClientApplication, IHostApplication> ApplicationFactory { get; set; }
		public bool Running { get; private set; }

		public void Start ()
		{
			if (!Running)
				Settings.Instance.SettingsChangedOccasionally += OnSettingsChanged;
			Running = true;
			Connect ();
		}

		// Gateways added to the list are reached at once; removed ones are let go.
		void OnSettingsChanged (int id)
		{
			if (id != (int)SettingsID.GatewayConfigs || !Running)
				return;
			var configs = Settings.Instance.GatewayConfigs.ToList ();
			CancellationToken token;
			lock (gate) {
				token = cancel.Token;
				foreach (var gone in openLinks.Where (l => !configs.Contains (l.Gateway)).ToList ())
					gone.Tcp.Dispose ();
			}
			foreach (var gw in configs.Where (g => attempted.Add (g)))
				Task.Run (() => ConnectGateway (gw, token));
		}

		public void Stop ()
		{
			if (Running)
				Settings.Instance.SettingsChangedOccasionally -= OnSettingsChanged;
			Running = false;
			Disconnect ();
		}

		// Reaches each gateway that has no open link: all of them at the start and after a suspend.
		void Connect ()
		{
			CancellationToken token;
			GatewayConfig[] linked;
			lock (gate) {
				if (cancel == null || cancel.IsCancellationRequested)
					cancel = new CancellationTokenSource ();
				token = cancel.Token;
				linked = openLinks.Select (l => l.Gateway).ToArray ();
			}
			foreach (var gw in Settings.Instance.GatewayConfigs.Except (linked)) {
				attempted.Add (gw);
				Task.Run (() => ConnectGateway (gw, token));
			}
		}

		void Disconnect ()
		{
			lock (gate) {
				cancel?.Cancel ();
				foreach (var l in openLinks) l.Tcp.Dispose ();
				openLinks.Clear ();
				attempted.Clear ();
			}
			foreach (var gw in Settings.Instance.GatewayConfigs)
				gw.IsConnectionActive = false;
			StatusChanged?.Invoke (this, EventArgs.Empty);
		}

		async Task ConnectGateway (GatewayConfig gw, CancellationToken token)
		{
			gw.LastStatus = GatewayStatus.NotAttempted;
			gw.LastUpdate = DateTime.Now;
			var r = await GatewayLink.Connect (gw.Protocol, gw.Port, gw.StationSpecifier, gw.CertError, StatRpt.Instance.Report, token);
			if (token.IsCancellationRequested) { r.Client?.Dispose (); return; }
			gw.Address = r.Address;
			gw.LastStatus = r.HResult;
			gw.LastUpdate = DateTime.Now;
			if (r.CertError != null) gw.CertError = r.CertError;
			if (r.Client != null) {
				gw.LastConnect = DateTime.Now;
				gw.IsConnectionActive = true;
				gw.Name = gw.StationSpecifier;
				StatRpt.Instance.Report (ReportingModuleEventCode.Stat_Rpt_Upd_Gw_Cfg, gw.StationSpecifier);
			}
			Settings.Instance.Changed (SettingsID.GatewayStatus);
			StatusChanged?.Invoke (this, EventArgs.Empty);
			if (r.Stream != null)
				await Serve (gw, r, token);
		}

		// Serves the gateway's lines until it closes the link (README: the gateway link).
		async Task Serve (GatewayConfig gw, GatewayLink.Result r, CancellationToken token)
		{
			var link = new Link (gw, r.Stream) { Tcp = r.Client, Peer = r.Client.Client.LocalEndPoint?.ToString () };
			lock (gate) openLinks.Add (link);
			try {
				link.Send ("host {0} {1}", Settings.Instance.WorkstationID, Settings.Instance.StationNameEvaluated.Replace (' ', '_'));
				var reader = new StreamReader (r.Stream);
				string line;
				while (!token.IsCancellationRequested && (line = await reader.ReadLineAsync (token)) != null) {
					var words = line.Trim ().Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (words.Length > 0 && !Handle (link, words, line.Trim ()))
						break;
				}
			} catch (Exception) { }
			link.Closed ();
			bool othersUp;
			lock (gate) {
				openLinks.Remove (link);
				othersUp = openLinks.Any (l => l.Gateway == gw);
			}
			if (link.ClipEvents) { link.ClipEvents = false; UpdateClipboardEvents (); }
			r.Client.Dispose ();
			// Only the gateway's last link ending marks it.
			if (token.IsCancellationRequested || othersUp)
				return;
			gw.IsConnectionActive = false;
			gw.LastStatus = HRESULT.E_FAIL;
			gw.LastUpdate = DateTime.Now;
			Settings.Instance.Changed (SettingsID.GatewayStatus);
			StatusChanged?.Invoke (this, EventArgs.Empty);
		}

		// One gateway's open link; what the host sends reaches the gateway as lines.
		class Link
		{
			public readonly GatewayConfig Gateway;
			readonly Stream stream;
			public Link (GatewayConfig gw, Stream s) { Gateway = gw; stream = s; }
			public readonly object Gate = new object ();
			public TextWriter Writer => writer ?? (writer = TextWriter.Synchronized (new StreamWriter (stream) { AutoFlush = true, NewLine = "\n" }));
			TextWriter writer;
			public void Send (string format, params object[] args) { try { Writer.WriteLine (format, args); } catch (Exception) { } }
			public TcpClient Tcp;
			public string Peer;
			// The clipboard channel: whether local changes are told, the data object served or
			// filled, and the peer's answers awaited.
			public bool ClipEvents;
			public Proxy.Mono.Transport.MsgServer.ClipboardMessageServer Clip;
			public readonly Dictionary<(uint, int), TaskCompletionSource<byte[]>> Wants = new Dictionary<(uint, int), TaskCompletionSource<byte[]>> ();
			// The session on this link, if one is open.
			public ClientApplication Client;
			public ActiveUserRecord User;
			public void Closed () => Instance.EndSession (this);
		}

		// Opens a remote-control session for a user on this link; the host makes its application.
		void OpenSession (Link link, string user, string application, bool viewOnly)
		{
			EndSession (link);
			var client = new ClientApplication (link.Writer);
			client.CurrentConnection.Application = application;
			client.CurrentConnection.Peer.DisplayName = link.Gateway.Name;
			link.Client = client;
			link.User = new ActiveUserRecord { AuthenticatedName = user, ActiveServices = viewOnly ? 1 : 2, Address = link.Peer, Gateway = link.Gateway.Name };
			ActiveUsers.Instance.Add (link.User);
			var app = ApplicationFactory?.Invoke (client);
			link.Send ("session {0}", app?.Id);
			app?.Start ();
		}

		void EndSession (Link link)
		{
			ClientApplication client;
			lock (gate) {
				client = link.Client;
				link.Client = null;
			}
			if (client == null)
				return;
			try {
				client.RaiseDisconnected ();
			} finally {
				ActiveUsers.Instance.Remove (link.User);
			}
		}

		static WireProtocolViewerEnteredJointArgs Viewer<T> (string[] w) where T : WireProtocolViewerEnteredJointArgs, new ()
			=> new T { TypeFlags = int.Parse (w [1]), DisplayName = w [2], AuthenticatedName = w [3], Address = w [4] };

		// One line from the gateway; false ends the link.
		bool Handle (Link link, string[] words, string line)
		{
			var gw = link.Gateway;
			switch (words [0]) {
			case "hello" when words.Length >= 3 && Guid.TryParse (words [2], out var guid):
				gw.Name = words [1];
				gw.GatewayGUID = guid;
				Settings.Instance.Changed (SettingsID.GatewayStatus);
				StatusChanged?.Invoke (this, EventArgs.Empty);
				return true;
			case "stop":
				StopRequested?.Invoke (this, EventArgs.Empty);
				return true;
			case "dh":
				return KeyExchange (link, words);
			case "clip-events" when words.Length == 2:
				link.ClipEvents = words [1] == "on";
				UpdateClipboardEvents ();
				return true;
			case "clip-protocol":
				var known = ClipboardServices.GetClipboardProtocol (out var protocol, out var port);
				link.Send ("clip-protocol {0} {1}", known ? protocol.ToString () : "none", port);
				return true;
			case "clip-get":
				var local = new Proxy.Mono.Transport.MsgServer.ClipboardMessageServer ();
				ClipboardServices.CaptureLocalClipboard (local).Wait ();
				link.Clip = local;
				foreach (var f in local.DataObject.Formats)
					link.Send ("clip-format {0} {1} {2} {3}", f.format_, Uri.EscapeDataString (f.name_.Length > 0 ? f.name_ : local.DataObject.FormatName (f.format_)), f.index_, f.size_);
				link.Send ("clip-formats-end");
				return true;
			case "clip-data" when words.Length == 3: {
				var f = link.Clip?.DataObject.GetCacheEntry (new FormatEtc (uint.Parse (words [1]), "", int.Parse (words [2]), true, Tymed.TYMED_HGLOBAL, 1));
				link.Send ("clip-data {0} {1} {2}", words [1], words [2], f?.data_ == null ? "-" : Convert.ToBase64String (f.data_));
				return true;
			}
			case "clip-file" when words.Length == 3 && link.Clip != null:
				var index = int.Parse (words [1]);
				var hr = link.Clip.DataObject.StreamFile (index, int.Parse (words [2]), b => link.Send ("clip-file-data {0} {1}", index, Convert.ToBase64String (b)));
				link.Send ("clip-file-end {0} {1:X8}", index, hr);
				return true;
			case "clip-put":
				var offered = words.Skip (1).Select (w => w.Split (':')).Select (w => new FormatEtc (uint.Parse (w [0]), Uri.UnescapeDataString (w [1]), int.Parse (w [2]), false, Tymed.TYMED_HGLOBAL, 1)).ToList ();
				var remote = new Proxy.Mono.Transport.MsgServer.ClipboardMessageServer { PeerFormats = () => offered, PeerData = f => Want (link, f) };
				link.Clip = remote;
				Task.Run (async () => { await ClipboardServices.GetClientClipboard (remote); link.Send ("clip-put-done"); });
				return true;
			case "clip-give" when words.Length == 4:
				TaskCompletionSource<byte[]> want;
				lock (link.Wants)
					if (link.Wants.Remove ((uint.Parse (words [1]), int.Parse (words [2])), out want))
						want.TrySetResult (words [3] == "-" ? null : Convert.FromBase64String (words [3]));
				return true;
			case "clip-errors":
				foreach (var (message, error) in link.Clip?.DataObject.Errors () ?? new List<(string, int)> ())
					link.Send ("clip-error {0:X8} {1}", error, Uri.EscapeDataString (message));
				link.Send ("clip-errors-end");
				return true;
			case "session" when words.Length >= 3:
				OpenSession (link, words [1], words [2], words.Length > 3 && words [3] == "view");
				return true;
			case "end":
				EndSession (link);
				return true;
			}
			var c = link.Client;
			if (c == null) {
				link.Send ("no-session {0}", words [0]);
				return true;
			}
			switch (words [0]) {
			case "begin-reading":
				c.RaiseBeginReading ();
				break;
			case "start":
				c.RaiseRequestStart ();
				break;
			case "input" when words.Length == 2:
				c.Incoming.Add (Convert.FromHexString (words [1]));
				break;
			case "pause" when words.Length >= 5:
				c.RaisePause (new WireProtocolPauseTime { PauseID = uint.Parse (words [1]), Flags = uint.Parse (words [2]), TextAttributes = byte.Parse (words [3]),
					WhitespaceAttributes = byte.Parse (words [4]), Message = string.Join (" ", words.Skip (5)).Replace ("\\n", "\n") });
				break;
			case "resume" when words.Length == 2:
				c.RaiseResume (new WireProtocolResumeTime { PauseID = uint.Parse (words [1]) });
				break;
			case "autocheckpoint" when words.Length == 5:
				c.RaiseAutocheckpoint (new WireProtocolRequestAutocheckpoint { IdAlgorithm = ushort.Parse (words [1]), MinCheckpointBytes = uint.Parse (words [2]),
					MaxCheckpointBytes = uint.Parse (words [3]), CheckpointSeconds = uint.Parse (words [4]) });
				break;
			case "screen" when words.Length == 7:
				c.RaiseScreenParameters (new WireProtocolScreenParameters { OverrideHostSettings = words [1] == "1", ImageQuality = int.Parse (words [2]),
					CaptureFreq = int.Parse (words [3]), FgFreq = int.Parse (words [4]), BgFreq = int.Parse (words [5]), BandwidthLimit = int.Parse (words [6]) });
				break;
			case "join" when words.Length == 5:
				c.RaiseJoined (Viewer<WireProtocolViewerEnteredJointArgs> (words));
				break;
			case "leave" when words.Length == 5:
				c.RaiseLeft ((WireProtocolViewerLeftJointArgs)Viewer<WireProtocolViewerLeftJointArgs> (words));
				break;
			default:
				link.Send ("unknown {0}", words [0]);
				break;
			}
			return true;
		}

		// The gateway sends p, g and its public key (hex, "-" for none); the host answers with its
		// public key and the first 8 bytes of the SHA-256 of the shared secret. A failed exchange
		// refuses the link.
		bool KeyExchange (Link link, string[] words)
		{
			var factory = Proxy.Mono.Transport.Security.DiffieHellmanProvider.Factory;
			try {
				byte[] Hex (string w) => w == "-" ? new byte[0] : Convert.FromHexString (w);
				if (words.Length != 4)
					throw new FormatException ("Expected p, g and a public key.");
				using (var dh = factory.Create ()) {
					if (!dh.Init (Hex (words [1]), Hex (words [2]), 256))
						throw new InvalidOperationException ("Bad Diffie-Hellman parameters.");
					var pub = dh.CreateKeyExchange ();
					var secret = dh.DecryptKeyExchange (Hex (words [3]));
					var print = System.Security.Cryptography.SHA256.HashData (secret).Take (8).ToArray ();
					link.Send ("dh {0} {1}", Convert.ToHexString (pub), Convert.ToHexString (print));
				}
				return true;
			} catch (Exception e) {
				Proxy.Mono.Utility.Debug.Log.WriteError ("Key exchange with gateway {0} failed: {1}", link.Gateway.StationSpecifier, e.Message);
				link.Send ("dh-error {0}", e.Message);
				return false;
			}
		}

		// The peer's data for one of its formats, asked for when the Mac pastes.
		static async Task<byte[]> Want (Link link, FormatEtc f)
		{
			var want = new TaskCompletionSource<byte[]> (TaskCreationOptions.RunContinuationsAsynchronously);
			lock (link.Wants) link.Wants [(f.format_, f.index_)] = want;
			link.Send ("clip-want {0} {1}", f.format_, f.index_);
			return await Task.WhenAny (want.Task, Task.Delay (30000)) == want.Task ? want.Task.Result : null;
		}

		bool clipboardSubscribed;

		// Local pasteboard changes are told to the links that asked for them.
		void UpdateClipboardEvents ()
		{
			bool any;
			lock (gate) {
				any = openLinks.Any (l => l.ClipEvents);
				if (!clipboardSubscribed) {
					clipboardSubscribed = true;
					ClipboardServices.ContentsChanged += () => {
						foreach (var l in openLinks.ToArray ().Where (l => l.ClipEvents))
							l.Send ("clip-changed");
					};
				}
			}
			ClipboardServices.EnableContentsChangedEvents (any);
		}

		public void ResendHostStatusToGateways ()
		{
			if (!Running) return;
			Disconnect ();
			Connect ();
		}

		public void SystemSuspend () => Disconnect ();
		public void SystemResume () { if (Running) Connect (); }

		// Ends the open sessions; their gateways are told why.
		public void TerminateConnection (int reason)
		{
			Link[] open;
			lock (gate) open = openLinks.Where (l => l.Client != null).ToArray ();
			foreach (var link in open) {
				link.Send ("terminated {0:X8}", reason);
				Task.Run (() => EndSession (link));
			}
		}
		public void SignalReverseConnection (string reference)
		{
			foreach (var l in openLinks.ToArray ())
				l.Send ("reverse {0}", reference);
		}
	}

	public class ActiveUserRecord
	{
		public string AuthenticatedName { get; internal set; }
		public int ActiveServices { get; internal set; }
		public string Address { get; internal set; }
		public string Gateway { get; internal set; }
	}

	public class ActiveUserEventArgs : EventArgs
	{
		public ActiveUserEventArgs (ActiveUserRecord record) { Record = record; }
		public ActiveUserRecord Record { get; }
	}

	public class ActiveUsers
	{
		public static ActiveUsers Instance { get; } = new ActiveUsers ();
		readonly List<ActiveUserRecord> records = new List<ActiveUserRecord> ();
		public List<ActiveUserRecord> Records { get { lock (records) return records.ToList (); } }

		internal void Add (ActiveUserRecord r)
		{
			lock (records) records.Add (r);
			ActiveUserAdded?.Invoke (this, new ActiveUserEventArgs (r));
			RecordsChanged?.Invoke (this, EventArgs.Empty);
		}

		internal void Remove (ActiveUserRecord r)
		{
			lock (records) if (!records.Remove (r)) return;
			ActiveUserRemoved?.Invoke (this, new ActiveUserEventArgs (r));
			RecordsChanged?.Invoke (this, EventArgs.Empty);
		}
		public event EventHandler<ActiveUserEventArgs> ActiveUserAdded;
		public event EventHandler<ActiveUserEventArgs> ActiveUserRemoved;
		public event EventHandler<ActiveUserEventArgs> ActiveUserChanged;
		public event EventHandler RecordsChanged;
	}

	public delegate void TestGatewayConnectionReportHandler (string protocol, int port, string station, int hResult, string message, ProxyCertError certError);

	// One test of a gateway definition, reported once off the main thread.
	public class TestStatusReportingClient
	{
		readonly string protocol, station;
		readonly int port;
		readonly CancellationTokenSource cancel = new CancellationTokenSource ();
		public TestStatusReportingClient (string protocol, int port, string stationSpecifier, object a, object b)
		{
			this.protocol = protocol; this.port = port; station = stationSpecifier;
		}
		public event TestGatewayConnectionReportHandler TestGatewayConnectionReport;

		public void TestGatewayConnection (object arg)
		{
			Task.Run (async () => {
				var r = await GatewayLink.Connect (protocol, port, station, null, (c, i) => { }, cancel.Token);
				r.Client?.Dispose ();
				// A gateway reached whose certificate failed is reported as reachable, with the error.
				if (!cancel.IsCancellationRequested)
					TestGatewayConnectionReport?.Invoke (protocol, port, station, r.CertError != null ? 0 : r.HResult, r.Message, r.CertError);
			});
		}

		public void Cancel () => cancel.Cancel ();
	}
}
