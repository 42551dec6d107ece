/*
 * Drives the host settings window. Values are copied from the Settings instance into the controls
 * just before the window is shown, most edits are written back to Settings as they happen, and the
 * station name and notification flag are written again and saved when the window closes. While the
 * window is open it listens to the settings change event and to status-reporting progress, and
 * both handlers move to the main thread before touching controls. Gateway and tag lists are edited
 * through segmented controls that open modal dialogs, then save settings and reload the table,
 * whose data sources read Settings directly. The internalSelect flag marks combo box selections
 * made by code, so the combo callbacks do not write them back.
 */
using System;
using Foundation;
using AppKit;
using ObjCRuntime;
using System.Collections.Generic;
using System.Linq;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhServer;

namespace MacHost
{
    [Register ("HostSettingsController")]
	public partial class HostSettingsController : NSWindowController
    {
        /// <summary>
        /// Every load, save and table edit in this controller goes through this field; the nested
        /// data sources read Settings.Instance themselves.
        /// </summary>
        private Proxy.Mono.Host.PhSettings.Settings settings = Proxy.Mono.Host.PhSettings.Settings.Instance;
		/// <summary>
		/// Kept as a field so the add and edit paths can read the dialog's Port, Protocol,
		/// StationSpecifier and AcceptedCertError after its modal run returns.
		/// </summary>
		private EditGatewayController ctrlEditGateway;

		/// <summary>
		/// True while code itself selects combo box items; OnScreenProfileChanged and
		/// OnPermitTimeChanged return at once when it is set, so loading a value into a combo does
		/// not write it back to Settings.
		/// </summary>
		private bool internalSelect;
		/// <summary>
		/// Set by any slider move and cleared by ShowScreenProfile and OnScreenApply.
		/// </summary>
		private bool customProfileChanged;

		#region Constructors

		// Called when created from unmanaged code
		public HostSettingsController (IntPtr handle) : base (handle) {
			Initialize ();
		}
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public HostSettingsController (NSCoder coder) : base (coder) {
			Initialize ();
		}
		// Call to load from the XIB/NIB file
		public HostSettingsController () : base ("HostSettings") {
			Initialize ();
		}

		// Shared initialization code
		void Initialize () {
			// Every constructor runs this, so the load-on-show and save-on-close hooks are
			// attached however the controller is created; Window here is the typed accessor
			// defined below.
			Window.WillClose += HandleWillClose;
			// BeforeOrderFront fires before the window appears, so controls are filled from
			// Settings before the user sees them.
			Window.BeforeOrderFront += HandleBeforeOrderFront;
		}
		#endregion

		public override void AwakeFromNib () {
			// The station name is stored when editing ends, with its 80-character limit, and again
			// when the window closes.
			this.txtStationName.EditingEnded += new EventHandler(this.OnStationNameEditingEnded);

			// Popup notifications are offered only from OS X Mountain Lion on;
			// below that the checkbox is forced off and disabled, and load and save skip it.
			if (Utilities.OSXMajorMinorVersion >= Utilities.OSXMountainLion) {
				this.btnEnablePopupNotifications.Activated += (sender, e) => {
					// Only bit 0 of HostNotifications is touched; |= 1 and &= ~1 leave the other
					// bits as they are. Example: 6 becomes 7 when checked, and 7 goes back to 6
					// when cleared.
					if (this.btnEnablePopupNotifications.State == NSCellStateValue.On)
						this.settings.HostNotifications |= 1;
					else
						this.settings.HostNotifications &= ~1;
				};
			} else {
				this.btnEnablePopupNotifications.State = NSCellStateValue.Off;
				this.btnEnablePopupNotifications.Enabled = false;
			}

			// Both tables share one delegate type; the TableType tells TableSelectionChanged which
			// segmented control to update.
			this.tblGateways.Delegate = new TableViewDelegate(this, TableViewDelegate.TableType.Gateways);
			this.tblGateways.DataSource = new GatewaysTableDataSource(this);
			this.tblGateways.DoubleClick += new EventHandler (this.OnGatewaysDoubleClick);
			this.btnGatewayResendStatus.Activated += OnGatewayResendStatus;

			// ComboBoxDelegate is a plain NSObject that exports comboBoxSelectionDidChange:, so it
			// is set through WeakDelegate; each selection change calls the method passed in.
			this.comboScreenProfile.WeakDelegate = new ComboBoxDelegate(new ComboSelectionDelegate(this.OnScreenProfileChanged));
			this.comboPermTimout.WeakDelegate = new ComboBoxDelegate(new ComboSelectionDelegate(this.OnPermitTimeChanged));

			this.btnPermitNone.Activated += OnPermitChangedNone;
			this.btnPermitGrant.Activated += OnPermitChangedGrant;
			this.btnPermitRequest.Activated += OnPermitChangedRequest;

			this.tblTags.Delegate = new TableViewDelegate(this, TableViewDelegate.TableType.Tags);
			this.tblTags.DataSource = new TagsTableDataSource(this);
			this.tblTags.DoubleClick += new EventHandler (this.OnTagsDoubleClick);

			// These selectors match the [Export] names of the slider methods below; no target is
			// set, so AppKit sends the action up the responder chain to reach them.
			this.sliderImageQuality.Action = new Selector("sliderImageQualityAction:");
			this.sliderCaptureRate.Action = new Selector("sliderCaptureRateAction:");
			this.sliderBandwidthLimit.Action = new Selector("sliderBandwidthLimitAction:");
			this.btnScreenApply.Activated += OnScreenApply;

			this.segTags.Action = new Selector("segTagsAction:");

			// OnStatusReportingProgress marshals each event to the main thread before updating the
			// label.
			StatRpt.Instance.StatusReportingProgress += new StatRpt.OnStatusReportingProgress(this.OnStatusReportingProgress);

			// Run once at start so the segments that need a selected row are disabled before the
			// user picks one.
			this.TableSelectionChanged (TableViewDelegate.TableType.Gateways);
			this.TableSelectionChanged (TableViewDelegate.TableType.Tags);
		}

