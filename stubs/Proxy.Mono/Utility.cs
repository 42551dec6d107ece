// Replacement for the vendor's utility library: logging with level and category filtering,
// configuration and platform handlers, HRESULT helpers, locks and certificate errors.
using System;
using System.Diagnostics;
using System.Threading;

namespace Proxy.Mono.Utility.PrxLog
{
	// Severity threshold; a line passes when its level is at or below LogManager.LogLevel. Once (the
	// start-up default) lets errors through and nothing finer.
	public enum LogLevel { None = 0, Error = 1, Once = 2, Warning = 3, Info = 4, Debug = 5 }

	// Where log lines go.
	public abstract class LogSink
	{
		public abstract void WriteLine (string line);
		public void WriteWarning (string source, int threadId, string format, params object[] args)
			=> WriteLine (LogManager.Format (LogLevel.Warning, source, threadId, format, args));
	}

	// Lines go to System.Diagnostics.Trace, whose listeners include standard error.
	public class SystemDiagnosticsLogger : LogSink
	{
		static SystemDiagnosticsLogger () => Trace.Listeners.Add (new TextWriterTraceListener (Console.Error));
		public override void WriteLine (string line) => Trace.WriteLine (line);
	}

	public static class LogManager
	{
		public static LogLevel LogLevel { get; set; } = LogLevel.Once;
		public static ulong DebugFlags { get; set; }
		public static LogSink PrxLog { get; set; } = new SystemDiagnosticsLogger ();

		// Errors need only the level; finer lines with a category also need its flag set.
		internal static bool Passes (LogLevel level, ulong category)
			=> level != LogLevel.None && level <= LogLevel && (level == LogLevel.Error || category == 0 || (DebugFlags & category) != 0);

		internal static string Format (LogLevel level, string source, int threadId, string format, object[] args)
		{
			string text;
			try { text = args == null || args.Length == 0 ? format : string.Format (format, args); }
			catch (FormatException) { text = format; }
			return string.Format ("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}: {4}", DateTime.Now, threadId, level.ToString ().ToUpperInvariant (), source, text);
		}

		internal static void Write (LogLevel level, ulong category, string source, string format, object[] args)
		{
			if (Passes (level, category))
				PrxLog?.WriteLine (Format (level, source, Thread.CurrentThread.ManagedThreadId, format, args));
		}
	}

	public class Logger
	{
		public Logger (string name) { Name = name; }
		public string Name { get; }
		public void WriteInfo (string format, params object[] args) => LogManager.Write (LogLevel.Info, 0, Name, format, args);
		public void WriteError (string format, params object[] args) => LogManager.Write (LogLevel.Error, 0, Name, format, args);
		public void WriteError (ulong category, string format, params object[] args) => LogManager.Write (LogLevel.Error, category, Name, format, args);
		public void WriteException (Exception e) => WriteError ("{0}: {1}", e.GetType ().FullName, e.Message);
	}

	// A logger whose lines carry the owning instance.
	public class InstanceLogger
	{
		readonly Logger logger;
		readonly string source;
		public InstanceLogger (Logger logger, object owner)
		{
			this.logger = logger;
			source = logger.Name + " " + owner.GetType ().Name + "#" + owner.GetHashCode ().ToString ("x");
		}
		void Write (LogLevel level, ulong category, string format, object[] args) => LogManager.Write (level, category, source, format, args);
		public void WriteInfo (ulong category, string format, params object[] args) => Write (LogLevel.Info, category, format, args);
		public void WriteInfo (string format, params object[] args) => Write (LogLevel.Info, 0, format, args);
		public void WriteError (ulong category, string format, params object[] args) => Write (LogLevel.Error, category, format, args);
		public void WriteError (string format, params object[] args) => Write (LogLevel.Error, 0, format, args);
		public void WriteWarning (ulong category, string format, params object[] args) => Write (LogLevel.Warning, category, format, args);
		public void WriteDebug (ulong category, string format, params object[] args) => Write (LogLevel.Debug, category, format, args);
		public void WriteDebug (string format, params object[] args) => Write (LogLevel.Debug, 0, format, args);
		public void WriteException (ulong category, Exception e) => Write (LogLevel.Error, category, "{0}: {1}\n{2}", new object[] { e.GetType ().FullName, e.Message, e.StackTrace });
	}

