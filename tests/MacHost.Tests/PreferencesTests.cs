using System;
using System.IO;
using Xunit;

namespace MacHost.Tests
{
	public class PreferencesTests
	{
		static string Config (AppProcess app) => File.ReadAllText (app.ConfigFile);

		[Fact]
		public void StationNameIsCutTrimmedSavedAndShownAfterRestart ()
		{
			using (var app = new AppProcess ()) {
				var name = "  Desk %USERNAME% " + new string ('x', 70);
				var output = app.Run ("-debug", "menu Preferences", "type txtStationName " + name, "Ok", "close", "quit");
				Assert.Contains ("alert: 'Station Name' cannot be longer than 80 characters.", output);
				var saved = name.Substring (0, 80).Trim ();
				Assert.Contains ("station_name=" + saved + "\n", Config (app));

				output = app.Run ("-debug", "menu Preferences", "print", "quit");
				Assert.Contains ("txtStationName: " + saved + "\n", output);
				Assert.Contains ("txtEvaluatesTo: " + saved.Replace ("%USERNAME%", Environment.UserName) + "\n", output);
			}
		}

		[Fact]
		public void PopupCheckboxOwnsOnlyBitZero ()
		{
			using (var app = new AppProcess ()) {
				app.WriteConfig ("host_notifications=6");
				app.Run ("-debug", "menu Preferences", "click btnEnablePopupNotifications", "close", "quit");
				Assert.Contains ("host_notifications=7\n", Config (app));
				app.Run ("-debug", "menu Preferences", "click btnEnablePopupNotifications", "close", "quit");
				Assert.Contains ("host_notifications=6\n", Config (app));
			}
		}

		[Fact]
		public void TimeoutIsStoredForThePermissionModeShown ()
		{
			using (var app = new AppProcess ()) {
				var output = app.Run ("-debug", "menu Preferences", "print", "click btnPermitGrant", "pick comboPermTimout 3", "click btnPermitRequest", "print", "pick comboPermTimout 5", "click btnPermitGrant", "print", "close", "quit");
				Assert.Contains ("comboPermTimout:  [disabled]", output);
				// Request still shows its own (default) time; Grant then shows the 2 minutes chosen for it.
				Assert.Contains ("comboPermTimout: 30 seconds\n", output);
				Assert.Contains ("comboPermTimout: 2 minutes\n", output);
				var config = Config (app);
				Assert.Contains ("permission=1\n", config);
				Assert.Contains ("grant_time=120\n", config);
				Assert.Contains ("request_time=900\n", config);
			}
		}

		[Fact]
		public void OnlyTheCustomProfileIsEditedAndApplied ()
		{
			using (var app = new AppProcess ()) {
				var output = app.Run ("-debug", "menu Preferences", "pick comboScreenProfile 2", "print", "pick comboScreenProfile 4", "slide sliderBandwidthLimit 50", "slide sliderImageQuality 40", "print", "click btnScreenApply", "slide sliderBandwidthLimit 100", "print", "close", "quit");
				Assert.Contains ("txtImageQuality: 50% [disabled]", output);
				Assert.Contains ("txtBandwidthLimit: 128 KB/sec [disabled]", output);
				Assert.Contains ("btnScreenApply: Apply [disabled] [hidden]", output);
				Assert.Contains ("btnScreenApply: Apply\n", output);
				Assert.Contains ("txtBandwidthLimit: 111 KB/sec\n", output);
				Assert.Contains ("txtBandwidthLimit: <unlimited>\n", output);
				var config = Config (app);
				Assert.Contains ("current_profile=0\n", config);
				Assert.Contains ("profile_0=40,5,113664\n", config);
			}
		}

		[Fact]
		public void StatusReportLineAndResendReachTheGateway ()
		{
			using (var gw = new LoopbackGateway ())
			using (var app = new AppProcess ()) {
				app.WriteConfig ($"gateways=TCP,{gw.Port},127.0.0.1");
				var output = app.Run ("-debug", "wait 1", "menu Preferences", "print", "click btnGatewayResendStatus", "wait 1", "quit");
				Assert.Contains ("labelStatReport: Host is updating Gateway '127.0.0.1'...", output);
				Assert.Contains ($"TCP on {gw.Port} | 0x0 | 127.0.0.1:{gw.Port} | GW1 | Ok", output);
				gw.WaitFor ("host ", 2);
				Assert.Equal (2, gw.Connections);
			}
		}

		[Fact]
		public void WorkstationIdAndPinAreMadeOnceAndKept ()
		{
			using (var app = new AppProcess ()) {
				var first = app.Run ("-debug", "menu Preferences", "print", "quit");
				var id = System.Text.RegularExpressions.Regex.Match (first, @"txtWorkstationID: w=([0-9A-F-]{36})\n");
				var pin = System.Text.RegularExpressions.Regex.Match (first, @"txtHostPin: (\d{6})\n");
				Assert.True (id.Success && pin.Success, first);
				var second = app.Run ("-debug", "menu Preferences", "print", "quit");
				Assert.Contains ("txtWorkstationID: w=" + id.Groups [1].Value + "\n", second);
				Assert.Contains ("txtHostPin: " + pin.Groups [1].Value + "\n", second);
			}
		}
	}
}
