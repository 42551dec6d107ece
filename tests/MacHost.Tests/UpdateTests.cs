using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace MacHost.Tests
{
	public class UpdateTests
	{
		// A disk image stand-in: a zip holding the installer bundle, whose program records its arguments.
		static byte[] Image ()
		{
			using (var m = new MemoryStream ()) {
				using (var zip = new ZipArchive (m, ZipArchiveMode.Create)) {
					var e = zip.CreateEntry ("PROXY Pro Host Installer.app/Contents/MacOS/installer");
					e.ExternalAttributes = Convert.ToInt32 ("100755", 8) << 16;
					using (var w = new StreamWriter (e.Open ()))
						w.Write ("#!/bin/sh\necho \"$@\" > \"$HOME/installer-args.txt\"\n");
				}
				return m.ToArray ();
			}
		}

		static string Link (LoopbackHttp http, string path)
			=> "machod://c?ver=6.2.0&gwsid=GW-U&hodsettings=" + Uri.EscapeDataString (Convert.ToBase64String (Encoding.UTF8.GetBytes ("host_pin=1")))
				+ "&wcapps=" + Uri.EscapeDataString (http.Url (path));

		[Fact]
		public void UpdateDownloadsMountsRunsTheInstallerAndExits ()
		{
			using (var http = new LoopbackHttp ())
			using (var app = new AppProcess ()) {
				http.Files ["/apps/ProxyHost-6.2.zip"] = Image ();
				Directory.CreateDirectory (Path.Combine (app.Home, "Downloads"));
				File.WriteAllText (Path.Combine (app.Home, "Downloads/ProxyHost-6.2.zip"), "older");
				app.WriteLogSettings ("<plist><dict><key>Logging</key><dict><key>Level</key><string>Info</string><key>Flags</key><integer>2097152</integer></dict></dict></plist>");
				app.LaunchUrl = Link (http, "/apps/ProxyHost-6.2.zip");
				var output = app.Run ("", "Yes", "wait 5", "print menu");
				Assert.Contains ("window opened: Host Update", output);
				Assert.Contains ("workspace: mounted ", output);
				Assert.Contains ("applescript: set waitUntil to (current date) + 10 repeat until window \"PROXY Pro Host\" of application \"Finder\" exists or (current date) > waitUntil", output);
				Assert.EndsWith ("window closed: Host Update\napp: terminated\n", output);
				Assert.True (File.Exists (Path.Combine (app.Home, "Downloads/ProxyHost-6.2-2.zip")));
				Assert.Contains ("ReportSuccess Success: Running update. Application will now exit.", app.Log);
				var args = AppProcess.WaitFor (Path.Combine (app.Home, "installer-args.txt"), "-gwsid");
				Assert.StartsWith ("-from_instance -hodsettings ", args);
				Assert.Contains ("-ver 6.2.0 -wcapps http://127.0.0.1:", args);
			}
		}

		[Fact]
		public void CancelWhileDownloadingStopsAndDeletesTheFile ()
		{
			using (var http = new LoopbackHttp ())
			using (var app = new AppProcess ()) {
				http.Files ["/apps/ProxyHost-6.2.zip"] = new byte[30 * 1024];
				http.Slow.Add ("/apps/ProxyHost-6.2.zip");
				app.LaunchUrl = Link (http, "/apps/ProxyHost-6.2.zip");
				// This runtime's WebClient reports the cancellation once the transfer ends.
				var output = app.Run ("", "Yes", "wait 1", "print", "click btnCancel", "wait 4", "print", "click btnCancel", "print menu");
				Assert.Matches (@"txtUpdate: Downloading: \d+\.\dKB of 30\.0KB\.", output);
				Assert.Contains ("txtUpdate: Cancelled.\n", output);
				Assert.Contains ("btnCancel: Close\n", output);
				Assert.EndsWith ("window closed: Host Update\napp: terminated\n", output);
				Assert.Empty (Directory.GetFiles (Path.Combine (app.Home, "Downloads")));
			}
		}

		[Fact]
		public void FailedDownloadsAndForeignVolumesDoNotInstall ()
		{
			using (var http = new LoopbackHttp ())
			using (var app = new AppProcess ()) {
				app.LaunchUrl = Link (http, "/apps/missing.zip");
				var output = app.Run ("", "Yes", "wait 1", "print", "close");
				Assert.Contains ("txtUpdate: Download failed: ", output);
				Assert.Empty (Directory.GetFiles (Path.Combine (app.Home, "Downloads")));

				// A volume whose name lacks "host" is not this product's.
				http.Files ["/apps/Proxy-6.2.zip"] = Image ();
				app.LaunchUrl = Link (http, "/apps/Proxy-6.2.zip");
				output = app.Run ("", "Yes", "wait 2", "print", "close");
				Assert.Contains ("workspace: mounted ", output);
				Assert.Contains ("txtUpdate: Mounting downloaded update image: ", output);
				Assert.DoesNotContain ("applescript:", output);
				Assert.False (File.Exists (Path.Combine (app.Home, "installer-args.txt")));
			}
		}
	}
}