		private void HandleBeforeOrderFront(object sender, EventArgs e) {
			// Loading here, not only in AwakeFromNib, refreshes the window from Settings each time
			// it is brought forward.
			this.LoadConfigToUI();
			this.tblGateways.ReloadData();
			this.tblTags.ReloadData();
			// Paired with the removal in HandleWillClose, so change notifications only reach this
			// window while it is open.
			this.settings.SettingsChangedOccasionally += this.OnSettingsChanged;
		}

		private void HandleWillClose(object sender, EventArgs e) {
			// Unsubscribed before saving, so any change event raised while SaveSettings runs does
			// not call back into this closing window.
			this.settings.SettingsChangedOccasionally -= this.OnSettingsChanged;
			this.SaveConfigFromUI ();
		}

		/// <summary>
		/// ID selects which part to refresh from Settings; the default -9999 matches every block
		/// and refreshes all of them. Example: LoadConfigToUI(304) updates only the host PIN. The
		/// status label is refreshed on every call, whatever the ID.
		/// </summary>
		private void LoadConfigToUI(int ID = -9999) {
			if (ID == -9999 || ID == 1 || ID == 306) {
				this.txtStationName.StringValue = this.settings.StationName;
				this.txtEvaluatesTo.StringValue = this.settings.StationNameEvaluated;
			}

			if (ID == -9999 || ID == 45) {
				if (Utilities.OSXMajorMinorVersion >= Utilities.OSXMountainLion) {
					this.btnEnablePopupNotifications.State = (this.settings.HostNotifications & 1) != 0 ? NSCellStateValue.On : NSCellStateValue.Off;
				}
			}
				
			if (ID == -9999 || ID == 304) {
				this.txtHostPin.StringValue = this.settings.HostPIN;
			}

			if (ID == -9999 || ID == 28) {
				// The workstation ID is displayed with a "w=" prefix; for example, an ID of 12
				// shows as "w=12".
				this.txtWorkstationID.StringValue = "w=" + this.settings.WorkstationID;
			}

            // Set before the profile and timeout combos are selected in code and cleared
            // afterwards, so their selection callbacks ignore these changes.
            this.internalSelect = true;
            
            if (ID == -9999 || ID == 47)
            {
                // SelectItem takes the combo row, not the key: key "0" sits at row 4, and keys "1"
                // to "4" sit at rows 0 to 3.
                this.comboScreenProfile.SelectItem(this.GetIndexFromProfileKey(this.settings.CurrentProfileKey));
				this.ShowScreenProfile(this.settings.CurrentProfileKey);
            }

			if (ID == -9999 || ID == 9 || ID == 10 || ID == 11) {
				// Permission 0, 1 and 2 select the None, Grant and Request buttons. Only Grant and
				// Request enable the timeout combo, each showing its own stored time. Any other
				// value leaves the controls as they were.
				switch (this.settings.Permission) {
					case 0:
					    this.btnPermitNone.State = NSCellStateValue.On;
						this.btnPermitGrant.State = NSCellStateValue.Off;
						this.btnPermitRequest.State = NSCellStateValue.Off;
						this.comboPermTimout.Enabled = false;
						break;

					case 1:
						this.btnPermitNone.State = NSCellStateValue.Off;
					    this.btnPermitGrant.State = NSCellStateValue.On;
						this.btnPermitRequest.State = NSCellStateValue.Off;
						this.comboPermTimout.Enabled = true;
						this.comboPermTimout.SelectItem(this.GetIndexFromNumberOfSeconds(this.settings.GrantTime));
						break;

					case 2:
						this.btnPermitNone.State = NSCellStateValue.Off;
						this.btnPermitGrant.State = NSCellStateValue.Off;
						this.btnPermitRequest.State = NSCellStateValue.On;
						this.comboPermTimout.Enabled = true;
						this.comboPermTimout.SelectItem(this.GetIndexFromNumberOfSeconds(this.settings.RequestTime));
						break;
				}
			}
			this.internalSelect = false;

			// Shows the last progress already reported, so the label is current even if no new
			// event arrives while the window is open.
			var statInfo = StatRpt.Instance.LastStatusReportingProgress;
			if (statInfo != null) {
				this.ShowStatusReport (statInfo.Item1, statInfo.Item2);
			}
		}

		private void SaveConfigFromUI() {
			// Surrounding whitespace is trimmed here, while the editing-ended handler stores the
			// text as typed, cut to 80 characters.
			this.settings.StationName = this.txtStationName.StringValue.Trim ();

			// This is the same bit-0 update as the checkbox handler; before Mountain Lion the
			// disabled checkbox never changes HostNotifications.
			if (Utilities.OSXMajorMinorVersion >= Utilities.OSXMountainLion) {
				if (this.btnEnablePopupNotifications.State == NSCellStateValue.On)
					this.settings.HostNotifications |= 1;
				else
					this.settings.HostNotifications &= ~1;
			}

			// Permission, profile, timeout and Apply changes are only assigned to Settings
			// properties; they are saved here or by a later gateway or tag edit.
			this.settings.SaveSettings ();
		}

		#region Methods
		//strongly typed window accessor
		public new HostSettings Window {
			get {
				// Casts base.Window to the HostSettings window class; Initialize relies on it in
				// every constructor.
				return (HostSettings)base.Window;
			}
		}
		#endregion

