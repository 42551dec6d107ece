using System;
using Foundation;
using AppKit;
using CoreGraphics;
using System.Threading.Tasks;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using System.Runtime.InteropServices;

namespace MacHost
{
	/// <summary>
	/// Host Application <see cref="T:AppKit.NSMenu"/> Controller
	/// </summary>
	[Register("AppController")]
	public class AppController : NSObject, IHostUI
	{
		/// <summary>
		/// Shared config file that shared between <c>Host Browsers</c> COMPONENT and <c>Proxy Remote Service</c> HOST
		/// </summary>
		private const string configSharedName = "proxyremotehost.config";
		private const string configSharedPath = "proxyremotehost.brisarix.com";
		// Trace category used for log messages
		private const ulong TraceLibrary = 0x200000;
		// Status bar [Ribbon] item
		private NSStatusItem statusItem;
		// Host Ribbon AppController instance
		private static AppController ctrlInstance;
		// Host instance
		private Host host;
		// Current Host state
		private bool running = false;
		public static AppController Instance { get { return ctrlInstance; } }

		// used for command line
		private HostModuleState initialState = new HostModuleState(HostServerPlatform.OSX, HostServerMode.notLogged);

		private bool closing = false;
		// Host settings controller
		private HostSettingsController settingsCtrl;
		// Main window controller
		private MainWindowController mainCtrl;
		// About window controller
		private AboutDialogController aboutDlgCtrl;
		// Active users controller
		private ViewActiveUsersController activeUsersCtrl;
		// HostPIN controller
		private HostPINDialogController hostPINCtrl;

		// State images 
		private NSTimer blinkTimer;
		// Blinking
		private NSImage blinkStatusImg1;
		private NSImage blinkStatusImg2;
		private NSImage errorStatusImg;
		private NSImage loadingStatusImg;
		private NSImage idleStatusImg;
		private NSImage connectedStatusImg;
		private bool blinkState1 = true;
		private PermissionToConnectController permissionDlg;
		private bool permissionDlgActive = false;
		private bool notificationHandlersAdded = false;

		/// <summary>
		/// Logger instance tied to thin object
		/// </summary>
		private InstanceLogger instanceLogger;

		public AppController() : base()
		{
			Log.WriteInfo(TraceLibrary, "AppController Called");
			ctrlInstance = this;
		}

		/// <summary>
		/// Sometimes the controller will want to take an action at the 
		/// end of the next
		/// event cycle before the window is actually initialized.  For this,
		/// override <see cref="M:AwakeFromNib"/>.
		/// </summary>
		public override void AwakeFromNib()
		{
			Log.WriteInfo(TraceLibrary, "AwakeFromNib Called");

			this.errorStatusImg = NSImage.ImageNamed("host-error.png");
			this.loadingStatusImg = NSImage.ImageNamed("host-loading.png");
			this.idleStatusImg = NSImage.ImageNamed("host-idle.png");
			this.connectedStatusImg = NSImage.ImageNamed("host-connected.png");

			// Template images are redrawn by the system to match the menu-bar appearance, so the
			// files should contain only shapes with alpha.
			this.errorStatusImg.Template = true;
			this.loadingStatusImg.Template = true;
			this.idleStatusImg.Template = true;
			this.connectedStatusImg.Template = true;
		}

