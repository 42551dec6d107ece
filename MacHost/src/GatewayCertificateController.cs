/*
 * Shows one gateway certificate error and lets the user pick how the host should treat it: reject,
 * accept this certificate, or accept any. The constructor keeps the station text and the
 * ProxyCertError, and AwakeFromNib presets the three radio cells from its current Action and
 * formats the message. OK writes the selected choice back into Action on that same CertError,
 * which the caller reads after the modal session ends. Cancel leaves Action as it was and sets
 * Canceled. Both buttons end the modal run before closing, so the caller's RunModalForWindow
 * returns.
 */
using System;

using Foundation;
using AppKit;
using Proxy.Mono.Utility.PrxCom;

namespace MacHost
{
	public partial class GatewayCertificateController : NSWindowController
	{
		#region Constructors
		ProxyCertError CertError;
		string StationSpecifier;
		public bool Canceled { get; private set; }

		// Called when created from unmanaged code
		public GatewayCertificateController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public GatewayCertificateController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public GatewayCertificateController (string stationSpecifier, ProxyCertError certError)
			: base ("GatewayCertificate")
		{
			this.StationSpecifier = stationSpecifier;
			this.CertError = certError;
			this.Canceled = false;
			Initialize ();
		}

		// Shared initialization code
		private void Initialize () { }

		#endregion
		
		public override void AwakeFromNib()
		{
			this.btnOk.Activated += OnOk;
			this.btnCancel.Activated += OnCancel;

			// An Action other than these three leaves the cells in the state the XIB gave them.
			switch(this.CertError.Action) {
			case CertErrorAction.REJECT:
				this.btnReject.State = NSCellStateValue.On;
				this.btnAcceptThis.State = NSCellStateValue.Off;
				this.btnAcceptAny.State = NSCellStateValue.Off;
				break;
			case CertErrorAction.ACCEPT_THIS:
				this.btnReject.State = NSCellStateValue.Off;
				this.btnAcceptThis.State = NSCellStateValue.On;
				this.btnAcceptAny.State = NSCellStateValue.Off;
				break;
			case CertErrorAction.ACCEPT_ANY:
				this.btnReject.State = NSCellStateValue.Off;
				this.btnAcceptThis.State = NSCellStateValue.Off;
				this.btnAcceptAny.State = NSCellStateValue.On;
				break;
			}

			// The format string goes through tr() before formatting, so translations must keep the
			// {0}, {1} and {2} placeholders; an Error of 255 prints as 0x000000ff.
			txtErrorMessage.StringValue = string.Format("Connection was made to:\r\n\r\n{0}\r\n\r\nCertificate evaluation error: 0x{1:x8} - {2}".tr(),
				StationSpecifier, this.CertError.Error, HRESULT.GetProxyErrorString(this.CertError.Error));
		}

		private void OnCancel(object sender, EventArgs e)
		{
			// Action stays untouched on cancel, so a caller that looks only at Action sees the
			// preset value.
			Canceled = true;
			NSApplication.SharedApplication.StopModal();
			Window.Close();
		}

		private void OnOk(object sender, EventArgs e)
		{
			// The cells are checked in this order; if none is on, Action keeps its previous value.
			if(this.btnReject.State == NSCellStateValue.On) {
				this.CertError.Action = CertErrorAction.REJECT;
			} else if(this.btnAcceptThis.State == NSCellStateValue.On) {
				this.CertError.Action = CertErrorAction.ACCEPT_THIS;
			} else if(this.btnAcceptAny.State == NSCellStateValue.On) {
				this.CertError.Action = CertErrorAction.ACCEPT_ANY;
			}

			// StopModal must come before Close so that the RunModalForWindow call that opened this
			// dialog returns to its caller.
			NSApplication.SharedApplication.StopModal();
			Window.Close();
		}

		public new GatewayCertificate Window
		{
			get { return (GatewayCertificate)base.Window; }
		}
	}
}
