/*
 * Cocoa application delegate for a Mac host app. At launch it builds a HostModuleState from the
 * command line, or from a URL delivered by an Apple GetURL event, and decides whether this process
 * keeps that state, hands it to another running instance, or starts a new process for it.
 * Instances coordinate through distributed notifications. A request carries a command line and a
 * request id, and an instance with a matching gateway workstation ID replies with the same id,
 * which FindInstance waits for by pumping the run loop. The launch flags and the request id, event
 * and accepted flag are shared between that wait loop and the notification callbacks. Once a state
 * is accepted, AppController initializes the host, and sleep and wake notifications are forwarded
 * to AppController and Server until WillTerminate removes every observer.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Threading;
using System.Runtime.InteropServices;
using Foundation;
using AppKit;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host;
using Proxy.Mono.Host.Interface;
using Proxy.Mono.Utility;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.Services;
using Proxy.Mono.Common.MsgServer;
using Proxy.Mono.Platform;
using PrxCom = Proxy.Mono.Utility.PrxCom;
using PrxConfig = Proxy.Mono.Utility.PrxConfig;

namespace MacHost
{
	/// <summary>
	/// Register exposes the class to the Objective-C runtime under this name.
	/// </summary>
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate 
	{

		#region Constants

		/// <summary>
		/// Requests are observed only after launch finishes, while responses are observed from
		/// WillFinishLaunching on. An instance that is still launching can therefore look for
		/// others but cannot answer them.
		/// </summary>
		const string InstanceRequestName = "PRXHODInstanceRequest";
		const string InstanceResponseName = "PRXHODInstanceResponse";
		/// <summary>
		/// userInfo key for the request id. A response reposts the request's userInfo unchanged, so
		/// the id comes back under the same key.
		/// </summary>
		readonly NSString RequestIdKey = new NSString("request_id");
		#endregion

		#region Properties

		/// <summary>
		/// Becomes true in DidFinishLaunching after PostInitializeModuleState. Before that, a
		/// rejected state makes the process terminate; after it, AcceptState only forwards states
		/// and never takes one.
		/// </summary>
		public bool InstanceDidFinishLaunching { get; private set; }
		/// <summary>
		/// Set only by SetState. DidFinishLaunching skips command-line parsing when a URL handled
		/// earlier has already set it.
		/// </summary>
		public bool InitialStateIsSet { get; private set; }



		#endregion

		#region Members

		/// <summary>
		/// Id of the request most recently posted by FindInstance. instanceResponse counts only
		/// replies carrying this id, and a fresh GUID replaces it after every wait so that late
		/// replies no longer match.
		/// </summary>
		string currentInstanceRequestId;
		/// <summary>
		/// Reset before each request, set by instanceResponse on a matching reply, and polled
		/// without blocking by FindInstance.
		/// </summary>
		ManualResetEvent currentInstanceResponseEvent = new ManualResetEvent(false);
		/// <summary>
		/// Set true only by instanceResponse for the current id, and read by FindInstance once its
		/// wait ends.
		/// </summary>
		bool currentInstanceNotificationAccepted;
		/// <summary>
		/// Created on first use by the Log property below.
		/// </summary>
		Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger = null;

		#endregion

		#region Application Delegate
		
		/// <summary>
		/// The first use of Log here creates the instance logger. GetHostAppPath can return null
		/// when the executable path holds no ".app".
		/// </summary>
		public AppDelegate ()
		{
		    Log.WriteError("AppDelegate Created. App Version: {0}, App Path: {1}. OSX Version: {2}",
                GetHostAppVersion(), GetHostAppPath(), NSProcessInfo.ProcessInfo.OperatingSystemVersionString);
		} 
		
		/// <summary>
		/// Runs before launch completes, so the GetURL handler and the response observer are in
		/// place for a URL that arrives while the app is starting. Any failure is logged and
		/// rethrown.
		/// </summary>
		public override void WillFinishLaunching(NSNotification notification)
		{
			Log.WriteInfo(DebugFlagType.HostStartup, "WillFinishLaunching Called");

			try
			{
                // Load version from app bundle
                PrxConfig.Global.Version = GetHostAppVersion();

			    AppController.Instance.PreInitializeModuleState();

                NSAppleEventManager eventManager = NSAppleEventManager.SharedAppleEventManager;
				// The selector must match the Export name on HandleGetURLEvent.
				eventManager.SetEventHandler(this, new ObjCRuntime.Selector("handleGetURLEvent:withReplyEvent:"), AEEventClass.Internet,  AEEventID.GetUrl);
			
				NSDistributedNotificationCenter ncDistributed = NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
				// The response observer has to exist this early: AcceptState may call FindInstance
				// before DidFinishLaunching, and the reply would otherwise go unseen.
				ncDistributed.AddObserver(this, new ObjCRuntime.Selector("instanceResponse:"), InstanceResponseName, null, NSNotificationSuspensionBehavior.DeliverImmediately);
			}
			catch(Exception e)
			{
				Log.WriteError(DebugFlagType.HostStartup, "WillFinishLaunching Failed to launch Host.");
				Log.WriteException(DebugFlagType.HostStartup, e);
				throw;
			}
        }

        /// <summary>
        /// The async void handler returns to the run loop at the await on InitializeHost.
        /// Everything after that await, including the sleep/wake registration, runs once it
        /// completes.
        /// </summary>
        public override async void DidFinishLaunching (NSNotification notification)
		{
			Log.WriteInfo(DebugFlagType.HostStartup, "FinishedLaunching Called");

            try
            {
                // When a URL event already accepted a state, the command line is not consulted at
                // all.
                if (!this.InitialStateIsSet)
                {
                    HostModuleState state = new HostModuleState(HostServerPlatform.Mac, HostServerMode.Console);

                    StateFromCmdLine(Environment.GetCommandLineArgs(), state);

                    // A plain launch without -debug or -from_instance shows the About dialog and
                    // quits. LaunchInstance sets FromOtherInstance on the state it passes as
                    // arguments, which lets that path through.
                    if (!state.DebugMode && !state.FromOtherInstance)
                    {
                        Log.WriteInfo(DebugFlagType.HostStartup, "FinishedLaunching Cannot launch Host from command line without -debug switch.");
                        AppController.Instance.ShowAboutDialogModal(true);
                        NSApplication.SharedApplication.Terminate(this);
                        return;
                    }

                    // False means another instance answered for this gateway ID, the state was
                    // rejected, or the user chose to upgrade. In every case this process exits.
                    if (!AcceptState(state))
                    {
                        NSApplication.SharedApplication.Terminate(this);
                        return;
                    }
                }

                // The flag is set after PostInitializeModuleState and before the request observer
                // is added. instanceRequest checks the flag as well.
                AppController.Instance.PostInitializeModuleState();
                this.InstanceDidFinishLaunching = true;

                NSDistributedNotificationCenter ncDistributed = NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
                // From here on, this instance answers other processes that are searching for its
                // gateway ID.
                ncDistributed.AddObserver(this, new ObjCRuntime.Selector("instanceRequest:"), InstanceRequestName, null, NSNotificationSuspensionBehavior.DeliverImmediately);

                // Only a settings-load failure is handled here, with a critical alert and
                // termination. Any other exception reaches the outer catch and is rethrown.
                try
                {
                    await AppController.Instance.InitializeHost();
                }
                catch (FailedLoadSettingsException e)
                {
                    Log.WriteError(DebugFlagType.HostStartup, "InitializeHost Failed: {0}.", e.Message);

                    string errorMessage = "The Host on Demand was unable to initialize correctly due to a fatal error. The software will exit when OK is clicked, and Host on Demand will not be available.\r\n" +
                                          "Additional details are below, and should be reported to technical support:";

                    NSAlert alert = new NSAlert
                    {
                        MessageText = errorMessage,
                        InformativeText = e.Message,
                        AlertStyle = NSAlertStyle.Critical,
                    };
                    alert.AddButton("OK");
                    alert.RunModal();

                    NSApplication.SharedApplication.Terminate(this);
                    return;
                }

                // These observers are registered only after InitializeHost completes without a
                // settings failure, and they are removed in WillTerminate.
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new ObjCRuntime.Selector("receiveSleepNote:"), new NSString("NSWorkspaceWillSleepNotification"), null);
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new ObjCRuntime.Selector("receiveScreenSleepNote:"), new NSString("NSWorkspaceScreensDidSleepNotification"), null);
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new ObjCRuntime.Selector("receiveWakeNote:"), new NSString("NSWorkspaceDidWakeNotification"), null);
            }
            catch (Exception e)
            {
                Log.WriteError(DebugFlagType.HostStartup, "FinishedLaunching Failed to launch Host.");
                Log.WriteException(DebugFlagType.HostStartup, e);
                throw;
            }
		}

		/// <summary>
		/// Removes the workspace observers, the GetURL handler and both distributed observers, then
		/// lets AppController close. If any of these throws, the exception is rethrown and the
		/// native unload and logging shutdown below do not run.
		/// </summary>
		public override void WillTerminate(NSNotification notification)
		{

			  Log.WriteInfo(DebugFlagType.HostStartup, "WillTerminate Called");

              try
              {
                  NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver(this, "NSWorkspaceWillSleepNotification", null);
                  NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver(this, "NSWorkspaceScreensDidSleepNotification", null);
                  NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver(this, "NSWorkspaceDidWakeNotification", null);

                  NSAppleEventManager.SharedAppleEventManager.RemoveEventHandler(AEEventClass.Internet,  AEEventID.GetUrl);
				
				  NSDistributedNotificationCenter ncDistributed = NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
				  ncDistributed.RemoveObserver(this, InstanceRequestName, null);
				  ncDistributed.RemoveObserver(this, InstanceResponseName, null);
				
				  if (AppController.Instance != null)
				      AppController.Instance.AppClosing();
			}
			catch(Exception e)
			{
				Log.WriteError(DebugFlagType.HostStartup, "WillTerminate Failed to terminate Host properly.");
				Log.WriteException(DebugFlagType.HostStartup, e);
				throw;
			}

			// Logging is shut down last so the earlier steps can still write to it.
			RCMacNativeCapturing.UnloadNativeComponents ();

            Log.WriteInfo("Logging shutting down.");
            MainClass.ShutdownLogging();

		}
		
		/// <summary>
		/// Returning false keeps the app running with no windows open.
		/// </summary>
		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return false;
		}

		#endregion

		#region Host Initialization

		/// <summary>
		/// Before launch, an empty gateway ID is taken directly by SetState; otherwise other
		/// instances are asked first, and this process takes the state only if none answers. After
		/// launch every branch returns false, so a running instance never takes a second state. For
		/// example, if this instance runs gateway A and a URL with gateway B arrives that no
		/// instance answers, LaunchInstance starts a new process for B.
		/// </summary>
		private bool AcceptState(HostModuleState state)
		{
		    Log.WriteInfo(DebugFlagType.HostStartup, "AcceptState {0}", state);

			if (!InstanceDidFinishLaunching)
			{
                if (state.GatewayWorkstationID == null || state.GatewayWorkstationID.Length == 0)
				{
                    Log.WriteInfo(DebugFlagType.HostStartup, "AcceptState State is accepted by this instance");
				    return this.SetState(state);
				}
				else
				{
                    if (this.FindInstance(state))
				    {
                        Log.WriteInfo(DebugFlagType.HostStartup, "AcceptState Other instance with Gateway Id: {0} is already running and accepted this state", state.GatewayWorkstationID);
				        return false;
				    }
				    else
				    {
                        Log.WriteInfo(DebugFlagType.HostStartup, "AcceptState State is accepted by this instance");
				        return this.SetState(state);
				    }
				}
			}
			else
			{
			    // This runs before the empty check, so a null ID on both sides also counts as the
			    // same gateway and is dropped here.
			    if (state.GatewayWorkstationID == HostModuleState.Instance.GatewayWorkstationID)
			    {
                    Log.WriteInfo(DebugFlagType.HostStartup, "AcceptState This instance has the same Gateway Id: {0}", HostModuleState.Instance.GatewayWorkstationID);
			        return false;
			    }

				if (state.GatewayWorkstationID == null || state.GatewayWorkstationID.Length == 0)
				{
                    Log.WriteError(DebugFlagType.HostStartup, "AcceptState Gateway Id is not defined. Could not process this state because this instance's initial state is already set");
					return false;
				}
				else
				{
                    if (this.FindInstance(state))
				    {
                        Log.WriteInfo(DebugFlagType.HostStartup, "AcceptState Other instance with Gateway Id: {0} is already running and accepted this state", state.GatewayWorkstationID);
				        return false;
				    }
				    else
				    {
                        if (this.LaunchInstance(state))
                        {
                            Log.WriteInfo(DebugFlagType.HostStartup, "AcceptState New instance with Gateway Id: {0} was launched", state.GatewayWorkstationID);
					        return false;
                        }
                        else
                        {
					        return false;
                        }
				    }
				}
			}
		}
		
		/// <summary>
		/// Applies the state unless the state names a newer version and the user accepts the
		/// upgrade. A version string that cannot be parsed is logged and ignored, and the state is
		/// still applied.
		/// </summary>
		private bool SetState(HostModuleState state)
		{
			Log.WriteInfo(DebugFlagType.HostStartup, "SetState {0}", state);

		    // The comparison uses only CFBundleShortVersionString, not the ProxyVersion value
		    // stored in the global config.
		    Version instanceVersion = GetHostAppVersion_Mac();
			Log.WriteInfo(DebugFlagType.HostStartup, "SetState Current Host version: {0}, Version in State: {1}", instanceVersion, state.HODVersion);

		    if ((state.HODVersion != null) && (state.HODVersion.Length > 0))
			{
				try
				{
					// A two-part string such as "5.3" yields Build -1, which Math.Max below turns
					// into 0, giving 5.3.0. Against a running 5.2.1 that compares lower, so the
					// upgrade prompt appears. A malformed string throws here and lands in the
					// catch.
					Version stateVersion = new Version(state.HODVersion);
					
					// CompareTo returns -1 only when the running version is lower. The running
					// version has three parts, so only the first three of the state's are
					// compared: 5.2.1 is not lower than 5.2.1.0.
					if ( instanceVersion.CompareTo(new Version(stateVersion.Major, stateVersion.Minor, Math.Max(stateVersion.Build, 0))) == -1 )
					{

						NSAlert alert = new NSAlert(); 
                        alert.MessageText = string.Format("You are running Host version: {0}. There is a newer version of Host available: {1}. Do you want to upgrade?".tr(), instanceVersion, stateVersion);
						alert.AlertStyle = NSAlertStyle.Informational;
						alert.AddButton("Yes".tr());
						alert.AddButton("No".tr());

                        // The first button added is Yes. Choosing No falls through and applies the
                        // state anyway.
                        if (alert.RunModal() == (int)NSAlertButtonReturn.First)
						{
							Log.WriteInfo(DebugFlagType.HostStartup, "SetState User choose to upgrade Host version. Exiting.");
					        UpdateFromURL(state.WebConsolAppsURL, state);
							// Returning false sends every caller of SetState, all of which run
							// before launch finishes, to termination.
							return false;
                        }
					}
				}
				catch ( Exception exception )
				{
					Log.WriteError(DebugFlagType.HostStartup, "SetState Wrong version format passed down in State: {0}", state.HODVersion);
					Log.WriteException(DebugFlagType.HostStartup, exception);
				}
			}
			
			// AppController receives the state before the flag is raised that makes
			// DidFinishLaunching skip its own parsing.
			AppController.Instance.SetInitialState(state);

			this.InitialStateIsSet = true;
			return true;
		}
		
		/// <summary>
		/// Runs a modal loop on the update window that blocks the caller until the window closes;
		/// the WillClose handler is what stops the modal session.
		/// </summary>
		private void UpdateFromURL(string appBlobURL, HostModuleState state)
		{
			AppUpdateController appUpdateController = new AppUpdateController(appBlobURL, state);
			appUpdateController.Window.MakeKeyAndOrderFront(this);
			appUpdateController.Window.WillClose += (sender, e) => NSApplication.SharedApplication.StopModal();
			NSApplication.SharedApplication.RunModalForWindow(appUpdateController.Window);
		}
		
		/// <summary>
		/// Parses the URL query into a fresh state and offers it to AcceptState. A failure while
		/// the app is still launching terminates the process; after launch the URL is just dropped.
		/// </summary>
		private void ProcessURL(NSUrl url)
		{
            Log.WriteInfo(DebugFlagType.HostStartup, "ProcessURL({0}) Called.", url);
			
			try
			{
                HostModuleState state = new HostModuleState(HostServerPlatform.Mac, HostServerMode.Console);

                // StateFromUrl has already shown an alert on every failure it returns.
                int hres = this.StateFromUrl(url.Query, state);

                if (PrxCom.HRESULT.FAILED(hres))
				{
					Log.WriteError(DebugFlagType.HostStartup, "ProcessURL StateFromUrl() failed with error: {0}.", hres);

                    if (!this.InstanceDidFinishLaunching)
                    {
                        Log.WriteInfo(DebugFlagType.HostStartup, "ProcessURL StateFromUrl() failed when this app instance was launching. Hence closing this instance.");
                        NSApplication.SharedApplication.Terminate(this);
                    }
					return;
                }

                if (!this.AcceptState(state))
                {
                    if (!InstanceDidFinishLaunching)
                    {
                        Log.WriteInfo(DebugFlagType.HostStartup, "ProcessURL AcceptState() failed when this app instance was launching. Hence closing this instance.");
                        NSApplication.SharedApplication.Terminate(this);
                    }
                }
            }
			catch(Exception e)
			{
                Log.WriteError(DebugFlagType.HostStartup, "ProcessURL Failed.");
				Log.WriteException(DebugFlagType.HostStartup, e);
				throw;
			}
		}
		
		/// <summary>
		/// Posts a request carrying the state's command line and a new GUID, then waits up to 2000
		/// ms for a matching response. The response arrives through the run loop, so the wait keeps
		/// running it in 0.2 s slices and checks the event between slices, about ten checks in all.
		/// Returns true only if instanceResponse saw the current id.
		/// </summary>
		private bool FindInstance(HostModuleState state)
		{
            Log.WriteInfo(DebugFlagType.HostStartup, "FindInstance State: {0}", state);

            this.currentInstanceRequestId = Guid.NewGuid().ToString();
			NSMutableDictionary userInfo = new NSMutableDictionary();

            userInfo.Add(RequestIdKey, new NSString(currentInstanceRequestId));

            string cmdLine = string.Join(" ", state.ConvertToCommandLine());

		    currentInstanceNotificationAccepted = false;
			currentInstanceResponseEvent.Reset();
			
			NSDistributedNotificationCenter ncDistributed = NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
			// Once launched, this process also observes requests. Post-launch, AcceptState reaches
			// here only when the gateway ID differs from its own, so it does not answer itself.
			ncDistributed.PostNotificationName(InstanceRequestName, cmdLine, userInfo, true);
		
			DateTime startTime = System.DateTime.Now;
            while (!currentInstanceResponseEvent.WaitOne(0) &&
                    System.DateTime.Now.Subtract(startTime).TotalMilliseconds < 2000)
			{
				NSRunLoop.Current.RunUntil(NSDate.FromTimeIntervalSinceNow(0.2d));
			}

			if (currentInstanceNotificationAccepted)
			{
                Log.WriteInfo(DebugFlagType.HostStartup, "FindInstance State was accepted by other Host instance");

                // A fresh id makes any reply that arrives after the wait fail the match in
                // instanceResponse.
                this.currentInstanceRequestId = Guid.NewGuid().ToString();
                this.currentInstanceResponseEvent.Set();
				this.currentInstanceNotificationAccepted = false;
				return true;
			}
			else
			{
                Log.WriteInfo(DebugFlagType.HostStartup, "FindInstance State was not accepted by other Host instance.");

                this.currentInstanceRequestId = Guid.NewGuid().ToString();
                this.currentInstanceResponseEvent.Set();
				return false;
			}
		}
		
		/// <summary>
		/// Starts a second copy of the app through open(1) with a copy of the state marked
		/// FromOtherInstance. It waits a fixed 2 s for that copy to start, then uses FindInstance
		/// to check whether it now answers for the gateway ID.
		/// </summary>
		private bool LaunchInstance(HostModuleState state)
		{
			HostModuleState newInstanceState = new HostModuleState(HostServerPlatform.Windows, HostServerMode.Service);
			
			newInstanceState.CopyFrom(state);
			newInstanceState.FromOtherInstance = true;

            // -a names the app bundle, -n asks open for a new instance even when one is running,
            // and everything after --args is passed to the new process, each value quoted by
            // QuoteArgument.
            string processArgsString = string.Format("-a {0} -n --args {1}", QuoteArgument(GetHostAppPath()), string.Join(" ", Array.ConvertAll(newInstanceState.ConvertToCommandLine(), QuoteArgument)));
			
            Log.WriteInfo(DebugFlagType.HostStartup, "LaunchInstance State: {0}, Process Arguments: {1}", newInstanceState, processArgsString);

			using System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open", processArgsString){UseShellExecute  = false});
			
			// If open has already exited with an error when checked, the launch is treated as
			// failed and no search follows.
			if (process.HasExited && process.ExitCode != 0)
				return false;
			
			// This wait always lasts the full 2 s. It keeps the run loop serviced while the new
			// process starts.
			DateTime startTime = System.DateTime.Now;
			while (System.DateTime.Now.Subtract(startTime).TotalMilliseconds < 2000)
			{
				NSRunLoop.Current.RunUntil(NSDate.FromTimeIntervalSinceNow(0.2d));
			}
			
			return this.FindInstance(state);
		}

		/// <summary>
		/// Wraps the value in single quotes and rewrites each embedded quote as '\'' in shell
		/// style. For example, it's becomes 'it'\''s', and null becomes ''.
		/// </summary>
		private static string QuoteArgument(string arg)
		{
			return "'" + (arg ?? string.Empty).Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// Cuts the executable path just after its last ".app", ignoring case. For example,
		/// /Applications/Host.app/Contents/MacOS/Host gives /Applications/Host.app. Returns null
		/// when no ".app" is present.
		/// </summary>
		private string GetHostAppPath()
		{
			string exePath = System.Environment.GetCommandLineArgs()[0];
			int appPathEnd = exePath.LastIndexOf(".app", StringComparison.InvariantCultureIgnoreCase);
			if ( appPathEnd == -1 )
			{
				return null;
			}
			return exePath.Substring(0,appPathEnd + ".app".Length);
		}

	    /// <summary>
	    /// Prefers the ProxyVersion entry and falls back to CFBundleShortVersionString when that
	    /// entry is empty. Four, three or two parts are parsed, with a missing build set to 0, so
	    /// "5.2" gives 5.2.0. Any other count gives 10.0.0.1000, and a non-numeric part makes
	    /// int.Parse throw.
	    /// </summary>
	    private Version GetHostAppVersion()
	    {
            string sVersion = (NSString)NSBundle.MainBundle.InfoDictionary["ProxyVersion"];
            if (sVersion.Length == 0)
            {
                sVersion = (NSString)NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"];
            }
            string[] Tokens = sVersion.Split('.');
            switch (Tokens.Length)
            {
                case 4:
                    return new Version(int.Parse(Tokens[0].Trim()), int.Parse(Tokens[1].Trim()), int.Parse(Tokens[2].Trim()), int.Parse(Tokens[3].Trim()));
                case 3:
                    return new Version(int.Parse(Tokens[0].Trim()), int.Parse(Tokens[1].Trim()), int.Parse(Tokens[2].Trim()));
                case 2:
                    return new Version(int.Parse(Tokens[0].Trim()), int.Parse(Tokens[1].Trim()), 0);
                default:
                    return new Version(10, 0, 0, 1000);
            }
        }

        /// <summary>
        /// Three or two parts are parsed, so "5.2" gives 5.2.0; any other count gives 10.0.0.
        /// SetState compares this value against the state's version.
        /// </summary>
        private Version GetHostAppVersion_Mac()
        {
            // The x.y.z is Apple App Store friendly for the application version
            string sVersion = (NSString)NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"];
            string[] Tokens = sVersion.Split('.');

            switch (Tokens.Length)
            {
                case 3:
                    return new Version(int.Parse(Tokens[0].Trim()), int.Parse(Tokens[1].Trim()), int.Parse(Tokens[2].Trim()));
                case 2:
                    return new Version(int.Parse(Tokens[0].Trim()), int.Parse(Tokens[1].Trim()), 0);
                default:
                    return new Version(10, 0, 0);
            }
        }
		#endregion

		#region NS APIs

		/// <summary>
		/// Apple event descriptor items are indexed from 1, so the loop runs from 1 through
		/// NumberOfItems. Each item with a string value is processed as a URL, in order.
		/// </summary>
		[Export("handleGetURLEvent:withReplyEvent:")]
		public void HandleGetURLEvent (NSAppleEventDescriptor evt, NSAppleEventDescriptor replyEvt)
		{
			Log.WriteInfo(DebugFlagType.HostStartup, "HandleGetURLEvent Called");

			for (nint i = 1; i <= evt.NumberOfItems; i++)
			{
				NSAppleEventDescriptor item = evt.DescriptorAtIndex(i);
						
				if ( item.StringValue != null )
				{
					NSUrl url = new NSUrl(item.StringValue);
					
					Log.WriteInfo(DebugFlagType.HostStartup, "HandleGetURLEvent Got URL: {0}", url.AbsoluteUrl);
					
					this.ProcessURL(url);
				}
			}
		}

		/// <summary>
		/// Requests missing the request id or the command line are ignored. The command line is
		/// split on whitespace and parsed like the process's own arguments.
		/// </summary>
		[Export("instanceRequest:")]
		public void instanceRequest(NSNotification note)
		{
			if (!note.UserInfo.ContainsKey(RequestIdKey) || note.Object == null || note.Object.ToString().Length == 0)
			{
				Log.WriteError(DebugFlagType.HostStartup, "instanceRequest Error: No Cmd Line or Request Id in notification");
				return;
			}
			
			string requestId = note.UserInfo[RequestIdKey].ToString();
			string cmdLine = note.Object.ToString();
            Log.WriteInfo(DebugFlagType.HostStartup, "instanceRequest Object: {0}, Request Id: {1}", cmdLine, requestId);

            HostModuleState state = new HostModuleState(HostServerPlatform.Mac, HostServerMode.Console);
            this.StateFromCmdLine(cmdLine.Split(), state);
			
            // Only a launched instance with the same gateway ID replies. It posts the request's
            // userInfo back unchanged, so the requester's id travels in the response.
            if (InstanceDidFinishLaunching && state.GatewayWorkstationID == HostModuleState.Instance.GatewayWorkstationID)
			{
				Log.WriteInfo(DebugFlagType.HostStartup, "instanceRequest This instance has the same Gateway Id as in Instance Request: {0}. Sending response.", HostModuleState.Instance.GatewayWorkstationID);

				NSDistributedNotificationCenter ncDistributed = NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
				ncDistributed.PostNotificationName(InstanceResponseName, "", note.UserInfo, true);
				
            }
        }
        
		/// <summary>
		/// Every observing process receives every response. Only the one whose current id matches
		/// marks it accepted and signals the event, so old or foreign ids are ignored.
		/// </summary>
		[Export("instanceResponse:")]
		public void instanceResponse(NSNotification note)
		{
			if (!note.UserInfo.ContainsKey(RequestIdKey))
			{
				Log.WriteError(DebugFlagType.HostStartup, "instanceResponse Error: No Request Id in notification");
				return;
			}
			string requestId = note.UserInfo[RequestIdKey].ToString();
			
			Log.WriteInfo(DebugFlagType.HostStartup, "instanceResponse Request Id: {0}", requestId);

		    if (requestId == this.currentInstanceRequestId)
			{
				Log.WriteInfo(DebugFlagType.HostStartup, "instanceResponse Got Instance Response. Releasing event.", requestId);

                currentInstanceNotificationAccepted = true;
				this.currentInstanceResponseEvent.Set();
			}
		}
        
		#endregion

		#region Notifications

		/// <summary>
		/// System sleep marks the screen asleep and suspends the server; receiveWakeNote undoes
		/// both.
		/// </summary>
		[Export ("receiveSleepNote:")]
		public void receiveSleepNote (NSNotification note)
		{
			Log.WriteInfo(DebugFlagType.HostStartup, "receiveSleepNote System is going to Sleep mode");
			AppController.Instance.ScreenIsAsleep = true;
			Server.Instance.SystemSuspend();
		}
        
		/// <summary>
		/// Only the flag changes here. No screen-wake notification is observed, so the flag is
		/// cleared only by system wake.
		/// </summary>
		[Export ("receiveScreenSleepNote:")]
		public void receiveScreenSleepNote (NSNotification note)
		{
			Log.WriteInfo(DebugFlagType.HostStartup, "receiveScreenSleepNote Screen is going to Sleep mode");
            AppController.Instance.ScreenIsAsleep = true;
		}
        
		[Export ("receiveWakeNote:")]
		public void receiveWakeNote (NSNotification note)
		{
			Log.WriteInfo(DebugFlagType.HostStartup, "receiveWakeNote System wakes up");
			AppController.Instance.ScreenIsAsleep = false;
			Server.Instance.SystemResume();
		}

		#endregion

		#region Command Line

		/// <summary>
		/// Describes the switches that StateFromCmdLine reads.
		/// </summary>
		public string GetCmdLineHelp()
		{
			return "Options:\n" +
			       "                    -debug\n" +
			       "                        Launch Host in Debug mode.\n" +
			       "                    -from_instance\n" +
			       "                        Launch Host from other Host instance.\n" +
			       "                    -hod url\n" +
			       "                        URL to HOD Settings.\n" +
			       "                    -hodsettings base64data\n" +
			       "                        Base64 encoded HOD Settings.\n" +
			       "                    -ver version\n" +
			       "                        Version of HOD software in wcapps location.\n" +
			       "                    -wc url\n" +
			       "                        URL to web console landing page.\n" +
			       "                    -wcapps url\n" +
			       "                        URL to web console wcapps folder.\n" +
			       "                    -gwsid GUID\n" +
			       "                        WorkstationID of WC+Gateway installation.\n" +
			       "                ";

		}

        /// <summary>
        /// A switch counts as present when CommandLine returns non-null for its name. When both
        /// -hod and -hodsettings are given, -hod wins and the blob is left unset. Any exception
        /// during parsing is logged and turned into a failure code.
        /// </summary>
        private int StateFromCmdLine(string[] args, HostModuleState state)
		{
		    try
		    {
		        CommandLine cmdLine = new CommandLine(args);

		        state.FromCommandLine = true;
		        state.DebugMode = cmdLine["debug"] != null;
		        state.FromOtherInstance = cmdLine["from_instance"] != null;

                if (!string.IsNullOrEmpty(cmdLine["hod"]))
                    state.HODSettingsUrl = cmdLine["hod"];
                else if (!string.IsNullOrEmpty(cmdLine["hodsettings"]))
                    state.HODSettingsBlob = cmdLine["hodsettings"];

                state.HODVersion = cmdLine["ver"];
                state.WebConsoleURL = cmdLine["wc"];
                state.WebConsolAppsURL = cmdLine["wcapps"];
                state.GatewayWorkstationID = cmdLine["gwsid"];

                return (int) PrxCom.HRESULT.S_OK;
		    }
		    catch (Exception e)
		    {
                Log.WriteError(DebugFlagType.HostStartup, "StateFromCmdLine Argument's parsing failed. Error: {0}", e.Message);
		        return -2147467259; // E_FAIL
            }
		}
		
        /// <summary>
        /// Needs a non-empty query containing either hod or hodsettings, with hod winning when both
        /// are present. Each failure shows a blocking critical alert before returning E_INVALIDARG.
        /// Keys match in any case because ConvertQueryToDictionary lowercases them.
        /// </summary>
        private int StateFromUrl(string queryString, HostModuleState state)
		{
			Log.WriteDebug(DebugFlagType.HostStartup, "InitFromUrl:{0}", queryString);
			
			if (queryString == null || queryString.Length == 0)
			{
				NSAlert alert = new NSAlert();
				alert.MessageText = "Host on Demand requires additional information supplied as application parameters in URL (missing activation URI).";
				alert.AlertStyle = NSAlertStyle.Critical;
				alert.AddButton("OK");
				alert.RunModal();

                return (int) PrxCom.HRESULT.E_INVALIDARG;
			}

			NameValueCollection stateCollection = ConvertQueryToDictionary(queryString);

			// A query such as "&&" gives no pairs and ends up here.
			if ( stateCollection == null || stateCollection.Count == 0 )
			{
				NSAlert alert = new NSAlert();
				alert.MessageText = "Host on Demand requires additional information supplied as application parameters in URL (missing activation URI).";
				alert.AlertStyle = NSAlertStyle.Critical;
				alert.AddButton("OK");
				alert.RunModal();
                
                return (int) PrxCom.HRESULT.E_INVALIDARG;
			}
			
			string url = stateCollection["hod"];
			string blob = stateCollection["hodsettings"];
			string version = stateCollection["ver"];
			string wc = stateCollection["wc"];
			string wcapps = stateCollection["wcapps"];
			string gwsid = stateCollection["gwsid"];
			
			if ( url != null && url.Length > 0 )
			{
				Log.WriteInfo(DebugFlagType.HostStartup, "InitFromUrl url:{0}", url);
				state.HODSettingsUrl = url;
			}
			else if ( blob != null && blob.Length > 0 )
			{
				Log.WriteInfo(DebugFlagType.HostStartup, "InitFromUrl blob:{0}", blob);
				state.HODSettingsBlob = blob;
			}
			else
			{
				NSAlert alert = new NSAlert();
				alert.MessageText = "Host on Demand requires additional information supplied as application parameters in URL (missing hod=url or hodsettings=blob).";
				alert.AlertStyle = NSAlertStyle.Critical;
				alert.AddButton("OK");
				alert.RunModal();

                return (int) PrxCom.HRESULT.E_INVALIDARG;
			}
				
			// The optional fields are copied even when absent, so they may be null.
			state.HODVersion = version;
            state.WebConsoleURL = wc;
            state.WebConsolAppsURL = wcapps;
            state.GatewayWorkstationID = gwsid;

            return (int) PrxCom.HRESULT.S_OK;
        }

		/// <summary>
		/// Splits the query on '&amp;' and each piece at its first '=', lowercasing the key. A
		/// piece without '=' gets the value "1", and a piece with an empty key is skipped. A later
		/// duplicate key overwrites an earlier one. For example, "hod=a%2Bb&amp;Ver=5.2&amp;debug"
		/// gives hod "a+b", ver "5.2" and debug "1".
		/// </summary>
		public static NameValueCollection ConvertQueryToDictionary(string Query)
		{
			NameValueCollection collection = new NameValueCollection();
			// Split query into Key/Value pair pieces
			foreach (string kvp in Query.Split ('&'))
			{
				// Split Key/Value pair and insert into collection
				string[] tokens = kvp.Split (new char[] { '=' }, 2);
				if ((tokens.Length != 0) && (tokens[0] != ""))
				{
					string tmp = (tokens.Length > 1 ? tokens[1] : "1");
					// Replace +'s with a whitespace before unescaping
					tmp = tmp.Replace('+', ' ');
					collection[tokens[0].ToLower()] = Uri.UnescapeDataString(tmp);
				}
			}

			return collection;
		}

        #endregion


        /// <summary>
        /// The logger is built on first access and reused afterwards, including by the
        /// constructor's first log call.
        /// </summary>
        private Proxy.Mono.Utility.PrxLog.InstanceLogger Log
        {
            get
            {
                if (this.instanceLogger == null)
                {
                    this.instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(Debug.Log, this);
                }

                return this.instanceLogger;
            }
        }
    }
}