		/// <summary>
		/// Initializes the host. (Async method)
		/// </summary>
		/// <returns>The initialization task.</returns>
		public async Task InitializeHost()
		{
			Log.WriteInfo(TraceLibrary, "InitializeHost Called");

			// Create the Ribbon
			statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(30);
			statusItem.Menu = HostMenu;
			statusItem.Image = this.loadingStatusImg;
			statusItem.HighlightMode = true;
			// Sets the loading icon and clears any blink state; the menu's AutoEnablesItems is
			// turned off so the Enabled flags set in EnableMenuItems are kept.
			StopBlinking(loadingStatusImg);
			HostMenu.AutoEnablesItems = false;
			EnableMenuItems(false);

			string workstationSubfolder;
			// Debug runs and the notLogged mode use no workstation subfolder, so the config is
			// read directly from the shared path.
			if (HostModuleState.Instance.DebugMode || HostModuleState.Instance.ServerMode == HostServerMode.notLogged)
				workstationSubfolder = string.Empty;
			else
				workstationSubfolder = "prxworkstationid";

			// The config handler must be installed before the Host is created, because the host
			// reads settings through it.
			Proxy.Mono.Utility.PrxConfig.Global.Handler = new PrxConfigMacOnDisk(configSharedName, configSharedPath, workstationSubfolder);
			Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler = new Proxy.Mono.Utility.PrxPlatformInfo.PrxPlatformInfoMac();

			this.CheckAccessibilitySettings();

			host = new Host(this);
			host.Started += (object sender, NotificationEventArgs e) =>
			{
				running = true;
			};
			host.Stopped += (object sender, NotificationEventArgs e) =>
			{
				running = false;
			};
			// Subscribe to notifications
			host.StatusUpdate += HandleStatusUpdate;
			host.ExitInstance += HandleExitInstance;
			host.StopHostInstance += HandleStopHostInstance;

			await host.Initialize();
			// The Started and Stopped handlers must be attached before Initialize, because running
			// is set only by them; if Initialize already started the host, it is not started a
			// second time.
			if (!running)
				host.Start();
			// Subscribed only after the host is initialized, so OnSettingsChanged never runs
			// before the menu, the windows and the config handler exist.
			Proxy.Mono.Host.PhSettings.Settings.Instance.SettingsChangedOccasionally += OnSettingsChanged;
			ShowControlPanel();
			ShowHostPIN();
		}

		/// <summary>
		/// Used for tricking module state
		/// </summary>
		public void PreInitializeModuleState()
		{
			Log.WriteInfo(TraceLibrary, "PreInitializeModuleState Called");
			HostModuleState.Instance.ServerPlatform = HostServerPlatform.OSX;
			HostModuleState.Instance.ServerMode = HostServerMode.managed;
		}

		/// <summary>
		/// Resets module state with previous one or that made from command line
		/// </summary>
		public void PostInitializeModuleState()
		{
			Log.WriteInfo(TraceLibrary, "PostInitializeModuleState Called");
			HostModuleState.Instance.CopyFrom(initialState);
		}

		/// <summary>
		/// Indicates that current application is closing
		/// </summary>
		public bool IsClosing { get { return closing; } }

		public void SetInitialState(HostModuleState state)
		{
			initialState.CopyFrom(state);
		}

		/// <summary>
		/// Cleaning actions before app shutting down
		/// </summary>
		public void AppClosing()
		{
			this.closing = true;
			StopHost();
		}

		/// <summary>
		/// Starts host and send control message
		/// </summary>
		public void StartHost()
		{
			if (!running)
				host.Start();
		}

		/// <summary>
		/// Stops host and send control message
		/// </summary>
		public void StopHost()
		{
			if (running)
				host.Stop();
		}

		/// <summary>
		/// Indicates whether host already running
		/// </summary>
		public bool HostRunning { get { return running; } }

		/// <summary>
		/// Gets <see cref="Host"/> instance of this <see cref="AppController"/>
		/// </summary>
		/// <value>The host.</value>
		public Host Host { get { return host; } }

		/// <summary>
		/// Handles events of <see cref="Host"/> 'SettingsChanged' - occurs when settings changed
		/// </summary>
		/// <param name="ID">ID of changing subsys</param>
		private void OnSettingsChanged(int ID)
		{
			if (IsClosing)
				return;
			InvokeOnMainThread(delegate
			{
				// Only settings subsystem 302 affects the control panel; other IDs are ignored.
				if (ID == 302)
					ShowControlPanel();
			});
		}

		public void PermissionToConnectGrantedAsync(string Application, Proxy.Mono.Host.PhServer.IHostApplication AppInstance, string Gateway)
		{
			InvokeOnMainThread(delegate
			{
				PermissionToConnectGranted(Application, AppInstance, Gateway);
			});
		}

		public event EventHandler<PermissionGrantedEventArgs> PermissionGrantedEvent;