		/// <summary>
		/// A parameterless callback that ComboBoxDelegate calls on each combo selection change.
		/// </summary>
		public delegate void ComboSelectionDelegate ();

		public enum ModalResult {
			Unknown = 0,
			OK = 1,
			Cancel = 2
		}

		#region Events

		/// <summary>
		/// Runs the update on the main thread, since it touches controls. IDs 95 and 93 reload the
		/// gateway table and 49 reloads the tags table. Every ID other than 49 goes to
		/// LoadConfigToUI; for 95 and 93 that matches none of its field blocks and only refreshes
		/// the status label.
		/// </summary>
		private void OnSettingsChanged(int ID) {
            this.InvokeOnMainThread(delegate {

                if (ID == 95 || ID == 93) {
                    this.tblGateways.ReloadData ();
				}

				if (ID == 49) {
                    this.tblTags.ReloadData ();
                } else {
				    this.LoadConfigToUI(ID);
				}
			});
		}

		private void OnScreenProfileChanged() {
			if (this.internalSelect)
				return;

			// The combo row is turned back into a profile key; re-selecting the profile already
			// current writes nothing.
			int comboIndex = (int) this.comboScreenProfile.SelectedIndex;
			string profileKey = this.GetProfileKeyFromIndex (comboIndex);
			if ( profileKey != settings.CurrentProfileKey ) {
				settings.CurrentProfileKey = profileKey;
				this.ShowScreenProfile (settings.CurrentProfileKey);
			}
		}

		private void ShowScreenProfile(string currentProfileKey) {
			// An unknown key returns with the controls unchanged.
			UserModeProfile profile = settings.UserModeProfiles.ByKey(currentProfileKey);
			if (profile == null)
				return;
			
			// Only the profile with key "0" can be edited; the others show their values with
			// labels, fields and sliders disabled and the Apply button hidden.
			var editable = currentProfileKey == "0";
			this.labelImageQuality.Enabled = editable;
			this.labelCaptureRate.Enabled = editable;
			this.labelBandwidthLimit.Enabled = editable;
			this.txtImageQuality.Enabled = editable;
			this.txtCaptureRate.Enabled = editable;
			this.txtBandwidthLimit.Enabled = editable;
			this.sliderImageQuality.Enabled = editable;
			this.sliderCaptureRate.Enabled = editable;
			this.sliderBandwidthLimit.Enabled = editable;
			this.btnScreenApply.Hidden = !editable;
			// Apply stays disabled until a slider moves, since the values shown match the stored
			// profile.
			this.btnScreenApply.Enabled = false;

			// Image quality is shown as a percentage, for example 75 as "75%", and capture rate as
			// the bare number.
			this.txtImageQuality.StringValue = profile.ImageQuality.ToString () + "%";
			this.sliderImageQuality.IntValue = profile.ImageQuality;
			this.txtCaptureRate.StringValue = profile.CaptureFrequency.ToString ();
			this.sliderCaptureRate.IntValue = profile.CaptureFrequency;
 			this.txtBandwidthLimit.StringValue = this.GetBandwidthLimitText (profile.BandwidthLimit);
			this.sliderBandwidthLimit.IntValue = this.GetBandwidthLimitSliderValue(profile.BandwidthLimit);
			this.customProfileChanged = false;
		}

		[Export("sliderImageQualityAction:")]
		public void sliderImageQualityAction (NSObject sender) {
			// Moving a slider only updates the text beside it and enables Apply; profile "0"
			// changes only when Apply is pressed.
			this.customProfileChanged = true;
			this.btnScreenApply.Enabled = true;
			this.txtImageQuality.StringValue = this.sliderImageQuality.IntValue.ToString () + "%";
		}

		[Export("sliderCaptureRateAction:")]
		public void sliderCaptureRateAction (NSObject sender) {
			this.customProfileChanged = true;
			this.btnScreenApply.Enabled = true;
			this.txtCaptureRate.StringValue = this.sliderCaptureRate.IntValue.ToString ();
		}

		[Export("sliderBandwidthLimitAction:")]
		public void sliderBandwidthLimitAction (NSObject sender) {
			this.customProfileChanged = true;
			this.btnScreenApply.Enabled = true;
			// The text is derived by converting the slider position to bytes and back. Example:
			// position 50 gives 1024 * ceil(20 + 90.5) = 113664 bytes, shown as "111 KB/sec".
			this.txtBandwidthLimit.StringValue = this.GetBandwidthLimitText (this.GetBandwidthLimitValue (this.sliderBandwidthLimit.IntValue));
		}

		private void OnScreenApply(object sender, EventArgs e) {
			// Writes the three slider values into profile "0" only; which profile is current does
			// not change here.
			settings.UserModeProfiles.ByKey("0").ImageQuality = this.sliderImageQuality.IntValue;
			settings.UserModeProfiles.ByKey("0").CaptureFrequency = this.sliderCaptureRate.IntValue;
			settings.UserModeProfiles.ByKey("0").BandwidthLimit = this.GetBandwidthLimitValue(this.sliderBandwidthLimit.IntValue);
			this.customProfileChanged = false;
			this.btnScreenApply.Enabled = false;
		}

		/// <summary>
		/// Takes bytes per second. -1 and anything over 200 KB read as unlimited, and values at or
		/// below 20 KB all show as "20 KB/sec". Example: 102400 bytes is 100 KB and gives "100
		/// KB/sec"; 10240 gives "20 KB/sec".
		/// </summary>
		private String GetBandwidthLimitText(int limit) {
			if (limit == -1) {
				return "<unlimited>".tr();
			} else {
				limit /= 1024;
				if (limit > 200) {
					return "<unlimited>".tr();
				} else if (limit <= 20) {
					return "20 KB/sec";
				} else {
					return String.Format ("{0} KB/sec", limit);
				}
			}
		}

