/*
 * Runs a window that steps through the gateway configurations now in error, one at a time, and
 * lets the user copy the text, accept a certificate, or ask for the host settings. Each refresh
 * rescans Settings.Instance.GatewayConfigs in FindBestErrorMatch, then updates the message and the
 * 'Error n of m' navigation. A refresh runs when the window loads, on back and forward clicks,
 * after a certificate is accepted, and whenever the parent MainWindowController raises
 * StatusUpdate. OnWillClose drops that subscription and calls StopModal, and InvokeHostSettings
 * tells the caller afterwards whether to open the host settings.
 */
using System;
using Foundation;
using AppKit;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Utility.PrxCom;

namespace MacHost
{
	public partial class GatewayErrorController : NSWindowController
	{
		/// <summary>
		/// Count of failed configurations found by the last scan.
		/// </summary>
		private int numberOfErrors;
		/// <summary>
		/// One-based position of the shown error; 0 means none is selected, and the next scan then
		/// picks the first.
		/// </summary>
		private int currentError;
		/// <summary>
		/// The configuration at position currentError, or null when there are no errors; the
		/// buttons and the text depend on it.
		/// </summary>
		private GatewayConfig currentConfig;
		private Settings settings = Settings.Instance;

		#region Constructors

		// Called when created from unmanaged code
		public GatewayErrorController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public GatewayErrorController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public GatewayErrorController (MainWindowController notificationParent) : base ("GatewayError")
		{
			NotificationParent = notificationParent;
			numberOfErrors = 0;
			currentError = 0;
			currentConfig = null;
			InvokeHostSettings = false;
			// Subscribed here and dropped only in OnWillClose, so the window must close through
			// WillClose to release the parent's reference.
			NotificationParent.StatusUpdate += OnStatusUpdate;
			Initialize ();
		}

		// Shared initialization code
		private void Initialize () {}

		#endregion

		private MainWindowController NotificationParent { get; set; }
		public bool InvokeHostSettings { get; private set; }
		
		public override void AwakeFromNib ()
		{
			btnClose.Activated += OnClose;
			btnAcceptCert.Activated += OnAcceptCert;
			btnEditHostSettings.Activated += OnEditHostSettings;
			btnCopyToClipboard.Activated += OnCopyToClipboard;
			btnErrorBack.Activated += OnErrorBack;
			btnErrorForward.Activated += OnErrorForward;
			Window.WillClose += OnWillClose;
			// The first scan runs with currentError at 0, so the first failed configuration is
			// shown.
			RefreshErrors();
		}

		private void OnStatusUpdate(object sender, EventArgs e)
		{
			RefreshErrors();
		}

		private void RefreshErrors()
		{
			FindBestErrorMatch();
			ShowCurrentError();
			ShowErrorNavigation();
		}

		/// <summary>
		/// When already at the last error, the click does nothing.
		/// </summary>
		private void OnErrorForward(object sender, EventArgs e)
		{
			if(this.currentError < this.numberOfErrors) {
				currentError++;
				RefreshErrors();
			}
		}

		/// <summary>
		/// Going back from 1 sets 0, and the scan then picks the first entry again, so position 1
		/// stays shown.
		/// </summary>
		private void OnErrorBack(object sender, EventArgs e)
		{
			if(this.currentError > 0) {
				currentError--;
				RefreshErrors();
			}
		}

		private void ShowCurrentError()
		{
			// After a scan, a null currentConfig means no failed configuration remains.
			if(this.currentConfig == null) {
				txtErrorMessage.StringValue = "No errors.".tr();
				btnAcceptCert.Enabled = false;
				btnCopyToClipboard.Enabled = false;
			} else {
				ConfigErrorType currentConfigType = Utilities.GetConfigErrorType(this.currentConfig);

				txtErrorMessage.StringValue = GetCurrentErrorText();
				// The accept button is enabled only when the configuration carries a certificate
				// error with a nonzero code.
				btnAcceptCert.Enabled = currentConfigType == ConfigErrorType.CertError;
				btnCopyToClipboard.Enabled = currentConfigType != ConfigErrorType.NoError;
				if(currentConfigType != ConfigErrorType.NoError) {
					txtErrorMessage.StringValue += "You can use the \'Copy Text to Clipboard\' button to copy this text to paste that into an IM window or email to report this problem. If you are instructed to make configuration changes for this Host, use the \'Edit Host Settings...\' button to open the Host Control Panel.\r\n".tr();
				}
			}
		}

		private string GetCurrentErrorText()
		{
			// LastStatus is printed as eight hex digits; for example, 5 shows as 0x00000005.
			switch(Utilities.GetConfigErrorType(this.currentConfig)) {
			case ConfigErrorType.NoError:
				return "No errors.".tr();
			case ConfigErrorType.CertError:
				return string.Format("The Gateway configuration '{0} via {1}' is reporting error code 0x{2:x8}. The error message is: '{3}'. Click on the 'Accept SSL Certificate...' button to fix this problem.\r\n\r\n".tr(),
					currentConfig.StationSpecifier, currentConfig.Protocol, currentConfig.LastStatus, HRESULT.GetProxyErrorString(currentConfig.LastStatus));
			case ConfigErrorType.RegularError:
				return string.Format("The Gateway configuration '{0} via {1}' is reporting error code 0x{2:x8}. The error message is: '{3}'.\r\n\r\n".tr(),
					currentConfig.StationSpecifier, currentConfig.Protocol, currentConfig.LastStatus, HRESULT.GetProxyErrorString(currentConfig.LastStatus));
			default: return "No errors.".tr();
			}
		}