		private void PermissionToConnectGranted(string Application, Proxy.Mono.Host.PhServer.IHostApplication AppInstance, string Gateway)
		{
			Log.WriteInfo(TraceLibrary, "PermissionToConnectGranted Called");

			// Only one permission prompt can be open at a time; a second request while one is
			// shown is dropped and no PermissionGrantedEvent is raised for it.
			if (permissionDlgActive)
			{
				Log.WriteWarning(TraceLibrary, "PermissionToConnectGranted Is already active");
				return;
			}

			// Set before SetTitle so that ActiveUsersCtrlTitle returns the request heading.
			permissionDlgActive = true;

			if (activeUsersCtrl != null)
				activeUsersCtrl.SetTitle(ActiveUsersCtrlTitle);

			int PermMode = Proxy.Mono.Host.PhSettings.Settings.Instance.Permission;
			// Mode 1 uses GrantTime as the wait timeout; every other mode uses RequestTime.
			int waitTimeout = PermMode == 1 ? Proxy.Mono.Host.PhSettings.Settings.Instance.GrantTime : Proxy.Mono.Host.PhSettings.Settings.Instance.RequestTime;
			permissionDlg = new PermissionToConnectController(PermMode, waitTimeout, Gateway);
			if (mainCtrl != null)
				mainCtrl.Window.ReleasedWhenClosed = false;
			
			// If the requesting application disconnects while its own prompt is still the current
			// one, the prompt is closed on the main thread, which goes through WillClose and
			// reports the result.
			PermissionToConnectController requestDlg = permissionDlg;
			AppInstance.ApplicationDisconnected += delegate (object sender, Proxy.Mono.Host.PhServer.AppIdEventArgs e)
			{
				InvokeOnMainThread(delegate
				{
					if (permissionDlg == requestDlg)
						permissionDlg.CloseDialog();
				});
			};
			permissionDlg.Window.WillClose += delegate
			{
				Log.WriteInfo(TraceLibrary, "PermissionToConnectGranted Permission to Connect granted: {0}", permissionDlg.Granted);
				permissionDlgActive = false;
				// Throws if no one subscribed to PermissionGrantedEvent; the flag above is cleared
				// first, so a new prompt can still open afterwards.
				PermissionGrantedEvent(this, new PermissionGrantedEventArgs(permissionDlg.Granted));
				if (activeUsersCtrl != null)
					activeUsersCtrl.SetTitle(ActiveUsersCtrlTitle);
			};
			permissionDlg.Window.MakeKeyAndOrderFront(this);
			// Raised above the screen-saver level so the prompt stays visible over full-screen
			// windows.
			permissionDlg.Window.Level = NSWindowLevel.ScreenSaver + 1;
			permissionDlg.Window.OrderFront(this);
			permissionDlg.Window.OrderFrontRegardless();
		}

		/// <summary>
		/// Converts NSDate to DateTime
		/// </summary>
		/// <returns>Converted DateTime</returns>
		/// <param name="date">date</param>
		public static DateTime NSDateToDateTime(NSDate date)
		{
			double interval = date.SecondsSinceReferenceDate;

			// NSDate values before this many seconds from the 2001 reference date fall outside
			// DateTime's range, so they are clamped to MinValue instead of letting the cast throw.
			if (interval < -63113904000)
				return DateTime.MinValue;

			// NSDate values past this many seconds from the 2001 reference date fall outside
			// DateTime's range, so they are clamped to MaxValue.
			if (interval > 252423993599)
				return DateTime.MaxValue;

			return (DateTime)date;
		}
 		
		/// <summary>
		/// Converts DateTime to NSDate
		/// DateTimeKind.Unspecified is considered as local time zone
		/// </summary>
		/// <returns>Converted NSDate</returns>
		/// <param name="date">date</param>
		public static NSDate DateTimeToNSDate(DateTime date)
		{
			// An unspecified kind is treated as local time, so a value from DateTime.Now and one
			// built by hand convert to the same instant.
			if (date.Kind == DateTimeKind.Unspecified)
			{
				// Mark Date time as local time
				date = DateTime.SpecifyKind(date, DateTimeKind.Local);
			}
			return (NSDate)date;
		}