		/// <summary>
		/// Maps bytes per second to the 0..100 slider, with 100 meaning unlimited and 20 KB or less
		/// giving 0. Example: 204800 bytes is 200 KB, and floor(180/1.81) gives 99, which maps back
		/// to 200 KB.
		/// </summary>
		private int GetBandwidthLimitSliderValue(int limit) {
			if (limit == -1) {
				return 100;
			} else {
				limit /= 1024;
				if (limit > 200) {
					return 100;
				} else if (limit <= 20) {
					return 0;
				} else {
					// Example: 51200 bytes is 50 KB, and floor(30 / 1.81) gives slider position
					// 16.
					return (int) Math.Floor ((limit - 20D) / 1.81D);
				}
			}
		}

		/// <summary>
		/// Inverse of the slider mapping: position 100 means unlimited (-1), and any other position
		/// p gives 1024 * ceil(20 + 1.81 * p) bytes. Example: 0 gives 20480, and 99 gives
		/// ceil(199.19) = 200, so 204800.
		/// </summary>
		private int GetBandwidthLimitValue(int limit) {
			if (limit == 100) {
				return -1;
			} else {
				return 1024 * (int) Math.Ceiling ((20F + 1.81F * limit));
			}				
		}

		private void OnStationNameEditingEnded(object sender, EventArgs e) {
			// Text over 80 characters is copied before the alert, then cut to its first 80
			// characters; a 95-character name keeps characters 0 to 79.
			if (this.txtStationName.StringValue.Length > 80) {
				var tmpStr = this.txtStationName.StringValue;
				Alert(this.Window, "'Station Name' cannot be longer than 80 characters.");
				this.txtStationName.StringValue = tmpStr.Substring (0, 80);
			}
			// Runs on every edit end, so Settings holds the name even before the window closes.
			this.settings.StationName = this.txtStationName.StringValue;
		}

		/// <summary>
		/// Handles both tables. Segment 0 (Add) stays enabled; segments 1 to 5 need a valid row,
		/// and 6 (View Error) also needs a certificate error on that row.
		/// </summary>
		private void TableSelectionChanged(TableViewDelegate.TableType CurrentTableType) {

			if (CurrentTableType == TableViewDelegate.TableType.Gateways) {
				// SelectedRow is -1 when nothing is selected, and the range check treats that like
				// an out-of-range row.
				int row = (int)this.tblGateways.SelectedRow;
				if (row >= 0 && row < this.settings.GatewayConfigs.Count) {
					for (var i = 1; i < 6; i++) {
						this.segGateway.Cell.SetEnabled (true, i);
					}

					// View Error...
					if (Utilities.GetConfigErrorType (this.settings.GatewayConfigs[row]) == ConfigErrorType.CertError) {
						this.segGateway.Cell.SetEnabled (true, 6);
					} else {
						this.segGateway.Cell.SetEnabled (false, 6);
					}
				} else {
					for (var i = 1; i < 7; i++) {
						this.segGateway.Cell.SetEnabled (false, i);
					}
				}
			} else {
				// The tags table checks the row against the tag dictionary's count and toggles
				// segments 1 to 3 together.
				int row = (int)this.tblTags.SelectedRow;
				if (row >= 0 && row < this.settings.ExtensionTagsAsDictionary.Count) {
					for (var i = 1; i < 4; i++) {
						this.segTags.Cell.SetEnabled (true, i);
					}
				} else {
					for (var i = 1; i < 4; i++) {
						this.segTags.Cell.SetEnabled (false, i);
					}
				}
			}
		}

		/// <summary>
		/// Each of the three handlers turns its own button on and the other two off before
		/// OnPermitChanged reads the states, so exactly one button is on when the permission is
		/// derived.
		/// </summary>
		private void OnPermitChangedNone(object sender, EventArgs e) {
			this.btnPermitNone.State = NSCellStateValue.On;
			this.btnPermitGrant.State = NSCellStateValue.Off;
			this.btnPermitRequest.State = NSCellStateValue.Off;
			this.OnPermitChanged();
		}

		private void OnPermitChangedGrant(object sender, EventArgs e) {
			this.btnPermitNone.State = NSCellStateValue.Off;
			this.btnPermitGrant.State = NSCellStateValue.On;
			this.btnPermitRequest.State = NSCellStateValue.Off;
			this.OnPermitChanged();
		}

		private void OnPermitChangedRequest(object sender, EventArgs e) {
			this.btnPermitNone.State = NSCellStateValue.Off;
			this.btnPermitGrant.State = NSCellStateValue.Off;
			this.btnPermitRequest.State = NSCellStateValue.On;
			this.OnPermitChanged();
		}

		private void OnPermitChanged() {
			// Guards the combo selections below so OnPermitTimeChanged does not store the shown
			// time back into Settings.
			this.internalSelect = true;
			// Grant and Request keep separate stored times, so switching between them shows the
			// time saved for the chosen mode.
			if (this.btnPermitNone.State == NSCellStateValue.On) {
				this.settings.Permission = 0;
				this.comboPermTimout.Enabled = false;
			} else if (this.btnPermitGrant.State == NSCellStateValue.On) {
				this.settings.Permission = 1;
				this.comboPermTimout.SelectItem(this.GetIndexFromNumberOfSeconds(this.settings.GrantTime));
				this.comboPermTimout.Enabled = true;
			} else if (this.btnPermitRequest.State == NSCellStateValue.On) {
				this.settings.Permission = 2;
				this.comboPermTimout.SelectItem(this.GetIndexFromNumberOfSeconds(this.settings.RequestTime));
				this.comboPermTimout.Enabled = true;
			}
			this.internalSelect = false;
		}