	public static class LogMask
	{
		public const ulong LOG_CAPTURING = 0x1000;
		public const ulong LOG_CAPTURING_TRAFFIC = 0x2000;
	}
}

namespace Proxy.Mono.Utility
{
	public static class Debug
	{
		public static PrxLog.Logger Log { get; } = new PrxLog.Logger ("Proxy");
	}

	public static class DebugFlagType
	{
		public const ulong HostStartup = 0x100;
	}
}

namespace Proxy.Mono.Utility.PrxConfig
{
	// A source of configuration values.
	public interface IPrxConfigHandler
	{
		// Sets value to null and returns false for a missing key.
		bool GetValue (string key, out string value);
		void SetValue (string key, string value);
	}

	public static class Global
	{
		public static IPrxConfigHandler Handler { get; set; }
		public static Version Version { get; set; }
	}
}

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
	public interface IPrxPlatformInfo
	{
		Version PlatformVersion { get; }
		ushort PlatformID { get; }
	}

	public static class Global
	{
		public static IPrxPlatformInfo Handler { get; set; }
	}
}

namespace Proxy.Mono.Utility.PrxCom
{
	public class HRESULT
	{
		public const int S_OK = 0;
		public const int S_FALSE = 1;
		public const int E_NOTIMPL = unchecked ((int)0x80004001);
		public const int E_FAIL = unchecked ((int)0x80004005);
		public const int E_ACCESSDENIED = unchecked ((int)0x80070005);
		public const int E_INVALIDARG = unchecked ((int)0x80070057);
		public const int E_CONNECTION_REFUSED = unchecked ((int)0x8007274D);
		public const int E_TIMEOUT = unchecked ((int)0x8007274C);
		public const int E_HOST_NOT_FOUND = unchecked ((int)0x80072AF9);
		public const int E_CERT_UNTRUSTED = unchecked ((int)0x800B0109);
		public const int E_CERT_NAME_MISMATCH = unchecked ((int)0x800B010F);
		public const int E_CERT_INVALID = unchecked ((int)0x800B0101);

		public static bool FAILED (int hr) => hr < 0;
		public static bool SUCCEEDED (int hr) => hr >= 0;

		// The text the windows show for a code, or "" for one without a message.
		public static string GetProxyErrorString (int hr)
		{
			switch (hr) {
			case E_CONNECTION_REFUSED: return "The connection was refused by the gateway";
			case E_TIMEOUT: return "The connection to the gateway timed out";
			case E_HOST_NOT_FOUND: return "The gateway's name could not be resolved";
			case E_CERT_UNTRUSTED: return "The gateway's certificate is not trusted";
			case E_CERT_NAME_MISMATCH: return "The gateway's certificate does not match its name";
			case E_CERT_INVALID: return "The gateway's certificate is not valid";
			case E_ACCESSDENIED: return "Access is denied";
			case E_FAIL: return "Unspecified error";
			default: return "";
			}
		}
	}

	public class PrxCriticalSection
	{
		internal readonly object Gate = new object ();
	}

	public class SimpleLock : IDisposable
	{
		readonly PrxCriticalSection cs;
		bool held;
		public SimpleLock (ref PrxCriticalSection cs, bool enter)
		{
			this.cs = cs;
			if (enter) { Monitor.Enter (cs.Gate); held = true; }
		}
		public void Dispose ()
		{
			if (held) { held = false; Monitor.Exit (cs.Gate); }
		}
	}

	public enum CertErrorAction
	{
		REJECT, ACCEPT_THIS, ACCEPT_ANY,
		DenyOnError = REJECT, AcceptDisplayedCert = ACCEPT_THIS, AcceptAny = ACCEPT_ANY,
	}

	public class ProxyCertificate
	{
		public ProxyCertificate (string name, string thumbprint) { Name = name; Thumbprint = thumbprint; }
		public string Name { get; }
		public string Thumbprint { get; }
	}

	// A certificate that failed evaluation and the user's decision about it.
	public class ProxyCertError
	{
		public ProxyCertError (int error, ProxyCertificate cert) { Error = error; Cert = cert; }
		public int Error { get; }
		public CertErrorAction Action { get; set; }
		public ProxyCertificate Cert { get; }
	}
}