		/// <summary>
		/// Creates User Notification using NSUserNotificationCenter
		/// </summary>
		public void UserNotification(string Title, string Text)
		{
			Log.WriteInfo(TraceLibrary, "UserNotification Notification({0} : {1})", Title, Text);

			if (Utilities.OSXMajorMinorVersion < Utilities.OSXMountainLion)
			{
				Log.WriteInfo(TraceLibrary, "UserNotification Notifications are only available in OS X v10.8 and later.");
				return;
			}

			// Bit 0 of HostNotifications turns notifications on; other bits are not checked here.
			if ((Proxy.Mono.Host.PhSettings.Settings.Instance.HostNotifications & 1) == 0)
			{
				Log.WriteInfo(TraceLibrary, "UserNotification Notifications are disabled by User.");
				return;
			}

			var notification = new NSUserNotification();
			// set title, subtitle, body, and sound
			notification.Title = Title;
			notification.InformativeText = Text;
			notification.DeliveryDate = DateTimeToNSDate(DateTime.Now);
			notification.SoundName = NSUserNotification.NSUserNotificationDefaultSoundName;

			// get the default notification center
			NSUserNotificationCenter nc = NSUserNotificationCenter.DefaultUserNotificationCenter;

			// The handlers are added on the first call only, so each delivery is logged once.
			if (!notificationHandlersAdded)
			{
				notificationHandlersAdded = true;
				nc.DidDeliverNotification += (s, e) => {
					Log.WriteInfo(TraceLibrary, "UserNotification Notification delivered");
				};
				nc.DidActivateNotification += (s, e) => {
					// Log Touched
					Log.WriteInfo(TraceLibrary, "UserNotification Notification touched");
				};
			}
			// Returning true shows the banner even while this app is frontmost, where it would
			// otherwise be suppressed.
			nc.ShouldPresentNotification = (c, n) => true;

			// schedule the notification
			nc.ScheduleNotification(notification);
		}
 		
		/// <summary>
		/// Gets or sets a value indicating whether Mac screen went to sleep.
		/// </summary>
		/// <value><c>true</c> if screen is asleep; otherwise, <c>false</c>. Default is <c>false</c></value>
		public bool ScreenIsAsleep { get; set; }

		/// <summary>
		/// Shows host service runtime info pannel.
		/// </summary>
		public void ShowControlPanel()
		{
			NSMenuItem ShowPanel = HostMenu.ItemAt(0);
			if (Proxy.Mono.Host.PhSettings.Settings.Instance.ShowBugPanel)
			{
				ShowPanel.State = NSCellStateValue.On;
				if (mainCtrl == null)
				{
					mainCtrl = new MainWindowController();
					// The window is kept after closing so mainCtrl stays usable and the next
					// ShowControlPanel only reorders it.
					mainCtrl.Window.ReleasedWhenClosed = false;
					mainCtrl.Window.MakeKeyAndOrderFront(this);
				}
				mainCtrl.Window.Level = NSWindowLevel.ScreenSaver + 1;
				mainCtrl.Window.OrderFront(this);
				mainCtrl.Window.OrderFrontRegardless();
			}
			else
			{
				ShowPanel.State = NSCellStateValue.Off;
				if (mainCtrl != null && mainCtrl.Window.IsVisible)
					mainCtrl.Window.Close();
			}
		}

		private string ActiveUsersCtrlTitle { get { return !permissionDlgActive ? "Active Users" : "Permission To Connect is requested by:"; } }

		/// <summary>
		/// Shows AppKit window with list of Users connected to this host machine
		/// </summary>
		public void ShowActiveUsers()
		{
			// Acts as a toggle: the open window is closed, and its WillClose handler clears
			// activeUsersCtrl and the menu check mark.
			if (activeUsersCtrl != null)
			{
				activeUsersCtrl.Window.Close();
			}
			else
			{
				activeUsersCtrl = new ViewActiveUsersController(ActiveUsersCtrlTitle);
				activeUsersCtrl.Window.ReleasedWhenClosed = true;
				activeUsersCtrl.Window.WillClose += delegate
				{
					activeUsersCtrl = null;
					HostMenu.ItemAt(2).State = NSCellStateValue.Off;
				};
				activeUsersCtrl.Window.MakeKeyAndOrderFront(this);
				activeUsersCtrl.Window.OrderFrontRegardless();
				CGPoint p;
				if (mainCtrl != null)
				{
					// Centers the list horizontally under the control panel by its width
					// difference and places it 10 points below the panel's top edge; for example,
					// with widths 400 and 300 it is shifted 50 points left.
					p = new CGPoint(mainCtrl.Window.Frame.Location.X - Math.Abs((activeUsersCtrl.Window.Frame.Width - mainCtrl.Window.Frame.Width) / 2), mainCtrl.Window.Frame.Top - 10);
				}
				else
				{
					// With no control panel, the window is centered on the mouse X coordinate.
					p = new CGPoint(NSEvent.CurrentMouseLocation.X - (activeUsersCtrl.Window.Frame.Width / 2), 0);
				}
				activeUsersCtrl.Window.CascadeTopLeftFromPoint(p);
				HostMenu.ItemAt(2).State = NSCellStateValue.On;
			}
		}