		private void OnPermitTimeChanged()
		{
			if (this.internalSelect)
                return;

			// The chosen row is saved as the time of whichever of Grant or Request is on; with
			// None on, nothing is stored.
			if (this.btnPermitGrant.State == NSCellStateValue.On) 
			{
                // Example: row 3 stores 120 seconds.
                this.settings.GrantTime = this.GetNumberOfSecondsFromIndex((int)this.comboPermTimout.SelectedIndex);
			} 
			else if (this.btnPermitRequest.State == NSCellStateValue.On) 
			{
                this.settings.RequestTime = this.GetNumberOfSecondsFromIndex((int)this.comboPermTimout.SelectedIndex);
			}
		}
		#endregion


		#region Events (Gateways and Tags)
        private void AddGateway()
        {
            // A new dialog is created for each add, and its results are read only after
            // RunModalForWindow returns.
            this.ctrlEditGateway = new EditGatewayController();
            this.ctrlEditGateway.Window.MakeKeyAndOrderFront(this);
            NSApplication.SharedApplication.RunModalForWindow(this.ctrlEditGateway.Window);
            // Nothing is stored if the dialog was cancelled or left unchanged. New gateways get
            // ControlMode 1 and the dialog's AcceptedCertError.
            if ( ! this.ctrlEditGateway.IsCanceled && this.ctrlEditGateway.IsChanged )
			{
				var gwConfig = new GatewayConfig();
				gwConfig.Port = this.ctrlEditGateway.Port;
                gwConfig.Protocol = this.ctrlEditGateway.Protocol;
				gwConfig.StationSpecifier = this.ctrlEditGateway.StationSpecifier;
                gwConfig.ControlMode = 1;
				gwConfig.CertError = this.ctrlEditGateway.AcceptedCertError;
                this.settings.AddGatewayConfig(gwConfig, -1);
                this.settings.SaveSettings ();
                this.tblGateways.ReloadData();
            }
		}

		private void RemoveGateway()
        {
            int row = (int)this.tblGateways.SelectedRow;
            if (row >= 0 && row < this.settings.GatewayConfigs.Count)
            {
                // The confirmation sheet names the station specifier; declining leaves the list
                // unchanged.
                if (!ActionAlert(this.Window, "Do you really want to delete Gateway: " +
                    this.settings.GatewayConfigs[row].StationSpecifier + "?")) {
                    return;
                }
                this.settings.DeleteGatewayConfig(this.settings.GatewayConfigs[row]);
				this.settings.SaveSettings ();
                this.tblGateways.ReloadData();
            }
		}

        private void UpGateway()
        {
            // Moving needs at least two gateways, and row 0 cannot move up.
            if (this.settings.GatewayConfigs.Count < 2)
            {
                return;
            }
            int row = (int)this.tblGateways.SelectedRow;
            if (row > 0 && row < this.settings.GatewayConfigs.Count)
            {
                this.settings.GatewayConfigs.MoveUp(row);
                // The selection moves with the gateway to its new row.
                this.tblGateways.SelectRow(row - 1, false);
                this.settings.SaveSettings ();
                this.tblGateways.ReloadData();
            }
		}

        private void DownGateway()
        {
            if (this.settings.GatewayConfigs.Count < 2)
            {
                return;
            }
            int row = (int)this.tblGateways.SelectedRow;
            // The last row cannot move down, so the upper bound is Count - 1.
            if (row >= 0 && row < this.settings.GatewayConfigs.Count - 1)
            {
                this.settings.GatewayConfigs.MoveDown(row);
                this.tblGateways.SelectRow(row + 1, false);
                this.settings.SaveSettings ();
                this.tblGateways.ReloadData();
            }
		}

        private void EditGateway()
        {
            int row = (int)this.tblGateways.SelectedRow;
            if (row >= 0 && row < this.settings.GatewayConfigs.Count)
            {
				var oldConfig = this.settings.GatewayConfigs[row];

                // The dialog is prefilled with the old port, protocol and station specifier.
                this.ctrlEditGateway = new EditGatewayController(oldConfig.Port,
                    oldConfig.Protocol, oldConfig.StationSpecifier);
                this.ctrlEditGateway.Window.MakeKeyAndOrderFront(this);
                NSApplication.SharedApplication.RunModalForWindow(this.ctrlEditGateway.Window);
                if ( ! this.ctrlEditGateway.IsCanceled && this.ctrlEditGateway.IsChanged )
				{
					var newConfig = new GatewayConfig();
					newConfig.Port = this.ctrlEditGateway.Port;
	                newConfig.Protocol = this.ctrlEditGateway.Protocol;
					newConfig.StationSpecifier = this.ctrlEditGateway.StationSpecifier;
	                newConfig.ControlMode = 1;
					newConfig.CertError = this.ctrlEditGateway.AcceptedCertError;
	                // The edit is stored as a delete followed by an add at the same row, so the
	                // gateway keeps its position. Any field not set above comes from a fresh
	                // GatewayConfig, not from the old entry.
	                this.settings.DeleteGatewayConfig(oldConfig);
	                this.settings.AddGatewayConfig(newConfig, row);
	                this.settings.SaveSettings ();
	                this.tblGateways.ReloadData();
                }
            }
		}

		private void ViewGateway() {
            int row = (int)this.tblGateways.SelectedRow;
			if (row >= 0 && row< this.settings.GatewayConfigs.Count) {
				// The view dialogs run modally and return nothing that is used here.
				var ctrlViewGateway = new ViewGatewayController (this.settings.GatewayConfigs [row]);
                ctrlViewGateway.Window.MakeKeyAndOrderFront (this);
				NSApplication.SharedApplication.RunModalForWindow (ctrlViewGateway.Window);
			}
		}