		/// <summary>
		/// A configuration counts as failed only if no configuration with the same GatewayGUID has
		/// a succeeding status, so one good route hides the other failures for that gateway. A
		/// nonzero currentError is kept by position, and one past the end is clamped to the last
		/// entry. Example: with three failures and currentError 5, no entry matches inside the
		/// loop, so it ends at 3 with the third configuration.
		/// </summary>
		private void FindBestErrorMatch()
		{
			this.numberOfErrors = 0;
			this.currentConfig = null;
			GatewayConfig lastConfig = null;
			bool foundCurrentConfig = false;

			GatewayConfigList configs = this.settings.GatewayConfigs;
			foreach(GatewayConfig currentConfig in configs) {
				// SUCCESS and NotAttempted are never listed; NotAttempted is also the value set
				// after a certificate is accepted.
				if(currentConfig.LastStatus == GatewayStatus.SUCCESS || currentConfig.LastStatus == GatewayStatus.NotAttempted) continue;

				bool configFailed = true;
				for(int i = 0; configFailed && i < configs.Count; i++) {
					GatewayConfig gw = configs[i];
					if(gw.GatewayGUID == currentConfig.GatewayGUID && HRESULT.SUCCEEDED(gw.LastStatus)) {
						configFailed = false;
					}
				}

				if(configFailed) {
					numberOfErrors++;
					lastConfig = currentConfig;
					// Once the target is found, the loop keeps going only to finish the count and
					// track the last entry.
					if(foundCurrentConfig) continue;
					if(currentError == 0) {
						currentError = 1;
						this.currentConfig = currentConfig;
						foundCurrentConfig = true;
					}
					if(currentError == numberOfErrors) {
						currentError = numberOfErrors;
						this.currentConfig = currentConfig;
						foundCurrentConfig = true;
					}
				}
			}

			if(numberOfErrors == 0) {
				currentError = 0;
				this.currentConfig = null;
			} else {
				if(!foundCurrentConfig && currentError > 0) {
					currentError = numberOfErrors;
					this.currentConfig = lastConfig;
				}
			}
		}

		private void ShowErrorNavigation()
		{
			// The navigation shows only when there are two or more errors.
			bool hidden = numberOfErrors <= 1;

			btnErrorBack.Hidden = hidden;
			btnErrorForward.Hidden = hidden;
			txtErrorNumbering.Hidden = hidden;
			txtErrorNumbering.StringValue = string.Format("Error {0} of {1}", currentError, numberOfErrors);
		}

		private void OnAcceptCert(object sender, EventArgs e)
		{
			// With nothing to accept, the display is just brought up to date.
			if(this.currentConfig == null || this.currentConfig.CertError == null) {
				RefreshErrors();
				return;
			}

			GatewayCertificateController certCtrl = new GatewayCertificateController(currentConfig.StationSpecifier, currentConfig.CertError);
			certCtrl.Window.MakeKeyAndOrderFront(this);
			// This opens a nested modal session; it returns when the certificate dialog calls
			// StopModal. What follows depends only on the Action that the dialog left.
			NSApplication.SharedApplication.RunModalForWindow(certCtrl.Window);

			//Tell the server the user has accepted the error(either for any cert or particular cert) so the Host will retry.
			if(currentConfig.CertError.Action != CertErrorAction.REJECT) {
				// NotAttempted removes this config from the list on the next refresh, until the
				// server reports a new status.
				currentConfig.LastStatus = GatewayStatus.NotAttempted;
				Server.Instance.ResendHostStatusToGateways();

				// The entries after the removed one move up, so the same position shows the next
				// one; only the last steps back. The refresh then clamps the index against the new
				// total.
				if(currentError >= numberOfErrors)
					currentError--;

				// Example: when showing 3 of 3, the index drops to 2, and the rescan finds 2 left
				// and shows the second.
				RefreshErrors();

				// No errors are left after accepting, so the window closes itself.
				if(this.currentConfig == null) {
					NSApplication.SharedApplication.StopModal();
					Window.Close();
				}
			}
		}

		private void OnEditHostSettings(object sender, EventArgs e)
		{
			// The caller reads this flag after the modal session ends.
			this.InvokeHostSettings = true;
			NSApplication.SharedApplication.StopModal();
			Window.Close();
		}

		private void OnCopyToClipboard(object sender, EventArgs e)
		{
			NSPasteboard.GeneralPasteboard.ClearContents();
			// Only the error text is copied, without the help paragraph that ShowCurrentError
			// adds; with no current configuration the text is "No errors.".
			NSPasteboard.GeneralPasteboard.SetStringForType(GetCurrentErrorText(), "NSStringPboardType");
		}

		private void OnClose(object sender, EventArgs e)
		{
			// Unsubscribing and StopModal happen in OnWillClose, which Close raises.
			Window.Close();
		}

		private void OnWillClose(object sender, EventArgs e)
		{
			NotificationParent.StatusUpdate -= OnStatusUpdate;
			NSApplication.SharedApplication.StopModal();
		}

		public new GatewayError Window
		{
			get { return (GatewayError)base.Window; }
		}
	}
}
