/*
 * Shows active users in a window table. After the nib loads, the controller builds a data source
 * that snapshots ActiveUsers.Instance.Records and subscribes to its four change events. Each event
 * takes a new snapshot and reloads the table, on the main thread. The table pulls cells through
 * GetRowCount and GetObjectValue, which map column identifiers to the user's name, an access icon,
 * the address and the gateway. Closing the window unsubscribes the data source from the singleton.
 */
using System;
using Foundation;
using AppKit;

using Proxy.Mono.Host.PhServer;
using System.Collections.Generic;

namespace MacHost
{
	[Register ("ViewActiveUsers")]
	public class ViewActiveUsers : NSWindow
	{
		public ViewActiveUsers (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public ViewActiveUsers (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		private void Initialize()
		{
		}

		private void ReleaseDesignerOutlets()
		{
		}
	}


	[Register("ViewActiveUsersController")]
	public class ViewActiveUsersController: NSWindowController
	{
		#region Constructors

		public ViewActiveUsersController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ViewActiveUsersController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// Loads the "ViewActiveUsers" nib; the stored title reaches the window only when RefreshUI
		/// runs after AwakeFromNib.
		/// </summary>
		public ViewActiveUsersController (string title) : base ("ViewActiveUsers")
		{
			Title = title;
			Initialize ();
		}

		void Initialize ()
		{
		}

		#endregion
		private string Title { get; set; }
		private ActiveUsersTableDataSource DataSource { get; set; }

		//strongly typed window accessor
		public new ViewActiveUsers Window {
			get {
				return (ViewActiveUsers)base.Window;
			}
		}

		#pragma warning disable 169
		#pragma warning disable 649
		[Outlet]
		NSTableView tblActiveUsers { get; set; }
		#pragma warning restore 649
		#pragma warning restore 169

		public override void AwakeFromNib()
		{
			DataSource = new ActiveUsersTableDataSource (this);
			// Removes the singleton's event references to the data source once the window closes,
			// so later user changes no longer refresh a closed table.
			Window.WillClose += (sender, e) => {
				DataSource.Uninitialize();
			};
			tblActiveUsers.DataSource = DataSource;

			RefreshUI ();
		}

		public void SetTitle(string title)
		{
			Title = title;
			RefreshUI();
		}

		/// <summary>
		/// Needs the nib loaded, since Window and tblActiveUsers both come from it.
		/// </summary>
		public void RefreshUI()
		{
			Window.Title = Title;
			tblActiveUsers.ReloadData ();
		}

		private void ReleaseDesignerOutlets()
		{
			if (tblActiveUsers != null) {
				tblActiveUsers.Dispose ();
				tblActiveUsers = null;
			}
		}

		private class ActiveUsersTableDataSource : NSTableViewDataSource
		{
			/// <summary>
			/// Bit tested in ActiveServices: when set, the row shows the remote-control icon,
			/// otherwise the view-only icon.
			/// </summary>
			private const int SERVICE_REMOTE_CONTROL = 2;

			private ViewActiveUsersController Controller { get; set; }
			List<ActiveUserRecord> cachedRecords = null;
			object cachedRecordsLock = new object ();

			NSImage viewOnlyImg;
			NSImage remoteControlImg;

			public ActiveUsersTableDataSource (ViewActiveUsersController controller)
			{
				Controller = controller;
				// The snapshot is taken before subscribing, so the table has rows for its first
				// reload.
				CacheRecords ();
				ActiveUsers.Instance.ActiveUserAdded += RefreshRecords;
				ActiveUsers.Instance.ActiveUserRemoved += RefreshRecords;
				ActiveUsers.Instance.ActiveUserChanged += RefreshRecords;
				ActiveUsers.Instance.RecordsChanged += RefreshRecords;

				viewOnlyImg = NSImage.ImageNamed ("view_only.png");
				remoteControlImg = NSImage.ImageNamed ("remote_control.png");

			}

			public void Uninitialize()
			{
				ActiveUsers.Instance.ActiveUserAdded -= RefreshRecords;
				ActiveUsers.Instance.ActiveUserRemoved -= RefreshRecords;
				ActiveUsers.Instance.ActiveUserChanged -= RefreshRecords;
				ActiveUsers.Instance.RecordsChanged -= RefreshRecords;
			}

			private void RefreshRecords(object sender, EventArgs e)
			{
				RefreshRecords ();
			}

			private void RefreshRecords(object sender, ActiveUserEventArgs e)
			{
				RefreshRecords ();
			}

			private void RefreshRecords()
			{
				// Change events can arrive on any thread, while AppKit table reloads belong on the
				// main thread, so calls made elsewhere are posted there.
				if (!NSThread.Current.IsMainThread)
					InvokeOnMainThread (() => {
						CacheRecords ();
						RefreshUI ();
					});
				else
				{
					CacheRecords ();
					RefreshUI ();
				}
			}

			private void RefreshUI()
			{
				Controller.RefreshUI ();
			}

			private void CacheRecords()
			{
				lock (cachedRecordsLock) {
					// Rows are read from this reference until the next change event replaces it.
					cachedRecords = ActiveUsers.Instance.Records;
				}
			}

			private List<ActiveUserRecord> Records {
				get {
					lock (cachedRecordsLock) {
						// Fills the cache lazily if it is read before any snapshot; CacheRecords
						// takes the same lock again on this thread, which a Monitor lock permits.
						if (cachedRecords == null)
							CacheRecords ();
						return cachedRecords;
					}
				}
			}

			public override nint GetRowCount (NSTableView tableView)
			{
				return Records.Count;
			}

			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				var records = Records;
				// The table may ask for a row past the cached list, for example after a refresh
				// shrank it; such rows get null.
				if (row >= records.Count)
					return null;
		
				string colId = tableColumn.Identifier.ToString ();
				var atRecord = records [(int)row];

				switch (colId)
				{
					case "AUSER_IDENTITY":
						return (NSString)atRecord.AuthenticatedName;
					case "AUSER_RC_ACCESS":
						if (((int)atRecord.ActiveServices & SERVICE_REMOTE_CONTROL) != 0)
							return remoteControlImg;
						else
							return viewOnlyImg;
					case "AUSER_ADDRESS":
						return (NSString)atRecord.Address;
					case "AUSER_GATEWAY":
						return (NSString)atRecord.Gateway;
					// Unrecognised column identifiers show an empty string.
					default:
						return (NSString)"";
				}
			}
		}
	}
}