		private void ViewError() {
            int row = (int)this.tblGateways.SelectedRow;
			if (row >= 0 && row< this.settings.GatewayConfigs.Count) {
				var gw = this.settings.GatewayConfigs [row];
				var ctrlViewCert = new GatewayCertificateController(gw.StationSpecifier, gw.CertError);
                ctrlViewCert.Window.MakeKeyAndOrderFront (this);
				NSApplication.SharedApplication.RunModalForWindow (ctrlViewCert.Window);
			}
		}

		partial void segGatewayAction(NSObject sender) {
			// Segment order: 0 add, 1 remove, 2 up, 3 down, 4 edit, 5 view, 6 view error; any
			// other value does nothing.
			int segment = (int) this.segGateway.SelectedSegment;
			switch (segment) {
				case 0:
					AddGateway();
					break;
				case 1:
					RemoveGateway();
					break;
				case 2:
					UpGateway();
					break;
				case 3:
					DownGateway();
					break;
				case 4:
					EditGateway();
					break;
				case 5:
					ViewGateway();
					break;
				case 6:
					ViewError();
					break;
			}
		}

		[Export ("segTagsAction:")]
		public void segTagsAction(NSObject sender) {
			// Only segments 0 to 2 act: add, remove and edit.
			int segment = (int) this.segTags.SelectedSegment;
			switch (segment) {
				case 0:
					this.AddTag();
					break;
				case 1:
					this.RemoveTag();
					break;
				case 2:
					this.DoEditTag();
					break;
			}
		}

        private void AddTag()
        {
			EditTagController ctrlEditTag = new EditTagController ();
            ctrlEditTag.Window.MakeKeyAndOrderFront(this);
            NSApplication.SharedApplication.RunModalForWindow(ctrlEditTag.Window);
            if ( ! ctrlEditTag.IsCanceled && ctrlEditTag.IsChanged )
			{
                // Add the tag if it doesn't exist.
                var extensionTags = this.settings.ExtensionTagsAsDictionary;
                // A name that already exists is ignored without a message, so adding never
                // replaces a value; DoEditTag is the path that changes one.
                if ( ! extensionTags.ContainsKey(ctrlEditTag.Name) )
				{
                    extensionTags.Add(ctrlEditTag.Name, ctrlEditTag.Value);
                    this.settings.ExtensionTagsAsDictionary = extensionTags;
                    this.settings.SaveSettings ();
                    this.tblTags.ReloadData();
                }
            }
		}

		private void RemoveTag()
        {
            int row = (int)this.tblTags.SelectedRow;
            var extensionTags = this.settings.ExtensionTagsAsDictionary;
            if (row >= 0 && row < extensionTags.Count)
            {
                // Column 0 of the selected row holds the tag name, which is used as the dictionary
                // key.
                var cell = this.tblTags.GetCell(0, row);

                // Array has been gathered fresh for our datasource so key exists
                if (extensionTags.Remove(cell.StringValue)) {
                    this.settings.ExtensionTagsAsDictionary = extensionTags;
                    this.settings.SaveSettings ();
                    this.tblTags.ReloadData();
                }
            }
		}

		private void DoEditTag()
		{
			int row = (int)this.tblTags.SelectedRow;
			var extensionTags = this.settings.ExtensionTagsAsDictionary;
			if (row >= 0 && row < extensionTags.Count)
			{
				var cell = this.tblTags.GetCell(0, row);
				var name = cell.StringValue;
				// The name is checked against the dictionary just fetched, which is separate from
				// the table's key snapshot.
				if ( ! extensionTags.ContainsKey (name) ) {
					return;
				}
				var tag = extensionTags [name];

                EditTagController ctrlEditTag = new EditTagController (name, tag);
                ctrlEditTag.Window.MakeKeyAndOrderFront(this);
                NSApplication.SharedApplication.RunModalForWindow(ctrlEditTag.Window);
                if ( ! ctrlEditTag.IsCanceled && ctrlEditTag.IsChanged )
				{
                    // The dictionary is fetched again after the dialog closes, and only a Name
                    // already in it is updated; a Name not present returns without saving.
                    extensionTags = this.settings.ExtensionTagsAsDictionary;
					if ( ! extensionTags.ContainsKey(ctrlEditTag.Name) ) {
						return;
					}
                    extensionTags[ctrlEditTag.Name] = ctrlEditTag.Value;
                    this.settings.ExtensionTagsAsDictionary = extensionTags;
                    this.settings.SaveSettings ();
                    this.tblTags.ReloadData();

                }
            }
        }
        #endregion


		#region DataEvents
        private void OnTagsDoubleClick(object sender, EventArgs e)
        {
            this.DoEditTag();
        }
        private void OnGatewaysDoubleClick(object sender, EventArgs e) {
			EditGateway ();
        }

		private void OnGatewayResendStatus(object sender, EventArgs e) {
			Server.Instance.ResendHostStatusToGateways();
		}


        private void OnStatusReportingProgress(ReportingModuleEventCode eventCode, string wszInfo)
        {
			// Events are dropped once the app is closing, so no update is queued onto the main
			// thread.
			if (AppController.Instance.IsClosing)
				return;

            this.InvokeOnMainThread (delegate {
				this.ShowStatusReport (eventCode, wszInfo);
            });
		}

