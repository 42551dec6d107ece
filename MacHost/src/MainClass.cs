using System;

using AppKit;

using Proxy.Mono.Utility.PrxLog;

namespace MacHost
{
	class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();

			SetupLogging();

			Debug.Log.WriteInfo("Logging setup finished.");

			MacHost.RCMacNativeCapturing.LoadNativeComponents();

			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomainUnhandledException);

			NSApplication.Main (args);
		}

		private static void AppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Debug.Log.WriteError("-----------------------------------------------");
			Debug.Log.WriteError("Fatal unhandled exception encountered:");
			if (e.ExceptionObject is Exception exception)
			{
				Debug.Log.WriteException(exception);
				Debug.Log.WriteError("Stack Trace:\r\n{0}", exception.StackTrace);
			}
			else
			{
				Debug.Log.WriteError("Unknown exception {0}", e.ExceptionObject.GetType().Name);
			}
			Debug.Log.WriteError("-----------------------------------------------");
			MacFileLogger.Flush();
		}

		// these avoid requiring object creation and initialization before logging works - it must happen once and before everything else
		static void SetupLogging()
		{
			// NOTE Calling these does nothing but invoke the static constructor if not already called - which initializes everything so they are safe to call multiple times, they just won't do anything the 2nd time
#if MACUNITTEST
			// default to host throughout instead of client and host.
			LogManager.LogLevel = LogLevel.Once;
#else
			LogManager.LogLevel = LogLevel.Once;
#endif
			LogManager.DebugFlags = 0;

			// try to set up with a file logger unless settings file is missing or screwed up for some reason
			try
			{
				new Proxy.Mono.Mac.DebugLogSettings.DebugLogSettings("com.brisarix.machod.plist").LoadLogSettings();
				MacFileLogger.Setup(System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/Logs/com.brisarix/"), "Host", LogManager.LogLevel);
				// did this here instead of in FileLogger subclass because eventual plan is to have the base class setup, so it impacts that
				LogManager.PrxLog = new MacFileLogger("MacHOD");
			}
			catch (Exception ex)
			{
				MacFileLogger.WriteErrorToSyslog("MacHOD SetupLogging Failed setup logging: {0} - {1}", ex, ex.Message);
				LogManager.PrxLog = new SystemDiagnosticsLogger();
				Debug.Log.WriteError("MacHOD SetupLogging Failed setup logging: {0} - {1}", ex, ex.Message);
			}
		}

		public static void ShutdownLogging()
		{
			MacFileLogger.Shutdown();
		}
	}
}
