using System;
using System.Linq;
using Xunit;

namespace MacHost.Tests
{
	public class StartTests
	{
		[Fact]
		public void PlainLaunchShowsAboutWithMessageAndQuitsWhenClosed ()
		{
			using (var app = new AppProcess ()) {
				var output = app.Run ("", "print", "close", "print");
				Assert.Contains ("txtVersion: Version 6.1.0", output);
				Assert.Contains ("txtMessage: Host is started from its web console link", output);
				Assert.DoesNotContain ("txtMessage: Host is started from its web console link. Open the link again to start it. [hidden]", output);
				// Closing the modal About window ends the app before the next line is read.
				Assert.Equal (1, output.Split ('\n').Count (l => l.StartsWith ("window: ")));
				Assert.EndsWith ("window closed: About Host\napp: terminated\n", output);
				Assert.DoesNotContain ("status:", output);
			}
		}

		[Fact]
		public void DebugLaunchStartsHostWithPinAndControlPanelFromSettings ()
		{
			using (var app = new AppProcess ()) {
				app.WriteConfig ("host_pin=482913", "show_bug_panel=True");
				var output = app.Run ("-debug", "print", "print menu", "quit");
				Assert.StartsWith ("status: host-loading.png\n", output);
				Assert.Contains ("window opened: Control Panel", output);
				Assert.Contains ("txtHostPIN: 482913", output);
				Assert.Contains ("menu Control Panel [on]", output);
				Assert.Contains ("menu Show PIN [on]", output);
				Assert.Contains ("menu Active Users [disabled]", output);
				Assert.Contains ("prxcap: screen recording permission requested", app.Stderr);
			}
		}

		[Fact]
		public void MenuTogglesPanelAndPinWithCheckMarksAndShowsAbout ()
		{
			using (var app = new AppProcess ()) {
				var output = app.Run ("-debug", "menu Control Panel", "menu Show PIN", "print menu", "menu About", "print", "close", "menu Control Panel", "print menu", "quit");
				var first = output.Substring (0, output.IndexOf ("window opened: About Host"));
				Assert.Contains ("window opened: Control Panel", first);
				Assert.Contains ("window closed: Host PIN", first);
				Assert.Contains ("menu Control Panel [on]", first);
				Assert.Contains ("menu Show PIN\n", first);
				Assert.Contains ("txtMessage: Host is started from its web console link. Open the link again to start it. [hidden]", output);
				var last = output.Substring (output.LastIndexOf ("window closed: About Host"));
				Assert.Contains ("window closed: Control Panel", last);
				Assert.Contains ("menu Control Panel\n", last);
			}
		}

		[Fact]
		public void QuitAsksFirstAndTerminatesThroughWillTerminateOnOk ()
		{
			using (var app = new AppProcess ()) {
				app.WriteLogSettings (Plist ("Info", 0));
				var output = app.Run ("-debug", "menu Quit", "Cancel", "print menu", "menu Quit", "Ok", "print menu");
				Assert.Equal (2, output.Split ('\n').Count (l => l == "alert: Do you really want to quit?"));
				// Cancel keeps the app running; Ok ends it before the last line is read.
				Assert.Equal (1, output.Split ('\n').Count (l => l == "  menu Quit"));
				Assert.EndsWith ("alert answered: Ok\napp: terminated\n", output);
				Assert.Contains ("Logging shutting down.", app.Log);
			}
		}

		[Fact]
		public void LogSettingsChooseWhatReachesTheLog ()
		{
			using (var app = new AppProcess ()) {
				app.WriteLogSettings (Plist ("Info", 0x100));
				app.Run ("-debug", "quit");
				Assert.Contains ("INFO MacHost AppDelegate", app.Log);
				Assert.Contains ("WillFinishLaunching Called", app.Log);
			}
			using (var app = new AppProcess ()) {
				app.WriteLogSettings (Plist ("Info", 0));
				app.Run ("-debug", "quit");
				Assert.Contains ("Logging shutting down.", app.Log);
				Assert.DoesNotContain ("WillFinishLaunching Called", app.Log);
			}
			using (var app = new AppProcess ()) {
				app.WriteLogSettings (Plist ("Error", 0x100));
				app.Run ("-debug", "quit");
				Assert.Contains ("ERROR MacHost AppDelegate", app.Log);
				Assert.DoesNotContain ("INFO", app.Log);
			}
		}

		[Fact]
		public void BrokenLogSettingsKeepDefaultsAndWarn ()
		{
			using (var app = new AppProcess ()) {
				app.WriteLogSettings (Plist ("Info", 0).Replace ("<key>Level</key><string>Info</string>", "").Replace ("<integer>0</integer>", "<string>lots</string>"));
				app.Run ("-debug", "quit");
				Assert.Contains ("WARNING Proxy: Failed to read log config!", app.Stderr);
				Assert.DoesNotContain ("INFO", app.Log);
				Assert.Contains ("level Once", app.Log);
			}
		}

		static string Plist (string level, ulong flags)
			=> "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict><key>Logging</key><dict>"
				+ $"<key>Level</key><string>{level}</string><key>Flags</key><integer>{flags}</integer></dict></dict></plist>\n";
	}
}
