using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MacHost.Tests
{
	public class GatewayListTests
	{
		static string[] Add (string protocol, int port, string station, params string[] then)
			=> new[] { "pick segGateway 0", "type txtStationSpecifier " + station, "pick comboProtocol " + Array.IndexOf (new[] { "WSS", "SSL", "TCP" }, protocol), "type comboPort " + port, "click btnOk", "wait 0.5" }.Concat (then).ToArray ();

		static string[] Session (params string[][] parts) => new[] { "-debug" }.Concat (new[] { new[] { "menu Preferences" } }.Concat (parts).SelectMany (p => p)).Concat (new[] { "print Host Settings", "close", "quit" }).ToArray ();

		static string Run (AppProcess app, params string[][] parts)
		{
			var lines = Session (parts);
			return app.Run (lines [0], lines.Skip (1).ToArray ());
		}

		static string Config (AppProcess app) => File.ReadAllText (app.ConfigFile);

		[Fact]
		public void AddingTestsTheGatewayFirst ()
		{
			using (var gw = new LoopbackGateway ())
			using (var app = new AppProcess ()) {
				int closed = HostStateTests.ClosedPort ();
				var output = Run (app,
					Add ("TCP", gw.Port, "127.0.0.1", "print Gateway", "wait 1"),
					Add ("TCP", closed, "127.0.0.1", "No", "print Gateway", "click btnCancel"),
					Add ("TCP", closed, "localhost", "Yes", "wait 1"));
				// The reachable one closes by itself a second after "Connection to Gateway is OK.".
				Assert.Contains ("txtTestingLabel: Connection to Gateway is OK.", output);
				Assert.Contains ($"Connection to the Gateway failed with the error: 0x8007274d - The connection was refused by the gateway. Do you want to add this profile anyway?", output);
				// No keeps the dialog with its fields enabled again.
				Assert.Contains ("txtStationSpecifier: 127.0.0.1\n", output);
				Assert.Contains ($"GatewayConnected.png | 127.0.0.1 | TCP on {gw.Port} | 0x0", output);
				Assert.Contains ($"GatewayDisconnected.png | localhost | TCP on {closed} | Error: 0x8007274D", output);
				Assert.DoesNotContain ($"| 127.0.0.1 | TCP on {closed}", output);
				Assert.Contains ($"gateways=TCP,{gw.Port},127.0.0.1,1,;TCP,{closed},localhost,1,", Config (app));
			}
		}

		[Fact]
		public void SelfSignedGatewayNeedsTheCertificateAccepted ()
		{
			using (var gw = new LoopbackGateway (tls: true))
			using (var app = new AppProcess ()) {
				var output = Run (app,
					Add ("SSL", gw.Port, "127.0.0.1", "print", "click btnCancel", "print", "click btnOk", "wait 2", "click btnAcceptThis", "click btnOk", "wait 2"),
					new[] { "pick tblGateways 0", "pick segGateway 6", "print", "click btnCancel" });
				Assert.Contains ("window: Gateway Certificate", output);
				// Cancel in the certificate window gives the fields back.
				Assert.Contains ("txtStationSpecifier: 127.0.0.1\n  txtTestingLabel: Testing connection to Gateway... [hidden]", output);
				Assert.Contains ($"GatewayConnected.png | 127.0.0.1 | SSL on {gw.Port} | 0x0", output);
				Assert.Contains ("btnAcceptThis: Accept connections when the current certificate is presented [on]", output);
				Assert.Contains ("segGateway: Add Remove Up Down Edit View View Error", output);
				Assert.Contains ($"gateways=SSL,{gw.Port},127.0.0.1,1,ACCEPT_THIS,800B010F,", Config (app));

				// After a restart the accepted certificate is still accepted, another one is not.
				output = Run (app, new[] { "wait 2" });
				Assert.Contains ($"GatewayConnected.png | 127.0.0.1 | SSL on {gw.Port} | 0x0", output);
				int port = gw.Port;
				gw.Dispose ();
				using (var other = new LoopbackGateway (tls: true, port: port)) {
					output = Run (app, new[] { "wait 2" });
					Assert.Contains ($"| 127.0.0.1 | SSL on {port} | Error: 0x800B010F", output);
				}
			}
		}

		[Fact]
		public void APortThatIsNotANumberKeepsTheDialog ()
		{
			using (var app = new AppProcess ()) {
				// A known-port list with a trailing comma still opens the dialog.
				app.WriteConfig ("known_gateway_ports=8443,");
				var output = Run (app, new[] { "pick segGateway 0", "type txtStationSpecifier 127.0.0.1", "type comboPort 80a", "click btnOk", "OK", "type comboPort 65536", "click btnOk", "OK", "print Gateway", "click btnCancel" });
				Assert.Equal (2, output.Split ('\n').Count (l => l == "alert: 'Port' is not valid: it must be a whole number from 0 to 65535."));
				Assert.Contains ("comboPort: 65536\n", output);
				Assert.Contains ("txtTestingLabel: Testing connection to Gateway... [hidden]", output);
				Assert.Contains ("tblGateways: 0 rows", output);
			}
		}

		[Fact]
		public void CancelDuringTheTestStopsOnlyTheTest ()
		{
			var silent = new System.Net.Sockets.TcpListener (System.Net.IPAddress.Loopback, 0);
			silent.Start ();
			using (var app = new AppProcess ()) {
				// A listener that never answers the TLS handshake keeps the test running.
				int port = ((System.Net.IPEndPoint)silent.LocalEndpoint).Port;
				var output = Run (app, new[] { "pick segGateway 0", "type txtStationSpecifier 127.0.0.1", "pick comboProtocol 1", "type comboPort " + port, "click btnOk", "print", "click btnCancel", "print", "click btnCancel" });
				Assert.Contains ("txtTestingLabel: Testing connection to Gateway...\n", output);
				Assert.Contains ("txtStationSpecifier: 127.0.0.1\n  txtTestingLabel: Testing connection to Gateway... [hidden]", output);
				Assert.Contains ("tblGateways: 0 rows", output);
			}
			silent.Stop ();
		}

		[Fact]
		public void EditRemoveMoveAndViewRows ()
		{
			using (var gw = new LoopbackGateway ())
			using (var app = new AppProcess ()) {
				app.WriteConfig ($"gateways=TCP,{gw.Port},127.0.0.1;TCP,1,127.0.0.2;TCP,2,127.0.0.3");
				var output = Run (app, new[] {
					"wait 1", "double tblGateways 1", "type txtStationSpecifier 127.0.0.4", "click btnOk", "wait 1", "Yes",
					"pick tblGateways 2", "pick segGateway 2", "print", "pick segGateway 3", "pick segGateway 1", "Cancel", "pick segGateway 1", "Ok",
					"pick tblGateways 0", "pick segGateway 5", "print", "click btnOk" });
				var tables = output.Split ("window: Host Settings").Skip (1).ToArray ();
				// Up moves the row and the selection together.
				Assert.Contains ("tblGateways: 3 rows, row 1 selected\n    GatewayConnected.png | 127.0.0.1 | TCP on " + gw.Port, tables [0]);
				Assert.Contains ("| 127.0.0.3 | TCP on 2 |", tables [0].Split ('\n') [tables [0].Split ('\n').ToList ().FindIndex (l => l.Contains ("tblGateways")) + 2]);
				Assert.Contains ("alert: Do you really want to delete Gateway: 127.0.0.3?", output);
				// View Error needs a certificate error on the selected row.
				Assert.Contains ("segGateway: Add Remove Up Down Edit View (View Error)", tables [0]);
				Assert.Contains ("window: Gateway Settings", output);
				Assert.Contains ("Protocol | TCP on " + gw.Port + "\n", output);
				Assert.Contains ("Display Name | GW1\n", output);
				Assert.Contains ($"gateways=TCP,{gw.Port},127.0.0.1,1,;TCP,1,127.0.0.4,1,", Config (app));
			}
		}

		[Fact]
		public void TagsAreValidatedAddedEditedAndRemoved ()
		{
			using (var app = new AppProcess ()) {
				app.WriteConfig ("tags=Dept=Sales");
				string[] Tag (string name, string value, params string[] then)
					=> new[] { "pick segTags 0", "type txtName " + name, "type txtValue " + value, "click btnOk" }.Concat (then).ToArray ();
				var output = Run (app,
					Tag ("", "v", "Ok"), Tag (new string ('n', 129), "v", "Ok"), Tag ("*", "v", "Ok"), Tag ("PrxTag", "v", "Ok"),
					Tag ("bad-name", "v", "Ok"), Tag ("Floor", new string ('v', 1025), "Ok", "click btnCancel"),
					Tag ("Dept", "Other"), Tag ("Floor_2", "third"),
					new[] { "double tblTags 0", "type txtValue Marketing", "click btnOk", "pick tblTags 1", "pick segTags 1" });
				Assert.Contains ("alert: 'Tag Name' cannot be empty or longer than 128 characters.", output);
				Assert.Equal (2, output.Split ('\n').Count (l => l == "alert: 'Tag Name' cannot be empty or longer than 128 characters."));
				Assert.Equal (2, output.Split ('\n').Count (l => l == "alert: 'Tag Name' cannot be '*' or begin with 'Prx'."));
				Assert.Contains ("alert: 'Tag Name' can only contain alphanumerics or '_' characters only.", output);
				Assert.Contains ("alert: 'Tag Value' cannot be longer than 1024 characters.", output);
				// The existing name keeps its value, the edit changes only the value, the removal the selected row.
				Assert.Contains ("tblTags: 1 rows", output);
				Assert.Contains ("tags=Dept=Marketing\n", Config (app));
			}
		}

		[Fact]
		public void KeyEquivalentsEditTheField ()
		{
			using (var app = new AppProcess ()) {
				var output = Run (app, new[] { "pick segGateway 0", "type txtStationSpecifier gw.example", "key txtStationSpecifier cmd+c", "key txtStationSpecifier cmd+x", "print", "key txtStationSpecifier cmd+v", "key txtStationSpecifier cmd+shift+z", "print", "click btnCancel", "paste" });
				Assert.Contains ("edit: copy:\nedit: cut:\n", output);
				Assert.Contains ("txtStationSpecifier: \n", output);
				Assert.Contains ("edit: paste:\nedit: redo:\n", output);
				Assert.Contains ("txtStationSpecifier: gw.example\n", output);
				Assert.Contains ("pasteboard: gw.example", output);
			}
		}
	}
}
