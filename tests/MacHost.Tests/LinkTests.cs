using System;
using System.Text;
using Xunit;

namespace MacHost.Tests
{
	public class LinkTests
	{
		static string Base64 (string document) => Convert.ToBase64String (Encoding.UTF8.GetBytes (document));

		[Fact]
		public void OpenedLinkLoadsSettingsFromItsUrl ()
		{
			using (var http = new LoopbackHttp ())
			using (var app = new AppProcess ()) {
				http.Files ["/hod/settings"] = Encoding.UTF8.GetBytes ("host_pin=777111\nstation_name=Linked\n");
				var (input, output) = app.Open ("machod://console?hod=" + Uri.EscapeDataString (http.Url ("/hod/settings")) + "&gwsid=GW-1");
				AppProcess.WaitFor (output, "window opened: Host PIN");
				AppProcess.Send (input, "print");
				AppProcess.WaitFor (output, "txtHostPIN: 777111");
				AppProcess.Send (input, "quit");
				AppProcess.WaitFor (output, "app: terminated");
			}
		}

		[Fact]
		public void LinkWithSettingsBlobLoadsThem ()
		{
			using (var app = new AppProcess ()) {
				app.LaunchUrl = "machod://console?hodsettings=" + Uri.EscapeDataString (Base64 ("host_pin=246810\n# comment\n\nstation_name=Blob")) + "&wc=http%3A%2F%2Fconsole";
				var output = app.Run ("", "menu Preferences", "print", "quit");
				Assert.Contains ("txtHostPin: 246810", output);
				Assert.Contains ("txtStationName: Blob", output);
			}
		}

		[Fact]
		public void CommandLineCarriesTheSameSettings ()
		{
			using (var app = new AppProcess ()) {
				var output = app.Run ("-debug -hodsettings " + Base64 ("host_pin=135790") + " -gwsid GW-2", "print", "quit");
				Assert.Contains ("txtHostPIN: 135790", output);
			}
		}

		[Fact]
		public void SettingsThatCannotBeLoadedAreFatal ()
		{
			using (var http = new LoopbackHttp ())
			using (var app = new AppProcess ()) {
				foreach (var link in new[] {
					"machod://c?hodsettings=" + Uri.EscapeDataString (Base64 ("host_pin 1")),
					"machod://c?hodsettings=%21%21not-base64",
					"machod://c?hod=" + Uri.EscapeDataString (http.Url ("/missing")),
				}) {
					app.LaunchUrl = link;
					// The download runs while the app waits for the user.
					var output = app.Run ("", "wait 2", "OK", "print menu");
					Assert.Contains ("alert: The Host on Demand was unable to initialize correctly due to a fatal error.", output);
					Assert.Contains ("alert info: Failed to load the host settings:", output);
					Assert.EndsWith ("alert answered: OK\napp: terminated\n", output);
				}
			}
		}

		[Fact]
		public void LinkWithoutSettingsIsRefused ()
		{
			using (var app = new AppProcess ()) {
				// A copy still launching quits after the alert.
				app.LaunchUrl = "machod://console";
				var output = app.Run ("", "OK", "print menu");
				Assert.Contains ("(missing activation URI)", output);
				Assert.EndsWith ("app: terminated\n", output);
				Assert.DoesNotContain ("status:", output);

				app.LaunchUrl = "machod://console?ver=6.0&gwsid=x";
				output = app.Run ("", "OK");
				Assert.Contains ("(missing hod=url or hodsettings=blob)", output);
				Assert.DoesNotContain ("status:", output);

				// A running copy keeps running.
				app.LaunchUrl = null;
				output = app.Run ("-debug", "url machod://console", "OK", "url machod://console?wc=x", "OK", "print menu", "quit");
				Assert.Contains ("(missing activation URI)", output);
				Assert.Contains ("(missing hod=url or hodsettings=blob)", output);
				Assert.Contains ("  menu Quit", output);
			}
		}

		[Fact]
		public void NewerVersionAsksToUpgrade ()
		{
			using (var app = new AppProcess ()) {
				app.LaunchUrl = "machod://c?ver=6.2.0&hodsettings=" + Uri.EscapeDataString (Base64 ("host_pin=111222"));
				var output = app.Run ("", "No", "print", "quit");
				Assert.Contains ("alert: You are running Host version: 6.1.0. There is a newer version of Host available: 6.2.0. Do you want to upgrade?", output);
				Assert.Contains ("txtHostPIN: 111222", output);

				// Yes opens the update window (no wcapps URL here) and this copy exits once it closes.
				output = app.Run ("", "Yes", "print", "close", "print menu");
				Assert.Contains ("window opened: Host Update", output);
				Assert.Contains ("txtUpdate: Wrong update URL.", output);
				Assert.EndsWith ("window closed: Host Update\napp: terminated\n", output);

				// The same version asks nothing.
				app.LaunchUrl = "machod://c?ver=6.1.0&hodsettings=" + Uri.EscapeDataString (Base64 ("host_pin=111222"));
				Assert.DoesNotContain ("alert:", app.Run ("", "quit"));
			}
		}
	}
}
