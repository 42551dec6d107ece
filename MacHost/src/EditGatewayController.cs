using Foundation;
using AppKit;
using System;
using System.Collections.Generic;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhEnum;
using PrxConfig = Proxy.Mono.Utility.PrxConfig;

namespace MacHost {
	public partial class EditGatewayController {

		/// <summary>
		/// Initialize currently does nothing, so this path leaves Port, Protocol and the other
		/// values at their defaults.
		/// </summary>
		public EditGatewayController (IntPtr handle) : base (handle) {
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public EditGatewayController (NSCoder coder) : base (coder) {
			Initialize ();
		}

		/// <summary>
		/// A new gateway defaults to port 0, which shows as "&lt;Standard&gt;", and to the "WSS"
		/// protocol.
		/// </summary>
		public EditGatewayController () : base ("EditGateway") {
			OriginalPort = Port = 0;
			OriginalProtocol = Protocol = "WSS";
			OriginalStationSpecifier = StationSpecifier = "";
			IsChanged = false;
			IsCanceled = false;
			Initialize ();
		}

		/// <summary>
		/// Null protocol or station values become empty strings, so that AwakeFromNib can hand them
		/// to NSString and text fields.
		/// </summary>
		public EditGatewayController (int port, string protocol, string stationSpecifier) : base ("EditGateway") {
			OriginalPort = Port = port;
			OriginalProtocol = Protocol = protocol ?? "";
			OriginalStationSpecifier = StationSpecifier = stationSpecifier ?? "";
			IsChanged = false;
			IsCanceled = false;
			Initialize ();
		}

		void Initialize () {
		}

		TestStatusReportingClient testClient = null;

		private bool inGatewayTest;

		public override void AwakeFromNib() {
			//Initialization code here.
			txtTestingLabel.Hidden = true;

			btnOk.Activated += new EventHandler(HandleOk);
			btnCancel.Activated += new EventHandler(HandleCancel);

			comboPort.Add ( StandardPort );

			string values;
			// known_gateway_ports is a comma-separated list such as "443,8443". Empty entries are
			// skipped, int.Parse throws on any other entry that is not numeric, and entries that
			// are 0 are skipped.
			PrxConfig.Global.Handler.GetValue("known_gateway_ports", out values);

			if (values != null) {
				// Parse values to add.
				foreach (var PortNum in new List<string>(values.Split (new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))) {
					if (int.Parse (PortNum) != 0) {
						comboPort.Add ( new NSString(PortNum));
					}
				}
			}

			//Should we establish our current port?
			if (Port == 0) {
				// A port of 0 stands for the standard port and selects the "<Standard>" entry.
				comboPort.Select(StandardPort);
			} else {
				// The current port is added to the list, even if it is already there, so the
				// selection always has an item to match.
				NSString item = new NSString (Port.ToString ());
				comboPort.Add (item);
				comboPort.Select (item);
			}

			comboProtocol.Select ( new NSString(Protocol));

			txtStationSpecifier.StringValue = StationSpecifier;
		}

		public int OriginalPort { get; private set; }

		public string OriginalProtocol { get; private set; }

		public string OriginalStationSpecifier { get; private set; }

		public int Port { get; private set; }

		public string Protocol { get; private set; }

		public string StationSpecifier { get; private set; }

		/// <summary>
		///   If the Gateway Certificate failed, this is assigned to
		///   to the Accepted Cert Error.
		/// </summary>
		/// <value>The accepted cert error.</value>
		public ProxyCertError AcceptedCertError { get; private set; }

		public new EditGateway Window {
			get { return (EditGateway)base.Window; }
		}

		public bool IsChanged {get; private set;}

		public bool IsCanceled {get; private set;}
	}
}