		/// <summary>
		/// Shows AppKit window with host service preferences
		/// </summary>
		public void ShowPreferences()
		{
			if (settingsCtrl == null)
			{
				settingsCtrl = new HostSettingsController();
				settingsCtrl.Window.ReleasedWhenClosed = false;
				settingsCtrl.Window.MakeKeyAndOrderFront(this);
			}
			settingsCtrl.Window.OrderFront(this);
			settingsCtrl.Window.OrderFrontRegardless();
		}

		/// <summary>
		/// Shows About dialog
		/// </summary>
		/// <param name="showMessage">if <c>true</c>, show message</param>
		public void ShowAboutDialog(bool showMessage)
		{
			if (aboutDlgCtrl == null)
			{
				aboutDlgCtrl = new AboutDialogController();
				aboutDlgCtrl.Window.ReleasedWhenClosed = false;
				aboutDlgCtrl.Window.MakeKeyAndOrderFront(this);
				aboutDlgCtrl.Window.OrderFrontRegardless();
				aboutDlgCtrl.Window.Level = NSWindowLevel.ScreenSaver + 1;
			}
			aboutDlgCtrl.ShowMessage = showMessage;
			aboutDlgCtrl.Window.OrderFront(this);
			aboutDlgCtrl.Window.OrderFrontRegardless();
		}

		/// <summary>
		/// Display/Update HostPIN window
		/// </summary>
		public void ShowHostPIN()
		{
			// A just-created window is always shown, while an existing visible one is closed, so
			// the menu item works as a toggle.
			bool justCreated = false;
			if (hostPINCtrl == null)
			{
				hostPINCtrl = new HostPINDialogController();
				hostPINCtrl.Window.ReleasedWhenClosed = false;
				hostPINCtrl.Window.MakeKeyAndOrderFront(this);
				hostPINCtrl.Window.WillClose += delegate
				{
					HostMenu.ItemAt(1).State = NSCellStateValue.Off;
				};
				justCreated = true;
			}
			if (hostPINCtrl.Window.IsVisible && !justCreated)
			{
				hostPINCtrl.Window.Close();
				HostMenu.ItemAt(1).State = NSCellStateValue.Off;
				return;
			}
			hostPINCtrl.Window.MakeKeyAndOrderFront(this);
			hostPINCtrl.Window.OrderFrontRegardless();
			hostPINCtrl.Window.Level = NSWindowLevel.ScreenSaver + 1;
			hostPINCtrl.Window.Display();
			HostMenu.ItemAt(1).State = NSCellStateValue.On;
		}

		/// <summary>
		/// Shows modal About dialog
		/// </summary>
		/// <param name="showMessage">if <c>true</c>, show message</param>
		public void ShowAboutDialogModal(bool showMessage)
		{
			AboutDialogController about = new AboutDialogController();
			about.Window.MakeKeyAndOrderFront(this);
			about.ShowMessage = showMessage;
			about.Window.WillClose += delegate
			{
				NSApplication.SharedApplication.StopModal();
			};
			// Blocks until the window closes; the WillClose handler stops the modal loop so this
			// call can return.
			NSApplication.SharedApplication.RunModalForWindow(about.Window);
		}

		public void TerminateConnection()
		{
			Log.WriteInfo(TraceLibrary, "TerminateConnection Called");
			if (!AskUser("Do you really want to terminate current connection?", NSAlertStyle.Informational))
				return;
			// Fixed reason code passed to the server with the termination request.
			Proxy.Mono.Host.PhServer.Server.Instance.TerminateConnection(unchecked((int)0x8A0D0306));
		}

		public void Quit()
		{
			Log.WriteInfo(TraceLibrary, "Quit Called");
			if (!AskUser("Do you really want to quit?", NSAlertStyle.Informational))
				return;
			DoQuit();
		}

		public void DoQuit()
		{
			Log.WriteInfo(TraceLibrary, "DoQuit Called");
			// Set before stopping the host so that status and stop callbacks raised during
			// shutdown are ignored.
			closing = true;
			if (settingsCtrl != null)
			{
				settingsCtrl.Close();
			}
			StopHost();
			if (blinkTimer != null && blinkTimer.IsValid)
			{
				blinkTimer.Invalidate();
				blinkTimer = null;
			}
			NSApplication.SharedApplication.Terminate(this);
		}

		#region AppKit Callbacks
		[Outlet]
		private NSMenu HostMenu { get; set; }

		[Action("OnAbout:")]
		private void OnAbout(NSObject sender)
		{
			ShowAboutDialog(false);
		}

