using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// Log sink writing the lines into &lt;folder&gt;/&lt;name&gt;.log, set up once per process.
	/// </summary>
	public class MacFileLogger : LogSink
	{
		static readonly object gate = new object ();
		static StreamWriter writer;

		readonly string name;

		public MacFileLogger (string name)
		{
			this.name = name;
		}

		/// <summary>
		/// Creates the folder and opens the log file for appending; throws when it cannot.
		/// </summary>
		public static void Setup (string directory, string baseName, LogLevel level)
		{
			Directory.CreateDirectory (directory);
			lock (gate) {
				writer?.Dispose ();
				writer = new StreamWriter (new FileStream (Path.Combine (directory, baseName + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
				writer.WriteLine ("{0:yyyy-MM-dd HH:mm:ss.fff} Log opened, level {1}", DateTime.Now, level);
				writer.Flush ();
			}
		}

		public override void WriteLine (string line)
		{
			lock (gate) {
				if (writer == null)
					return;
				// Other copies of the app write to the same file: each line goes to its current end.
				writer.BaseStream.Seek (0, SeekOrigin.End);
				writer.WriteLine ("{0} {1}", name, line);
				writer.Flush ();
			}
		}

		public static void Flush ()
		{
			lock (gate)
				writer?.Flush ();
		}

		public static void Shutdown ()
		{
			lock (gate) {
				writer?.Dispose ();
				writer = null;
			}
		}

		const int LOG_ERR = 3;

		[DllImport ("libc")]
		static extern void syslog (int priority, string format, string message);

		public static void WriteErrorToSyslog (string format, params object[] args)
		{
			syslog (LOG_ERR, "%s", string.Format (format, args));
		}
	}
}
