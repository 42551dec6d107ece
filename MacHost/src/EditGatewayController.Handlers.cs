/*
 * The gateway-editing dialog's button handlers and connection test. OK checks the port, stores the
 * typed values and closes at once when nothing differs from the Original values; otherwise it
 * starts a connection test whose report is moved to the main thread by InvokeOnMainThread. A good
 * report may first ask about a certificate error, then closes after a one-second timer; a failed
 * one asks whether to keep the profile anyway. testClient and inGatewayTest are shared by the test
 * start, the report and Cancel.
 */
using Foundation;
using AppKit;
using System;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhEnum;

namespace MacHost {
	public partial class EditGatewayController {

		//Important that we do NOT make this opjbect static due to Objective C issues!!!
		readonly NSString StandardPort = new NSString("<Standard>");

		/// <summary>
		/// While a test runs, Cancel only stops the test and restores the inputs; the dialog stays
		/// open and IsCanceled is not set.
		/// </summary>
		void HandleCancel (object sender, EventArgs e)
		{

			if (inGatewayTest && testClient != null) {
				// Detaching first keeps a report raised after Cancel from reaching the handler,
				// which would dereference the now-null testClient.
				testClient.TestGatewayConnectionReport -= OnTestGatewayConnectionReport;
				testClient.Cancel ();
				testClient = null;
				txtTestingLabel.Hidden = true;
				EnableUIElements (true);
				return;
			}

			IsChanged = false;
			IsCanceled = true;

			NSApplication.SharedApplication.StopModal ();

			this.Window.Close();

		}

		/// <summary>
		/// Takes the typed values; a changed gateway is tested before the dialog closes, an
		/// unchanged one closes at once. A port that is not a number keeps the dialog open.
		/// </summary>
		void HandleOk (object sender, EventArgs e)
		{
			string port = comboPort.StringValue.Trim ();
			int number = 0;
			// "<Standard>" and an empty field both leave number at 0. NumberStyles.None rejects
			// signs and separators, so "-1" or "+80" fail, and "70000" parses but is over 65535.
			if (port != (string)StandardPort && port.Length > 0 && (!int.TryParse (port, System.Globalization.NumberStyles.None, null, out number) || number > 65535)) {
				HostSettingsController.Alert (this.Window, "'Port' is not valid: it must be a whole number from 0 to 65535.");
				return;
			}
			Port = number;
			Protocol = comboProtocol.StringValue;
			StationSpecifier = txtStationSpecifier.StringValue.Trim ();

			// An unchanged gateway closes without a test, leaving IsChanged false and IsCanceled
			// false as the constructor set them.
			if (Port == OriginalPort && Protocol == OriginalProtocol && StationSpecifier == OriginalStationSpecifier) {
				NSApplication.SharedApplication.StopModal ();
				this.Window.Close ();
				return;
			}

			IsChanged = true;
			IsCanceled = false;
			TestGateway ();
		}

		/// <summary>
		/// The result arrives later through OnTestGatewayConnectionReport; the inputs stay disabled
		/// until then.
		/// </summary>
		bool TestGateway()
		{
			EnableUIElements(false);

			txtTestingLabel.StringValue = "Testing connection to Gateway...".tr();
			txtTestingLabel.Hidden = false;

			inGatewayTest = true;

			testClient = new TestStatusReportingClient (Protocol, Port, StationSpecifier, null, null);
			testClient.TestGatewayConnectionReport += OnTestGatewayConnectionReport;
			testClient.TestGatewayConnection (null);

			return true;
		}

		/// <summary>
		/// An hResult of 0 means success. The Protocol and Port parameters hide the properties of
		/// the same names inside this method.
		/// </summary>
		void OnTestGatewayConnectionReport(string Protocol, int Port, string Station, int hResult, string Message, ProxyCertError CertError)
		{
			InvokeOnMainThread ( () => {

				testClient.TestGatewayConnectionReport -= OnTestGatewayConnectionReport;
				testClient = null;

				inGatewayTest = false;

				if (hResult == 0)
				{
					if (CertError != null && CertError.Error != 0 )
					{
						GatewayCertificateController Cert = new GatewayCertificateController ( Station, CertError);
						Cert.Window.MakeKeyAndOrderFront(this);

						// The certificate window runs as a nested modal session; if it is canceled
						// the dialog stays open and AcceptedCertError stays unset.
						NSApplication.SharedApplication.RunModalForWindow ( Cert.Window );

						if (Cert.Canceled) {
							EnableUIElements (true);
							txtTestingLabel.Hidden = true;

							return;
						}

						AcceptedCertError = CertError;
					}

					txtTestingLabel.StringValue = "Connection to Gateway is OK.".tr();

					//Wait a second, then close.
					closeDialogTimer = NSTimer.CreateScheduledTimer ( 1, delegate(NSTimer t) {
						CloseWindowOnTimer(t);
					});
					// The timer is also added to the ModalPanel mode so that it fires while this
					// dialog's modal loop runs.
					NSRunLoop.Current.AddTimer ( closeDialogTimer, NSRunLoopMode.ModalPanel );

					// Disabling Cancel keeps the user from closing the dialog during the
					// one-second wait.
					btnCancel.Enabled = false;
				}
				else
				{
					txtTestingLabel.Hidden = true;

					// An hResult of 255 shows as "0x000000ff". Yes closes the dialog with
					// IsChanged still true from HandleOk.
					if (HostSettingsController.ActionDialog2Btn(this.Window, String.Format ("Connection to the Gateway failed with the error: 0x{0:x8} - {1}. Do you want to add this profile anyway?", hResult, Message), "Yes", "No", NSAlertStyle.Warning))
					{
						//Remove us from the stack.
						NSApplication.SharedApplication.AbortModal();

						this.Window.Close();
					}
					else
					{
						EnableUIElements(true);
						txtTestingLabel.Hidden = true;
					}
				}
			});
		}

		private NSTimer closeDialogTimer;

		private void CloseWindowOnTimer (NSTimer timer)
		{
			if (closeDialogTimer != null && closeDialogTimer.IsValid) {
				closeDialogTimer.Invalidate ();
				closeDialogTimer = null;
			}

			//Released our modal.
			NSApplication.SharedApplication.AbortModal();

			//Close the window
			this.Window.Close();
		}

		/// <summary>
		/// Cancel is left out so a running test can still be stopped through HandleCancel.
		/// </summary>
		void EnableUIElements (bool enabled) 
		{
			comboPort.Enabled = enabled;
			comboProtocol.Enabled = enabled;
			txtStationSpecifier.Enabled = enabled;
			btnOk.Enabled = enabled;
		}
	}
}