		[Action("OnControlPanel:")]
		private void OnControlPanel(NSObject sender)
		{
			Proxy.Mono.Host.PhSettings.Settings.Instance.ShowBugPanel = !Proxy.Mono.Host.PhSettings.Settings.Instance.ShowBugPanel;
			ShowControlPanel();
		}

		[Action("OnPreferences:")]
		private void OnPreferences(NSObject sender)
		{
			ShowPreferences();
		}

		[Action("OnQuit:")]
		private void OnQuit(NSObject sender)
		{
			Log.WriteInfo(TraceLibrary, "OnQuit Called");
			Quit();
		}

		[Action("OnShowActiveUsers:")]
		private void OnShowActiveUsers(NSObject sender)
		{
			ShowActiveUsers();
		}

		[Action("OnShowPIN:")]
		private void OnShowPIN(NSObject sender)
		{
			ShowHostPIN();
		}

		[Action("OnTerminateConnection:")]
		private void OnTerminateConnection(NSObject sender)
		{
			TerminateConnection();
		}

		private void ReleaseDesignerOutlets()
		{
			if (HostMenu != null)
			{
				HostMenu.Dispose();
				HostMenu = null;
			}
		}
		#endregion

		private bool AskUser(string question, NSAlertStyle style)
		{
			// The PIN window is lowered while the alert is open so it does not cover the alert,
			// then raised again.
			if (hostPINCtrl != null && hostPINCtrl.Window.IsVisible)
				hostPINCtrl.Window.Level = NSWindowLevel.Normal + 1;
			NSAlert alert = new NSAlert() { MessageText = question.tr(), AlertStyle = style };
			alert.AddButton("Ok".tr());
			alert.AddButton("Cancel".tr());
			nint result = alert.RunModal();
			if (hostPINCtrl != null)
				hostPINCtrl.Window.Level = NSWindowLevel.ScreenSaver + 1;
			// The first button added is Ok.
			return result == (int)NSAlertButtonReturn.First;
		}

		private void OnUpdate()
		{
			if (mainCtrl != null)
				mainCtrl.UpdateState();
			// Running and NotRunning show the same loading icon; in ConnectedToGateway and Error
			// an active sharing session takes priority and shows the connected icon.
			switch (AppController.Instance.Host.State)
			{
				default:
					break;
				case HostState.NotRunning:
					StopBlinking(loadingStatusImg);
					EnableMenuItems(false);
					break;
				case HostState.Running:
					StopBlinking(loadingStatusImg);
					EnableMenuItems(false);
					break;
				case HostState.ConnectedToGateway:
					if (AppController.Instance.Host.SharingState == HostSharingState.Sharing)
					{
						StopBlinking(connectedStatusImg);
						EnableMenuItems(true);
					}
					else
					{
						StopBlinking(idleStatusImg);
						EnableMenuItems(false);
					}
					break;
				case HostState.Error:
					if (AppController.Instance.Host.SharingState == HostSharingState.Sharing)
					{
						StopBlinking(connectedStatusImg);
						EnableMenuItems(true);
					}
					else
					{
						StopBlinking(errorStatusImg);
						EnableMenuItems(false);
					}
					break;
			}
		}

		private void EnableMenuItems(bool connectionExist)
		{
			// Index 2 is the active-users item and index 3 is the item enabled together with it;
			// HostMenu.ItemAt(0) and (1) are the panel and PIN items, so reordering the menu in
			// the nib breaks these indexes.
			HostMenu.ItemAt(2).Enabled = connectionExist;
			HostMenu.ItemAt(3).Enabled = connectionExist;
		}

		private void StartBlinking(NSImage statusImg1, NSImage statusImg2)
		{
			// Already blinking
			if (blinkTimer != null && blinkTimer.IsValid && statusImg1 == blinkStatusImg1 && statusImg2 == blinkStatusImg2)
				return;

			if (blinkTimer == null || !blinkTimer.IsValid)
				blinkTimer = NSTimer.CreateRepeatingScheduledTimer(1.0, t => StatusItemBlink(t));

			blinkStatusImg1 = statusImg1;
			blinkStatusImg2 = statusImg2;
			statusItem.Image = blinkStatusImg1;
			blinkState1 = true;
		}

