using System;
using System.Text;
using System.Text.RegularExpressions;
using Foundation;
using ObjCRuntime;
using Xunit;

namespace MacHost.Tests
{
	public class InstanceTests
	{
		static string Base64 (string document) => Convert.ToBase64String (Encoding.UTF8.GetBytes (document));

		[Fact]
		public void SecondLaunchForARunningGatewayIdIsAnsweredAndQuits ()
		{
			using (var app = new AppProcess ()) {
				app.WriteLogSettings ("<plist><dict><key>Logging</key><dict><key>Level</key><string>Info</string><key>Flags</key><integer>4294967295</integer></dict></dict></plist>");
				var (input, output) = app.Open ("-a", AppProcess.Bundle, "-n", "--args", "-from_instance", "-gwsid", "GW-A");
				AppProcess.WaitFor (output, "window opened: Host PIN");

				var second = app.Run ("-from_instance -gwsid GW-A -hodsettings " + Base64 ("host_pin=123123"), "print menu");
				Assert.Equal ("app: terminated\n", second);

				app.LaunchUrl = "machod://c?gwsid=GW-A&hodsettings=" + Uri.EscapeDataString (Base64 ("host_pin=123123"));
				Assert.Equal ("app: terminated\n", app.Run ("", "print menu"));

				AppProcess.Send (input, "quit");
				AppProcess.WaitFor (output, "app: terminated");
				// The three copies share the log: each line stays whole.
				System.Threading.Thread.Sleep (500);
				Assert.Equal (3, Regex.Matches (app.Log, "Log opened").Count);
				Assert.All (app.Log.TrimEnd ('\n').Split ('\n'), l => Assert.Matches (@"^(MacHOD )?\d{4}-\d\d-\d\d \d\d:", l));
			}
		}

		[Fact]
		public void LinkForAnotherGatewayIdStartsAnotherCopy ()
		{
			using (var app = new AppProcess ()) {
				app.WriteConfig ("host_pin=500500");
				var output = app.Run ("-debug -gwsid GW-A", "url machod://c?gwsid=GW-B&hodsettings=" + Uri.EscapeDataString (Base64 ("host_pin=999000")), "print", "quit");
				var m = Regex.Match (output, @"open: started \S+ \(pid \d+, input (\S+), output (\S+)\)");
				Assert.True (m.Success, output);
				// This copy keeps its own state.
				Assert.Contains ("txtHostPIN: 500500", output);

				var (input, copy) = (m.Groups [1].Value, m.Groups [2].Value);
				AppProcess.WaitFor (copy, "window opened: Host PIN");
				AppProcess.Send (input, "print");
				AppProcess.WaitFor (copy, "txtHostPIN: 999000");
				AppProcess.Send (input, "quit");
				AppProcess.WaitFor (copy, "app: terminated");
			}
		}

		class Listener : NSObject
		{
			public int Responses;
			[Export ("instanceResponse:")]
			public void Response (NSNotification note) => Responses++;
		}

		static int Ask (AppProcess app, string cmdLine, bool withId)
		{
			var saved = Environment.GetEnvironmentVariable ("TMPDIR");
			Environment.SetEnvironmentVariable ("TMPDIR", app.Home);
			try {
				var center = (NSDistributedNotificationCenter)NSDistributedNotificationCenter.DefaultCenter;
				var listener = new Listener ();
				center.AddObserver (listener, new Selector ("instanceResponse:"), "PRXHODInstanceResponse", null, NSNotificationSuspensionBehavior.DeliverImmediately);
				var info = new NSMutableDictionary ();
				if (withId)
					info.Add (new NSString ("request_id"), new NSString (Guid.NewGuid ().ToString ()));
				center.PostNotificationName ("PRXHODInstanceRequest", cmdLine, info, true);
				NSRunLoop.Current.RunUntil (NSDate.FromTimeIntervalSinceNow (1));
				center.RemoveObserver (listener, "PRXHODInstanceResponse", (string)null);
				return listener.Responses;
			} finally {
				Environment.SetEnvironmentVariable ("TMPDIR", saved);
			}
		}

		[Fact]
		public void OnlyAWellFormedRequestToALaunchedCopyIsAnswered ()
		{
			using (var app = new AppProcess ()) {
				var (input, output) = app.Open ("machod://c?ver=9.0&gwsid=GW-C&hodsettings=" + Uri.EscapeDataString (Base64 ("host_pin=1")));
				// Still launching while the upgrade question is open: it answers nobody.
				AppProcess.WaitFor (output, "alert buttons:");
				Assert.Equal (0, Ask (app, "-gwsid GW-C", true));
				AppProcess.Send (input, "No");
				AppProcess.WaitFor (output, "window opened: Host PIN");

				Assert.Equal (1, Ask (app, "-gwsid GW-C", true));
				Assert.Equal (0, Ask (app, "-gwsid GW-D", true));
				Assert.Equal (0, Ask (app, "-gwsid GW-C", false));
				Assert.Equal (0, Ask (app, "", true));
				AppProcess.Send (input, "quit");
				AppProcess.WaitFor (output, "app: terminated");
				Assert.Equal (2, Regex.Matches (app.Log, "instanceRequest Error: No Cmd Line or Request Id in notification").Count);
			}
		}
	}
}
