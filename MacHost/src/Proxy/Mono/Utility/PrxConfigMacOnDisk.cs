using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Proxy.Mono.Utility.PrxConfig
{
	/// <summary>
	/// Configuration kept as key=value lines in
	/// HOME/Library/Application Support/&lt;path&gt;/[&lt;subfolder&gt;/]&lt;name&gt;.
	/// </summary>
	public class PrxConfigMacOnDisk : IPrxConfigHandler
	{
		readonly object gate = new object ();

		public PrxConfigMacOnDisk (string configName, string configPath, string workstationSubfolder)
		{
			string folder = Path.Combine (Environment.GetEnvironmentVariable ("HOME"), "Library/Application Support", configPath, workstationSubfolder ?? "");
			FilePath = Path.Combine (folder, configName);
		}

		public string FilePath { get; }

		Dictionary<string, string> Read ()
		{
			var values = new Dictionary<string, string> ();
			if (File.Exists (FilePath))
				foreach (var line in File.ReadAllLines (FilePath)) {
					int i = line.IndexOf ('=');
					if (i > 0)
						values [line.Substring (0, i)] = line.Substring (i + 1);
				}
			return values;
		}

		public bool GetValue (string key, out string value)
		{
			lock (gate)
				return Read ().TryGetValue (key, out value);
		}

		public void SetValue (string key, string value)
		{
			lock (gate) {
				var values = Read ();
				values [key] = (value ?? "").Replace ("\r", " ").Replace ("\n", " ");
				Directory.CreateDirectory (Path.GetDirectoryName (FilePath));
				File.WriteAllLines (FilePath, values.Select (kv => kv.Key + "=" + kv.Value));
			}
		}
	}
}
