/*
 * Asks the user whether a gateway may connect for remote control, and names the active users on
 * whose behalf it asks. When Time is nonzero, a one-second timer counts down, and at the end the
 * request is decided automatically: Permission 1 rejects it, and any other value accepts it.
 * ActiveUsers events keep the user list and the message current, and are moved to the main thread
 * before touching the UI. Every way of closing (Yes, No, timeout, CloseDialog) stops the timer,
 * sets Granted and unsubscribes from the events. The caller reads Granted afterwards.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Foundation;
using AppKit;

using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Networking.Common;

namespace MacHost
{
	public partial class PermissionToConnectController : NSWindowController
	{
		private ViewActiveUsersController activeUsersCtrl;

		#region Constructor
		// Called when created from unmanaged code
		public PermissionToConnectController(IntPtr handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public PermissionToConnectController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Call to load from the XIB/NIB file
		public PermissionToConnectController(int permission, int time, string gateway) : base("PermissionToConnect")
		{
			// Permission chooses the outcome of the countdown, and Time is its length in seconds,
			// where 0 means no countdown.
			this.Permission = permission;
			this.Time = time;
			this.Gateway = gateway;
			this.Granted = false;
			Initialize();
		}

		// Shared initialization code
		private void Initialize() {}
		#endregion

		#region Properties
		/// <summary>
		/// Stays false unless the user clicks Yes or the countdown ends with Permission other than
		/// 1.
		/// </summary>
		public bool Granted { get; private set; }
		private int Permission { get; set; }
		private int Time { get; set; }
		private NSTimer Timer { get; set; }
		private string Gateway { get; set; }

		private List<string> Users { get; set; }
		#endregion

		public override void AwakeFromNib()
		{
			// Setup handlers for clicking buttons and closing window
			btnYes.Activated += OnYes;
			btnNo.Activated += OnNo;
			btnDetails.Activated += OnDetails;

			txtCountdown.StringValue = "";
			// With Time at 0 there is no timer and the countdown field stays blank.
			if(this.Time != 0) {
				RefreshTimerMessage();
				this.Timer = NSTimer.CreateRepeatingScheduledTimer(1.0, (t) => { OnTimer(t); } );
				// Adding the timer for the modal-panel run loop mode lets it keep ticking while
				// the dialog runs modally, not only in the default mode.
				NSRunLoop.Current.AddTimer(this.Timer, NSRunLoopMode.ModalPanel);
			}

			// The list starts from a snapshot of current records, and the event handlers keep it
			// in step from here on.
			Users = ActiveUsers.Instance.Records.Select(v => v.AuthenticatedName).ToList();
			ShowCurrentUsersAndGatewayMessage();
			ActiveUsers.Instance.ActiveUserAdded += OnActiveUserAdded;
			ActiveUsers.Instance.ActiveUserRemoved += OnActiveUserRemoved;
		}

		private void OnActiveUserAdded(object sender, ActiveUserEventArgs e)
		{
			// These events may arrive on other threads, and the AppKit text fields must be updated
			// on the main thread.
			if(!NSThread.Current.IsMainThread) {
				this.InvokeOnMainThread(() => {
					this.AddUserToMessage(e.Record.AuthenticatedName);
				});
			} else {
				this.AddUserToMessage(e.Record.AuthenticatedName);
			}
		}

		private void OnActiveUserRemoved(object sender, ActiveUserEventArgs e)
		{
			if(!NSThread.Current.IsMainThread) {
				this.InvokeOnMainThread(() => {
					this.RemoveUserFromMessage(e.Record.AuthenticatedName);
				});				
			} else {
				this.RemoveUserFromMessage(e.Record.AuthenticatedName);
			}
		}

		public void AddUserToMessage(string user)
		{
			if(user == null) return;
			if(Users == null) Users = new List<string>();
			// Names are kept unique here, so a repeated add does not change the message.
			if(!Users.Contains(user)) {
				Users.Add(user);
				ShowCurrentUsersAndGatewayMessage();
			}
		}

		public void RemoveUserFromMessage(string user)
		{
			if(user == null || Users == null) return;
			if(Users.Contains(user)) {
				Users.Remove(user);
				ShowCurrentUsersAndGatewayMessage();
			}
		}

		private void ShowCurrentUsersAndGatewayMessage()
		{
			// Example: gateway G with users A and B gives "Gateway G wants to connect for remote
			// control on behalf of A and B."; with no users the "on behalf of" part is left out.
			string message = string.Format("Gateway {0} wants to connect for remote control", this.Gateway);
			int i = 0;
			foreach(string user in Users) {
				message += i == 0 ? string.Format(" on behalf of {0}", user) : string.Format(" and {0}", user);
				i++;
			}
			message += ".";
			txtUserMessage.StringValue = message;
		}

		private void RefreshTimerMessage()
		{
			if(Permission == 1) {
				txtCountdownMessage.StringValue = "Time remaining before automatic rejection:".tr();
				txtCountdown.StringValue = string.Format("{0} seconds".tr(), this.Time);
				} else {
				txtCountdownMessage.StringValue = "Time remaining before automatic acceptance:".tr();
				txtCountdown.StringValue = string.Format("{0} seconds".tr(), this.Time);
			}
		}

		private void OnTimer(NSTimer timer)
		{
			// With Time 3, the display shows 3, then 2 and 1, and the third tick decides; any Time
			// of 1 or less, including a negative one, decides on the first tick.
			if(this.Time - 1 > 0) {
				this.Time -= 1;
				RefreshTimerMessage();
			} else {
				if(Permission == 1) {
					this.Granted = false;
				} else {
					this.Granted = true;
				}
				// The timer is stopped and the events unsubscribed before closing, so no further
				// tick or user event reaches the closed window.
				StopTimer();
				UnsubscribeFromUserNotifications();
				Window.Close();
			}
		}

		private void StopTimer()
		{
			// The check allows repeated calls from several close paths and also covers the case
			// where no timer was created.
			if(this.Timer != null && this.Timer.IsValid) {
				this.Timer.Invalidate();
				this.Timer = null;
			}
		}

		private void OnDetails(object sender, EventArgs e)
		{
			// This only opens the active users view; this dialog stays open and the countdown
			// keeps running.
			AppController.Instance.ShowActiveUsers();
		}

		private void OnYes(object sender, EventArgs e)
		{
			StopTimer();
			this.Granted = true;
			UnsubscribeFromUserNotifications();
			Window.Close();
		}

		private void OnNo(object sender, EventArgs e)
		{
			StopTimer();
			this.Granted = false;
			UnsubscribeFromUserNotifications();
			Window.Close();
		}

		/// <summary>
		/// Lets outside code dismiss the dialog, and counts this as a refusal.
		/// </summary>
		public void CloseDialog()
		{
			StopTimer();
			this.Granted = false;
			UnsubscribeFromUserNotifications();
			Window.Close();
		}

		private void UnsubscribeFromUserNotifications()
		{
			ActiveUsers.Instance.ActiveUserAdded -= OnActiveUserAdded;
			ActiveUsers.Instance.ActiveUserRemoved -= OnActiveUserRemoved;
		}

		public new PermissionToConnect Window
		{
			get { return (PermissionToConnect)base.Window; }
		}
	}
}
