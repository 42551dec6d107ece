using System;

using Foundation;
using AppKit;

using Proxy.Mono.Host.PhSettings;


using Proxy.Mono.Utility.PrxLog;

namespace MacHost
{
	[Register("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		public MainWindow Window => (MainWindow)base.Window;

		NSTimer alertTimer;
		bool checkForAlerts;

		[Outlet]
		NSButton btnAlert { get; set; }

		[Outlet]
		NSButton btnExit { get; set; }

		[Outlet]
		NSButton btnSettings { get; set; }

		[Outlet]
		NSButton btnTerminate { get; set; }

		public MainWindowController(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public MainWindowController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		public MainWindowController() : base("MainWindow")
		{
			Initialize();
		}

		void Initialize()
		{
		}

		public override void AwakeFromNib()
		{
			// default background can't be set in designer because it's not yet implemented
			Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Initializing.png"));

			btnSettings.Activated += (object sender, EventArgs e) =>
			{
				AppController.Instance.ShowPreferences();
			};

			btnExit.Activated += (object sender, EventArgs e) =>
			{
				AppController.Instance.Quit();
			};

			btnTerminate.Activated += (object sender, EventArgs e) =>
			{
				AppController.Instance.TerminateConnection();
			};

			btnAlert.Activated += ShowGatewayErrors;

			// since current image is not set as template, scaling will fade the colors making the icon disabled looking
			// so setting it to false keeps the icon while disabled looking bright
			btnTerminate.Cell.ImageDimsWhenDisabled = false;
			// Both buttons start disabled; UpdateState and the alert timer enable them later.
			EnableButtonTerminate(false);
			btnAlert.Cell.ImageDimsWhenDisabled = false;
			EnableButtonAlert(false);
		}

		// survey of host state to indicate status is set
		public void UpdateState()
		{
			// Returns without changing the panel, leaving the previous background in place.
			if (AppController.Instance == null || AppController.Instance.Host == null)
			{
				// can happen during mac password entry and evaluation - should resolve later
				return;
			}

			switch (AppController.Instance.Host.State)
			{
				case HostState.NotRunning:
				{
					Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Initializing.png"));
					EnableButtonTerminate(false);
					EnableCheckForAlerts(false);
					break;
				}
				case HostState.Running:
				{
					Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Initializing.png"));
					EnableButtonTerminate(false);
					EnableCheckForAlerts(false);
					break;
				}
				case HostState.ConnectedToGateway:
				{
					// An active sharing session outranks the connection state: the sharing
					// background and an enabled terminate button also override the error
					// background.
					if (AppController.Instance.Host.SharingState == HostSharingState.Sharing)
					{
						Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Sharing.png"));
						EnableButtonTerminate(true);
					}
					else
					{
						Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Connected.png"));
						EnableButtonTerminate(false);
					}
					// Gateway alerts are only polled in the Error state; leaving it clears the
					// alert button at once.
					EnableCheckForAlerts(false);
					break;
				}
				case HostState.Error:
				{
					if (AppController.Instance.Host.SharingState == HostSharingState.Sharing)
					{
						Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Sharing.png"));
						EnableButtonTerminate(true);
					}
					else
					{
						Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Error.png"));
						EnableButtonTerminate(false);
					}
					// Polls gateway status each second while in Error, so the alert button tracks
					// settings changes.
					EnableCheckForAlerts(true);
					break;
				}
			}
			if (StatusUpdate != null)
			{
				StatusUpdate.Invoke(this, new EventArgs());
			}
		}

		// event fires when window update is called
		public event EventHandler<EventArgs> StatusUpdate;

		[Export("windowWillClose:")]
		public void WindowWillClose(NSNotification notification)
		{
			// Stops the repeating timer so it does not keep calling into a closed window.
			ResetAlertTimer();
		}

		void ShowGatewayErrors(object sender, EventArgs e)
		{
			var alertController = new GatewayErrorController(this);
			alertController.Window.MakeKeyAndOrderFront(this);
			// Blocks until the error window ends its modal session; preferences open only
			// afterwards, if requested.
			NSApplication.SharedApplication.RunModalForWindow(alertController.Window);
			if (alertController.InvokeHostSettings)
			{
				AppController.Instance.ShowPreferences();
			}
		}

		void EnableButtonTerminate(bool enabled)
		{
			// normal state stores it for disabled too for which it apparently dims the normal image for the disabled version
			btnTerminate.Enabled = enabled;
			// while the images is not set as template, which does that for images, the scaling will fade the colors making the icon disabled looking
			// so setting it to false keeps the icon while disabled looking bright
			btnTerminate.Image = enabled ? NSImage.ImageNamed("Terminate-Up.png") : NSImage.ImageNamed("Terminate-Disabled.png");
		}

		/// <summary>
		/// Runs one check immediately so the button reflects the new mode without waiting a timer
		/// tick.
		/// </summary>
		void EnableCheckForAlerts(bool enabled)
		{
			checkForAlerts = enabled;
			CheckForAlerts(alertTimer);
			ResetAlertTimer();
			if (checkForAlerts)
			{
				SetAlertTimer();
			}
		}

		void SetAlertTimer()
		{
			// it really shouldn't be set but if it is reset it just for safety.
			ResetAlertTimer();
			alertTimer = NSTimer.CreateRepeatingScheduledTimer(1, (NSTimer t) =>
			{
				CheckForAlerts(t);
			});
		}

		void ResetAlertTimer()
		{
			if (alertTimer != null)
			{
				if (alertTimer.IsValid)
				{
					alertTimer.Invalidate();
				}
				alertTimer = null;
			}
		}

		// checks the gateway settings and shows error if some aren't OK
		void CheckForAlerts(NSTimer timer)
		{
			bool showErrors = checkForAlerts && HasGatewayErrors();
			EnableButtonAlert(showErrors);
		}

		void EnableButtonAlert(bool enabled)
		{
			// normal state stores it for disabled too for which it apparently dims the normal image for the disabled version
			btnAlert.Enabled = enabled;
			// while the images is not set as template, which does that for images, the scaling will fade the colors making the icon disabled looking
			// so setting it to false keeps the icon while disabled looking bright
			btnAlert.Image = enabled ? NSImage.ImageNamed("Alert-Up.png") : NSImage.ImageNamed("Alert-Disabled.png");
		}

		bool HasGatewayErrors()
		{
			foreach (var gateway in Settings.Instance.GatewayConfigs)
			{
				// NotAttempted does not count as an error, so gateways that were never tried keep
				// the alert button off.
				if (!gateway.LastStatus.Equals(GatewayStatus.SUCCESS) && !gateway.LastStatus.Equals(GatewayStatus.NotAttempted))
				{
					return true;
				}
			}
			return false;
		}

		public void AppClosing()
		{
			ResetAlertTimer();
			Window.AppClosing();
		}

		void ReleaseDesignerOutlets()
		{
			if (btnExit != null)
			{
				btnExit.Dispose();
				btnExit = null;
			}

			if (btnSettings != null)
			{
				btnSettings.Dispose();
				btnSettings = null;
			}

			if (btnTerminate != null)
			{
				btnTerminate.Dispose();
				btnTerminate = null;
			}

			if (btnAlert != null)
			{
				btnAlert.Dispose();
				btnAlert = null;
			}
		}
	}
}
