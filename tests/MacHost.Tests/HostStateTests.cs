using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MacHost.Tests
{
	public class HostStateTests
	{
		public static int ClosedPort ()
		{
			var l = new TcpListener (IPAddress.Loopback, 0);
			l.Start ();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop ();
			return port;
		}

		static string Lines (string output, string prefix) => string.Join ("\n", output.Split ('\n').Where (l => l.StartsWith (prefix)));

		[Fact]
		public void StatusIconFollowsTheGatewayLinks ()
		{
			using (var gw = new LoopbackGateway ())
			using (var app = new AppProcess ()) {
				// No gateway: the host runs and keeps the loading icon.
				var output = app.Run ("-debug", "wait 1", "print menu", "quit");
				Assert.Equal ("status: host-loading.png", Lines (output, "status:"));
				Assert.Contains ("menu Active Users [disabled]", output);
				Assert.Contains ("menu Terminate Connection [disabled]", output);

				// One gateway answers: idle.
				app.WriteConfig ($"gateways=TCP,{gw.Port},127.0.0.1;TCP,{ClosedPort ()},127.0.0.1");
				output = app.Run ("-debug", "wait 1", "quit");
				Assert.Equal ("status: host-loading.png\nstatus: host-idle.png", Lines (output, "status:"));
				gw.WaitFor ("host ");

				// Every gateway fails: error. An empty station is not this machine.
				app.WriteConfig ($"gateways=TCP,{ClosedPort ()},127.0.0.1;TCP,{gw.Port},");
				output = app.Run ("-debug", "wait 2", "quit");
				Assert.Equal ("status: host-loading.png\nstatus: host-error.png", Lines (output, "status:"));
			}
		}

		[Fact]
		public void ControlPanelShowsStateAndItsButtonsWork ()
		{
			using (var gw = new LoopbackGateway ())
			using (var app = new AppProcess ()) {
				app.WriteConfig ("show_bug_panel=True", $"gateways=TCP,{gw.Port},127.0.0.1");
				var output = app.Run ("-debug", "wait 1", "print Control Panel", "drag 25 -10 Control Panel", "click btnExit", "Cancel", "click btnSettings", "print", "quit");
				Assert.Contains ("background: ~BugPanelBackground~-Connected.png", output);
				Assert.Contains ("btnTerminate: Terminate image Terminate-Disabled.png [disabled]", output);
				Assert.Contains ("btnAlert: Alert image Alert-Disabled.png [disabled]", output);
				Assert.Matches (@"window moved: Control Panel to 645,-58", output);
				Assert.Contains ("alert: Do you really want to quit?", output);
				Assert.Contains ("window opened: Host Settings", output);
			}
			using (var app = new AppProcess ()) {
				app.WriteConfig ("show_bug_panel=True", $"gateways=TCP,{ClosedPort ()},127.0.0.1");
				var output = app.Run ("-debug", "wait 2", "print Control Panel", "click btnAlert", "print", "close", "quit");
				Assert.Contains ("background: ~BugPanelBackground~-Error.png", output);
				Assert.Contains ("btnAlert: Alert image Alert-Up.png\n", output);
				Assert.Contains ("window opened: Gateway Errors", output);
				Assert.Contains ("is reporting error code 0x8007274d. The error message is: 'The connection was refused by the gateway'.", output);
			}
		}

		[Fact]
		public void GatewayErrorsWindowStepsCopiesAndOpensSettings ()
		{
			using (var app = new AppProcess ()) {
				int refused1 = ClosedPort (), refused2 = ClosedPort ();
				app.WriteConfig ("show_bug_panel=True", $"gateways=TCP,{refused1},127.0.0.1;TCP,{refused2},localhost");
				var output = app.Run ("-debug", "wait 2", "click btnAlert", "print", "click btnErrorForward", "print", "click btnCopyToClipboard", "paste", "click btnEditHostSettings", "print", "quit");
				Assert.Contains ("txtErrorNumbering: Error 1 of 2", output);
				Assert.Contains ("txtErrorNumbering: Error 2 of 2", output);
				Assert.Contains ($"pasteboard: The Gateway configuration 'localhost via TCP' is reporting error code 0x8007274d.", output);
				Assert.Contains ("window closed: Gateway Errors\nwindow opened: Host Settings", output);
			}
		}

		[Fact]
		public void AFailingPathToAGatewayThatWorksElsewhereIsNotListed ()
		{
			var guid = Guid.NewGuid ();
			var one = new LoopbackGateway ("GW", guid);
			var other = new LoopbackGateway ("GW", guid);
			int port = one.Port;
			using (var app = new AppProcess ()) {
				app.WriteConfig ("show_bug_panel=True", $"gateways=TCP,{port},127.0.0.1;TCP,{other.Port},localhost");
				var (input, output) = app.Open ("-a", AppProcess.Bundle, "-n", "--args", "-debug");
				one.WaitFor ("host ");
				other.WaitFor ("host ");
				// Both paths break; with the error window open, one comes back on system wake.
				one.Dispose ();
				other.Dispose ();
				AppProcess.WaitFor (output, "status: host-error.png");
				AppProcess.Send (input, "wait 1.5");
				AppProcess.Send (input, "click btnAlert");
				AppProcess.Send (input, "print");
				AppProcess.WaitFor (output, "txtErrorNumbering: Error 1 of 2");
				using (var back = new LoopbackGateway ("GW", guid, port: port)) {
					AppProcess.Send (input, "wake");
					back.WaitFor ("host ");
					AppProcess.Send (input, "wait 1");
					AppProcess.Send (input, "print");
					var shown = AppProcess.WaitFor (output, "window: Gateway Errors", 2);
					Assert.Contains ("txtErrorMessage: No errors.", shown.Substring (shown.LastIndexOf ("window: Gateway Errors")));
					AppProcess.Send (input, "close");
					AppProcess.Send (input, "quit");
					AppProcess.WaitFor (output, "app: terminated");
				}
			}
		}

		[Fact]
		public void AcceptingTheCertificateRetriesAndClosesTheErrors ()
		{
			using (var gw = new LoopbackGateway (tls: true))
			using (var app = new AppProcess ()) {
				app.WriteConfig ("show_bug_panel=True", $"gateways=SSL,{gw.Port},127.0.0.1");
				var output = app.Run ("-debug", "wait 2", "click btnAlert", "print", "click btnAcceptCert", "print", "click btnAcceptThis", "click btnOk", "wait 2", "print menu", "quit");
				Assert.Contains ("btnAcceptCert: Accept SSL Certificate...\n", output);
				Assert.Contains ("window opened: Gateway Certificate", output);
				Assert.Equal ("window opened: Gateway Errors\nwindow opened: Gateway Certificate\nwindow closed: Gateway Certificate\nwindow closed: Gateway Errors", Lines (output, "window ").Substring (Lines (output, "window ").IndexOf ("window opened: Gateway Errors")));
				// The retry honours the decision: the link comes up.
				Assert.Equal ("status: host-loading.png\nstatus: host-error.png\nstatus: host-loading.png\nstatus: host-idle.png", Lines (output, "status:"));
				gw.WaitFor ("host ");
			}
		}

		[Fact]
		public void AGatewayCanStopTheHost ()
		{
			using (var gw = new LoopbackGateway ())
			using (var app = new AppProcess ()) {
				app.WriteConfig ($"gateways=TCP,{gw.Port},127.0.0.1");
				var (input, output) = app.Open ("-a", AppProcess.Bundle, "-n", "--args", "-debug");
				gw.WaitFor ("host ");
				gw.Send ("stop");
				Assert.DoesNotContain ("alert:", AppProcess.WaitFor (output, "app: terminated"));
			}
		}

		[Fact]
		public void AsleepScreenIsWokenForASession ()
		{
			using (var s = new Session ()) {
				s.Do ("screensleep");
				s.Open ();
				s.Peer.Send ("start");
				s.WaitFor ("prxcap: screen woken");
				s.Peer.Send ("end");
				s.Do ("wake");
				s.Open ("bob");
				s.Peer.Send ("start");
				s.Peer.WaitFor ("start-sequence", 2);
				Assert.Single (s.Shown.Split ('\n'), l => l == "prxcap: screen woken");
			}
		}

		[Fact]
		public void SystemSleepSuspendsAndWakeResumes ()
		{
			using (var gw = new LoopbackGateway ())
			using (var app = new AppProcess ()) {
				app.WriteConfig ($"gateways=TCP,{gw.Port},127.0.0.1");
				var output = app.Run ("-debug", "wait 1", "screensleep", "wait 1", "wake", "wait 1", "sleep", "wait 1", "wake", "wait 1", "quit");
				var received = gw.WaitFor ("host ", 2);
				// Display sleep leaves the link and its wake keeps it; system sleep closes it and wake opens it again.
				Assert.Equal (2, gw.Connections);
				Assert.DoesNotContain ("host-error", output);
				Assert.Contains ("(closed)", received);
			}
		}
	}
}
