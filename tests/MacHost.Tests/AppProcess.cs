using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]

namespace MacHost.Tests
{
	/// <summary>
	/// Runs the built app the way the README starts it, in its own HOME, feeding input lines.
	/// </summary>
	public sealed class AppProcess : IDisposable
	{
		public static readonly string Bundle = typeof (AppProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute> ().First (a => a.Key == "AppBundle").Value;
		public static readonly string Repo = Path.GetFullPath (Path.Combine (Bundle, "../../../.."));

		public AppProcess ()
		{
			Home = Path.Combine (Path.GetTempPath (), "mac-test-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (Home);
		}

		public string Home { get; }
		public string ConfigFile => Path.Combine (Home, "Library/Application Support/proxyremotehost.brisarix.com/proxyremotehost.config");
		public string LogFile => Path.Combine (Home, "Library/Logs/com.brisarix/Host.log");
		public string Log => File.Exists (LogFile) ? File.ReadAllText (LogFile) : "";
		public string Stdout { get; private set; }
		public string Stderr { get; private set; }
		public int ExitCode { get; private set; }

		public void WriteConfig (params string[] lines)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (ConfigFile));
			File.WriteAllLines (ConfigFile, lines);
		}

		public void WriteLogSettings (string plist)
		{
			Directory.CreateDirectory (Path.Combine (Home, "Library/Preferences"));
			File.WriteAllText (Path.Combine (Home, "Library/Preferences/com.brisarix.machod.plist"), plist);
		}

		// The launch link a copy receives as its GetURL event (what stubs/bin/open hands over).
		public string LaunchUrl { get; set; }

		/// <summary>
		/// Starts a copy through stubs/bin/open and returns its input FIFO and output file.
		/// </summary>
		public (string input, string output) Open (params string[] args)
		{
			var psi = new ProcessStartInfo (Path.Combine (Repo, "stubs/bin/open")) { RedirectStandardOutput = true, UseShellExecute = false };
			foreach (var a in args)
				psi.ArgumentList.Add (a);
			Environment (psi);
			using (var p = Process.Start (psi)) {
				var line = p.StandardOutput.ReadToEnd ();
				p.WaitForExit ();
				var m = System.Text.RegularExpressions.Regex.Match (line, @"pid (\d+), input (\S+), output (\S+)\)");
				opened.Add (int.Parse (m.Groups [1].Value));
				return (m.Groups [2].Value, m.Groups [3].Value);
			}
		}

		/// <summary>
		/// Waits until a file holds the text; returns the file's content.
		/// </summary>
		public static string WaitFor (string file, string text, int count = 1, int seconds = 30)
		{
			var until = DateTime.UtcNow.AddSeconds (seconds);
			while (true) {
				var content = File.Exists (file) ? File.ReadAllText (file) : "";
				if (System.Text.RegularExpressions.Regex.Matches (content, System.Text.RegularExpressions.Regex.Escape (text)).Count >= count)
					return content;
				if (DateTime.UtcNow > until)
					throw new TimeoutException ($"'{text}' did not appear in:\n{content}");
				System.Threading.Thread.Sleep (100);
			}
		}

		public static void Send (string fifo, string line) => File.AppendAllText (fifo, line + "\n");

		void Environment (ProcessStartInfo psi)
		{
			psi.Environment ["HOME"] = Home;
			psi.Environment ["TMPDIR"] = Home;
			psi.Environment ["PATH"] = Path.Combine (Repo, "stubs/bin") + ":" + System.Environment.GetEnvironmentVariable ("PATH");
			if (LaunchUrl != null)
				psi.Environment ["MACHOST_OPEN_URL"] = LaunchUrl;
		}

		public string Run (string args, params string[] input)
		{
			var psi = new ProcessStartInfo ("dotnet") {
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
			};
			psi.ArgumentList.Add (Path.Combine (Bundle, "Contents/MacOS/MacHost.dll"));
			foreach (var a in args.Split (' ', StringSplitOptions.RemoveEmptyEntries))
				psi.ArgumentList.Add (a);
			Environment (psi);
			using (var p = Process.Start (psi)) {
				var err = p.StandardError.ReadToEndAsync ();
				var output = p.StandardOutput.ReadToEndAsync ();
				foreach (var line in input)
					p.StandardInput.WriteLine (line);
				p.StandardInput.Close ();
				if (!p.WaitForExit (90000)) {
					p.Kill (true);
					throw new TimeoutException ("The app did not exit: " + output.Result);
				}
				Stdout = output.Result;
				Stderr = err.Result;
				ExitCode = p.ExitCode;
			}
			return Stdout;
		}

		readonly System.Collections.Generic.List<int> opened = new System.Collections.Generic.List<int> ();

		public void Dispose ()
		{
			// A copy that a failed test left running is ended.
			foreach (var pid in opened)
				try { using (var p = Process.GetProcessById (pid)) if (!p.HasExited) p.Kill (); } catch (ArgumentException) { } catch (InvalidOperationException) { }
			try { Directory.Delete (Home, true); } catch (IOException) { }
		}
	}
}
