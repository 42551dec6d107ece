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
			Home = Path.Combine (Path.GetTempPath (), "machost-test-" + Guid.NewGuid ().ToString ("N"));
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

		public string Run (string args, params string[] input)
		{
			var psi = new ProcessStartInfo ("dotnet") {
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
			};
			psi.ArgumentList.Add (Path.Combine (Bundle, "Contents/MacOS/MacHost.dll"));
			foreach (var a in args.Split (' ', StringSplitOptions.RemoveEmptyEntries))
				psi.ArgumentList.Add (a);
			psi.Environment ["HOME"] = Home;
			psi.Environment ["TMPDIR"] = Home;
			psi.Environment ["PATH"] = Path.Combine (Repo, "stubs/bin") + ":" + Environment.GetEnvironmentVariable ("PATH");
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

		public void Dispose ()
		{
			try { Directory.Delete (Home, true); } catch (IOException) { }
		}
	}
}
