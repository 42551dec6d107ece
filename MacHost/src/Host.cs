using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Proxy.Mono.Common.Host;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxLog;

namespace MacHost
{
	/// <summary>
	/// The host service behind the UI: loads the settings, runs the server and reports its state.
	/// </summary>
	public class Host : IHost
	{
		private const ulong TraceLibrary = 0x200000;
		private readonly IHostUI ui;
		private readonly object permissionLock = new object ();
		private readonly List<IHostApplication> applications = new List<IHostApplication> ();
		private bool started;
		private bool lastGranted;
		private readonly AutoResetEvent permissionAnswered = new AutoResetEvent (false);
		private InstanceLogger instanceLogger;

		public Host (IHostUI ui)
		{
			this.ui = ui;
			// Subscribed before any prompt can open: the UI raises the event without a null check.
			ui.PermissionGrantedEvent += (sender, e) => {
				lastGranted = e.PermissionGranted;
				permissionAnswered.Set ();
			};
		}

		public event EventHandler<NotificationEventArgs> Started;
		public event EventHandler<NotificationEventArgs> Stopped;
		public event EventHandler StatusUpdate;
		public event EventHandler ExitInstance;
		public event EventHandler StopHostInstance;

		/// <summary>
		/// Installs the Mac key exchange and clipboard with the server, then loads the settings the
		/// module state names (a settings URL, else a base64 blob, else the saved ones).
		/// </summary>
		public async Task Initialize ()
		{
			DiffieHellmanProvider.Factory = new DiffieHellmanPrxFactory ();
			Server server = Server.Instance;
			server.ClipboardServices = new ClipboardServicesForMac ();
			server.ApplicationFactory = client => new RCApplication (client, this);
			server.StatusChanged += (sender, e) => OnStatusUpdate ();
			server.StopRequested += (sender, e) => {
				ExitInstance?.Invoke (this, EventArgs.Empty);
				StopHostInstance?.Invoke (this, EventArgs.Empty);
			};

			HostModuleState state = HostModuleState.Instance;
			try {
				string document = null;
				if (!string.IsNullOrEmpty (state.HODSettingsUrl)) {
					using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds (30) })
						document = await http.GetStringAsync (state.HODSettingsUrl);
				} else if (!string.IsNullOrEmpty (state.HODSettingsBlob)) {
					document = Encoding.UTF8.GetString (Convert.FromBase64String (state.HODSettingsBlob));
				}

				if (document != null)
					Settings.Instance.Load (ParseSettings (document));
				else
					Settings.Instance.LoadSaved ();
			} catch (Exception e) {
				Log.WriteError (TraceLibrary, "Initialize Failed to load settings: {0}", e.Message);
				throw new FailedLoadSettingsException (string.Format ("Failed to load the host settings: {0}", e.Message));
			}
		}

		/// <summary>
		/// A settings document: key=value lines; blank lines and lines starting with # are skipped.
		/// </summary>
		public static Dictionary<string, string> ParseSettings (string document)
		{
			var values = new Dictionary<string, string> ();
			foreach (string raw in document.Split ('\n')) {
				string line = raw.Trim ();
				if (line.Length == 0 || line.StartsWith ("#"))
					continue;
				int i = line.IndexOf ('=');
				if (i <= 0)
					throw new FormatException ("Not a key=value line: " + line);
				values [line.Substring (0, i).Trim ()] = line.Substring (i + 1).Trim ();
			}
			return values;
		}

		public void Start ()
		{
			Server.Instance.Start ();
			started = true;
			Started?.Invoke (this, new NotificationEventArgs ());
			OnStatusUpdate ();
		}

		public void Stop ()
		{
			Server.Instance.Stop ();
			started = false;
			Stopped?.Invoke (this, new NotificationEventArgs ());
			OnStatusUpdate ();
		}

		/// <summary>
		/// Not running until started; connected while any gateway link is up; an error when every
		/// configured gateway failed; otherwise running (still trying).
		/// </summary>
		public HostState State {
			get {
				if (!started)
					return HostState.NotRunning;
				GatewayConfig[] gateways = Settings.Instance.GatewayConfigs.ToArray ();
				if (gateways.Any (g => g.IsConnectionActive && g.LastStatus == GatewayStatus.SUCCESS))
					return HostState.ConnectedToGateway;
				if (gateways.Length > 0 && gateways.All (g => g.LastStatus != GatewayStatus.SUCCESS && g.LastStatus != GatewayStatus.NotAttempted))
					return HostState.Error;
				return HostState.Running;
			}
		}

		public HostSharingState SharingState {
			get {
				lock (applications)
					return applications.Count > 0 ? HostSharingState.Sharing : HostSharingState.NotSharing;
			}
		}

		private void ApplicationStarted (IHostApplication app)
		{
			lock (applications)
				applications.Add (app);
			app.ApplicationDisconnected += (sender, e) => {
				lock (applications)
					applications.Remove (app);
				OnStatusUpdate ();
			};
			OnStatusUpdate ();
		}

		private void OnStatusUpdate ()
		{
			StatusUpdate?.Invoke (this, EventArgs.Empty);
		}

		public bool RequiresPermissionToConnect (string Application)
		{
			return Settings.Instance.Permission != 0;
		}

		/// <summary>
		/// Asks the local user and blocks until the answer; one prompt at a time. A granted
		/// session shares this host's screen.
		/// </summary>
		public bool PermissionToConnectGranted (string Application, IHostApplication AppInstance, string Gateway)
		{
			bool granted = true;
			if (RequiresPermissionToConnect (Application)) {
				lock (permissionLock) {
					permissionAnswered.Reset ();
					ui.PermissionToConnectGrantedAsync (Application, AppInstance, Gateway);
					permissionAnswered.WaitOne ();
					granted = lastGranted;
				}
			}
			if (granted)
				ApplicationStarted (AppInstance);
			return granted;
		}

		public void UserNotification (string Title, string Text)
		{
			ui.UserNotification (Title, Text);
		}

		public bool ScreenIsAsleep {
			get { return ui.ScreenIsAsleep; }
		}

		private InstanceLogger Log {
			get {
				if (instanceLogger == null)
					instanceLogger = new InstanceLogger (Debug.Log, this);
				return instanceLogger;
			}
		}
	}
}