		private void ShowStatusReport(ReportingModuleEventCode eventCode, string wszInfo) {
			// Known codes get fixed messages with wszInfo filled in; any other code shows the enum
			// value's name and wszInfo.
			switch (eventCode)
			{
				case ReportingModuleEventCode.Stat_Rpt_Idle:
					this.labelStatReport.StringValue = "Status Reporting is idle.".tr();
					break;

				case ReportingModuleEventCode.Stat_Rpt_Resolve_Gw:
					this.labelStatReport.StringValue = string.Format ("Host is resolving Gateway '{0}'...".tr(), wszInfo);
					break;

				case ReportingModuleEventCode.Stat_Rpt_Gw_Resolved:
					this.labelStatReport.StringValue = string.Format ("Host name resolution complete: {0}".tr(), wszInfo);
					break;

				case ReportingModuleEventCode.Stat_Rpt_Connect_Gw:
					this.labelStatReport.StringValue = string.Format ("Host is connecting to '{0}'...".tr(), wszInfo);
					break;

				case ReportingModuleEventCode.Stat_Rpt_Gw_Connected:
					this.labelStatReport.StringValue = string.Format ("Host connection complete: {0}".tr(), wszInfo);
					break;

				case ReportingModuleEventCode.Stat_Rpt_Upd_Gw_Cfg:
					this.labelStatReport.StringValue = string.Format ("Host is updating Gateway '{0}'...".tr(), wszInfo);
					break;

				default:
					this.labelStatReport.StringValue = string.Format ("Action # {0} : {1}".tr(), eventCode, wszInfo);
					break;
			}
		}
		#endregion


		#region Helpers
        /// <summary>
        /// Key "0" is placed last, at row 4, after keys "1" to "4"; any other key falls back to row
        /// 0.
        /// </summary>
        private int GetIndexFromProfileKey(string key)
        {
            switch (key)
            {
                case "0":
					return 4;
                case "1":
                    return 0;
                case "2":
                    return 1;
                case "3":
                    return 2;
                case "4":
                    return 3;
            }
            return 0;
        }