		private void StopBlinking(NSImage statusImg)
		{
			if (blinkTimer != null && blinkTimer.IsValid)
			{
				blinkTimer.Invalidate();
				blinkTimer = null;
			}

			blinkStatusImg1 = null;
			blinkStatusImg2 = null;
			statusItem.Image = statusImg;
			blinkState1 = true;
		}

		private void StatusItemBlink(NSTimer timer)
		{
			if (blinkState1)
			{
				statusItem.Image = blinkStatusImg2;
				blinkState1 = false;
			}
			else
			{
				statusItem.Image = blinkStatusImg1;
				blinkState1 = true;
			}
		}

		#region Host Callbacks
		
		private void HandleStatusUpdate(object sender, EventArgs e)
		{
			if (this.closing)
				return;
			
			// Host events can arrive on worker threads, and AppKit objects may only be changed on
			// the main thread.
			if (!NSThread.Current.IsMainThread)
				InvokeOnMainThread(() => OnUpdate());
			else
				OnUpdate();
		}
		
		private void HandleExitInstance(object sender, EventArgs e)
		{
		}
		
		private void HandleStopHostInstance(object sender, EventArgs e)
		{
			if (this.closing)
				return;
			// Queued rather than run directly, so the host's stop event handler returns before the
			// host is stopped and the app terminates.
			BeginInvokeOnMainThread(() => DoQuit());
		}

		#endregion

		/// <summary>
		/// Returns a value indicating whether current application has accessibility permissions.
		/// </summary>
		/// <param name="prompt">Prompt for access if <c>true</c></param>
		public static bool IsProcessTrusted(bool prompt)
		{
			// AXTrustedCheckOptionPrompt set to true makes the system show the accessibility
			// prompt if access is not yet granted.
			var keys = new NSObject[] { NSObject.FromObject("AXTrustedCheckOptionPrompt") };
			using (var options = NSDictionary.FromObjectsAndKeys(new NSObject[] { NSNumber.FromBoolean(prompt) }, keys))
				return AXIsProcessTrustedWithOptions(options.Handle);
		}

		private void CheckAccessibilitySettings()
		{
			System.Version osVersion = Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler.PlatformVersion;
			System.Version settingsChangeVersion = new System.Version(10, 14);
			// Accessibility permission is checked only on 10.14 and later.
			if (osVersion < settingsChangeVersion)
				return;

			bool trusted = IsProcessTrusted(true); // Display dialog to accessibility settings

			System.Version notarizedVersion = new System.Version(10, 15);
			if (osVersion >= notarizedVersion) // Notarized app
			{
				// Polls once a second for up to 120 seconds so the screen-recording prompt does
				// not appear on top of the accessibility prompt; after the timeout the prompt is
				// shown anyway.
				Task.Run(async () =>
				{
					if (!trusted)
					{
						for (int counter = 0; counter < 120; counter++)
						{
							await Task.Delay(1000);
							if (IsProcessTrusted(false)) // Wait for permissions
								break;
						}
					}

					// Trigger screen recording dialog
					this.BeginInvokeOnMainThread(() =>
					{
						RCMacNativeCapturing.prxcap_trigger_screen_recording();
					});
				});
			}
		}

		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXIsProcessTrustedWithOptions")]
		private static extern bool AXIsProcessTrustedWithOptions(IntPtr options);

		/// <summary>
		/// Instance of <see cref="InstanceLogger"/>
		/// </summary>
		private InstanceLogger Log
		{
			get
			{
				// Created lazily because the constructor logs before any field initializers for
				// the logger could be relied on.
				if (instanceLogger == null)
					instanceLogger = new InstanceLogger(Debug.Log, this);
				return instanceLogger;
			}
		}
	}

	/// <summary>
	/// Provides data for Host events with notification messages
	/// </summary>
	public class NotificationEventArgs : EventArgs
	{
		public NotificationEventArgs() { Notification = null; }
		public NotificationEventArgs(string notification) { Notification = notification; }

		/// <summary>
		/// Gets notification message
		/// </summary>
		/// <value>The notification.</value>
		public string Notification { get; private set; }
	}

	/// <summary>
	/// Load settings exception.
	/// </summary>
	/// <seealso cref="System.Exception" />
	public class FailedLoadSettingsException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FailedLoadSettingsException"/> class.
		/// </summary>
		public FailedLoadSettingsException() : base() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="FailedLoadSettingsException"/> class.
		/// </summary>
		/// <param name="s">S.</param>
		public FailedLoadSettingsException(string s) : base(s) { }
	}

}
