/*
 * Reads a logging level and debug flags from a property list in the user's Preferences folder and
 * applies them to LogManager. LoadLogSettings passes LogManager's current values to ReadLogConfig
 * by reference, so a missing key or a failed read leaves that setting as it was.
 */
using System;
using System.Threading;
using Foundation;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Mac.DebugLogSettings
{
  public class DebugLogSettings
  {
    /// <summary>
    /// Holds only a file name, which ReadLogConfig appends to $HOME/Library/Preferences/.
    /// </summary>
    string logFileBaseNameName;

    public DebugLogSettings (string LogFileName)
    {
      logFileBaseNameName = LogFileName;
    }

    public void LoadLogSettings ()
    {
      // Default
      var logLevel = LogManager.LogLevel;
      var debugFlags = LogManager.DebugFlags;
      // Passing by reference lets ReadLogConfig overwrite only the values it finds; otherwise the
      // defaults read above are written back unchanged.
      ReadLogConfig (ref logLevel, ref debugFlags);
      LogManager.LogLevel = logLevel;
      LogManager.DebugFlags = debugFlags;
    }

    void ReadLogConfig (ref LogLevel logLevel, ref ulong debugFlags) {
      try {
        var rootDic = NSDictionary.FromFile (System.IO.Path.Combine (System.Environment.GetEnvironmentVariable ("HOME"),
                                                                     "Library/Preferences/",
                                                                     logFileBaseNameName));
        // If no dictionary was loaded from the file, every setting is skipped.
        if (rootDic != null) {
          var logginDic = rootDic["Logging"] as NSDictionary;
          if (logginDic != null) {
              if (logginDic.ObjectForKey ((NSString)"Level") != null) {
                // The match is case-sensitive, and a Level string naming none of the five levels
                // leaves logLevel unchanged.
                switch ((string)(logginDic["Level"] as NSString)) {
                case ("None"):
                  logLevel = LogLevel.None;
                  break;
                case ("Error"):
                  logLevel = LogLevel.Error;
                  break;
                case ("Warning"):
                  logLevel = LogLevel.Warning;
                  break;
                case ("Info"):
                  logLevel = LogLevel.Info;
                  break;
                case ("Debug"):
                  logLevel = LogLevel.Debug;
                  break;
                }
              }
              if (logginDic.ObjectForKey ((NSString)"Flags") != null) {
                // If Flags is not an NSNumber, the cast gives null and the dereference throws. The
                // catch below then reports it, and debugFlags keeps its prior value.
                debugFlags = (logginDic["Flags"] as NSNumber).UInt64Value;
			        }
	        }
        }
      } catch (Exception e) {
        // Exceptions are logged as warnings and not rethrown, so loading settings never fails the
        // caller.
        LogManager.PrxLog.WriteWarning ("Proxy", Thread.CurrentThread.ManagedThreadId,
                                        "Failed to read log config! Exception: {0}\n\n{1}", e.Message, e.StackTrace);
      }
    }
	}
}