        /// <summary>
        /// Inverse of GetIndexFromProfileKey; an index outside 0 to 4, such as -1 with nothing
        /// selected, gives key "1".
        /// </summary>
        private string GetProfileKeyFromIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return "1";
                case 1:
                    return "2";
                case 2:
                    return "3";
                case 3:
                    return "4";
				case 4:
					return "0";
            }
            return "1";
        }

		/// <summary>
		/// Picks the combo row for a stored time by range: 0 is row 6, 1-10 is row 0, 11-30 is row
		/// 1, 31-60 is row 2, 61-120 is row 3, 121-300 is row 4, and anything above 300 or negative
		/// is row 5. Example: 45 seconds selects row 2, which GetNumberOfSecondsFromIndex turns
		/// into 60.
		/// </summary>
		private int GetIndexFromNumberOfSeconds(int seconds) {
			if (seconds == 0)
			{
				return 6;
			}
			if (seconds > 0 && seconds <= 10)
			{
				return 0;
			}
			if (seconds > 10 && seconds <= 30)
			{
				return 1;
			}
			if (seconds > 30 && seconds <= 60)
			{
				return 2;
			}
			if (seconds > 60 && seconds <= 120)
			{
				return 3;
			}
			if (seconds > 120 && seconds <= 300)
			{
				return 4;
			}
			return 5;
		}

		/// <summary>
		/// Row 5 gives 900 seconds (15 * 60) and row 6 gives 0; any other row, such as -1, gives
		/// 30.
		/// </summary>
		private int GetNumberOfSecondsFromIndex(int index) {
			switch (index)
			{
				case 0:
					return 10;
				case 1:
					return 30;
				case 2:
					return 60;
				case 3:
					return 120;
				case 4:
					return 300;
				case 5:
					return 15 * 60;
                case 6:
                    return 0;
            }
            return 30;
        }

		/// <summary>
		/// Shows a one-button warning sheet on the given window.
		/// </summary>
		public static void Alert(NSWindow window, string alertStr, NSAlertStyle style = NSAlertStyle.Warning) {
			var alert = new NSAlert {
              MessageText = alertStr.tr(),
              AlertStyle = style
			};
			alert.AddButton("Ok".tr());
			// An empty key equivalent leaves the button with no Return-key shortcut.
			alert.Buttons [0].KeyEquivalent = "";
			alert.RunSheetModal (window, NSApplication.SharedApplication);
		}

		public static bool ActionAlert(NSWindow window, string alertStr) {
			// A two-button confirmation with Ok first, so true means Ok was chosen.
			return ActionDialog2Btn(window, alertStr, "Ok", "Cancel");
		}

		public static bool ActionDialog2Btn(NSWindow window, string alertStr, string firstButton, string secondButton, NSAlertStyle style = NSAlertStyle.Warning) {
			var alert = new NSAlert {
				MessageText = alertStr.tr(),
				AlertStyle = style
			};
			alert.AddButton(firstButton.tr());
			alert.AddButton(secondButton.tr());
			// Both buttons lose their key equivalents, so neither choice is made by pressing
			// Return.
			alert.Buttons [0].KeyEquivalent = "";
			alert.Buttons [1].KeyEquivalent = "";
			// Returns true only for the first button.
			return alert.RunSheetModal (window, NSApplication.SharedApplication) == (int)NSAlertButtonReturn.First;
		}
        #endregion


		#region InternalDataStructures
		/// <summary>
		/// Forwards each selection change to TableSelectionChanged with the table type it was
		/// created for.
		/// </summary>
		class TableViewDelegate : NSTableViewDelegate
        {
            public enum TableType
            {
                Gateways,
                Tags
            }

			HostSettingsController Controller { get; set; }
		    public TableType CurrentTableType { get; private set; }

            public TableViewDelegate(HostSettingsController controller, TableType type) {
                this.Controller = controller;
			    this.CurrentTableType = type;
            }

			public override void SelectionDidChange(NSNotification notification) {
				Controller.TableSelectionChanged (this.CurrentTableType);
			}
		}

        /// <summary>
        /// A plain NSObject whose exported comboBoxSelectionDidChange: lets it serve as a combo
        /// box's weak delegate.
        /// </summary>
        class ComboBoxDelegate : NSObject {

            public ComboBoxDelegate(ComboSelectionDelegate selDelegate) {
                this.SelectionDelegate = selDelegate;
            }

            ComboSelectionDelegate SelectionDelegate { get; set; }

            [Export("comboBoxSelectionDidChange:")]
            public void SelectionDidChange (NSNotification notification)
            {
				this.SelectionDelegate();
            }

        }

		class TagsTableDataSource : NSTableViewDataSource
		{
			HostSettingsController Controller { get; set; }
		    /// <summary>
		    /// A snapshot of tag names taken in GetRowCount; GetObjectValue indexes into it, so row
		    /// order stays fixed between a count and the cell requests that follow.
		    /// </summary>
		    string[] keys;
		    Proxy.Mono.Host.PhSettings.Settings settings = Proxy.Mono.Host.PhSettings.Settings.Instance;

			public TagsTableDataSource(HostSettingsController controller) {
				this.Controller = controller;
			}

			public override nint GetRowCount(NSTableView tableView) {
				// Rebuilt whenever the table asks for its row count, such as after ReloadData.
				keys = settings.ExtensionTagsAsDictionary.Keys.ToArray();
				return keys.Length;
			}

			public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row) {
				// Before the first count, or for a row beyond the snapshot, the cell is empty.
				if (keys == null || row >= keys.Length) {
					return new NSString ("");
				}
				try {
					var tagName = keys [row];
					// A key removed from Settings since the snapshot throws KeyNotFoundException,
					// which is caught below so the cell shows an empty string.
					var tagValue = settings.ExtensionTagsAsDictionary [tagName];
					// Column identifiers other than "NAME" and "VALUE" fall through to an empty
					// string.
					switch (tableColumn.Identifier.ToString()) {
						case "NAME":
							return new NSString (tagName);
						case "VALUE":
							return new NSString (tagValue);
						default:
							break;
					}
				}
				catch (KeyNotFoundException) {
				}
				return new NSString ("");
			}
		}

		class GatewaysTableDataSource : NSTableViewDataSource
		{
			HostSettingsController Controller { get; set; }
		    Proxy.Mono.Host.PhSettings.Settings settings = Proxy.Mono.Host.PhSettings.Settings.Instance;
			NSImage redStatusImg;
			NSImage yellowStatusImg;
			NSImage greenStatusImg;

			public GatewaysTableDataSource(HostSettingsController controller) {
				this.Controller = controller;
				// Each image is loaded once per data source and reused for every status cell.
				this.redStatusImg = NSImage.ImageNamed ("GatewayDisconnected.png");
				this.yellowStatusImg = NSImage.ImageNamed ("GatewayUnsecured.png");
				this.greenStatusImg = NSImage.ImageNamed ("GatewayConnected.png");
			}

			public override nint GetRowCount(NSTableView tableView) {
				return this.settings.GatewayConfigs.Count;
			}

			public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row) {
				// A row past the end returns null instead of indexing out of range.
				if (row >= this.settings.GatewayConfigs.Count) {
                            return null;
                        }
				var gwConfig = this.settings.GatewayConfigs[(int)row];
				switch (tableColumn.Identifier.ToString()) {
					case "STATUS_ICON":
						switch (gwConfig.LastStatus)
						{
							case GatewayStatus.SUCCESS:
								// Note that for the user's sake we do not show a Gateway as
								// secured until we are actually connected.
								if (gwConfig.IsConnectionActive)
									return this.greenStatusImg;
								return this.yellowStatusImg;
							
							case GatewayStatus.NotAttempted:
								return this.redStatusImg;
							
							default:
								return this.redStatusImg;
						}
							
					case "STATION_SPEC":
						return new NSString (gwConfig.StationSpecifier);
							
					case "PROTOCOL":
						// Port 0 is left out; otherwise a protocol P with port 8080 shows "P on
						// 8080".
						return new NSString (gwConfig.Protocol + (gwConfig.Port == 0 ? "" : " on " + gwConfig.Port));
							
					case "LAST_STATUS":
						// SUCCESS and NotAttempted (pending) are not errors; any other value is
						// shown as an 8-digit hex code.
						if (gwConfig.LastStatus == GatewayStatus.SUCCESS || gwConfig.LastStatus == GatewayStatus.NotAttempted) {
							return new NSString ("0x0");
						} else {
							return new NSString ("Error: 0x" + gwConfig.LastStatus.ToString ("X8"));
						}
							
					case "ADDRESS":
						return new NSString (gwConfig.Address);
							
					case "GWS_NAME":
						return new NSString (gwConfig.Name);
							
					case "LAST_STATUS_MSG":
						// Any status other than SUCCESS or NotAttempted is turned into text by the
						// proxy HRESULT helper.
						switch (gwConfig.LastStatus)
						{
							case GatewayStatus.SUCCESS:
								return new NSString ("Ok");
									
							case GatewayStatus.NotAttempted:
								return new NSString ("Connection attempt is pending");
									
							default:
								return new NSString (Proxy.Mono.Utility.PrxCom.HRESULT.GetProxyErrorString(gwConfig.LastStatus));
						}
				}
				// Unknown column identifiers get an empty string.
				return new NSString ("");
					}
		}
		#endregion
    }
}
