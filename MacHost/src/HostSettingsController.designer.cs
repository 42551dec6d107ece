using Foundation;

namespace MacHost
{
	partial class HostSettingsController
	{
		[Outlet]
		AppKit.NSButton btnEnablePopupNotifications { get; set; }

		[Outlet]
		AppKit.NSButton btnGatewayResendStatus { get; set; }

		[Outlet]
		AppKit.NSButtonCell btnPermitGrant { get; set; }

		[Outlet]
		AppKit.NSButtonCell btnPermitNone { get; set; }

		[Outlet]
		AppKit.NSButtonCell btnPermitRequest { get; set; }

		[Outlet]
		AppKit.NSButton btnScreenApply { get; set; }

		[Outlet]
		AppKit.NSComboBox comboPermTimout { get; set; }

		[Outlet]
		AppKit.NSComboBox comboScreenProfile { get; set; }

		[Outlet]
		AppKit.NSTextField labelBandwidthLimit { get; set; }

		[Outlet]
		AppKit.NSTextField labelCaptureRate { get; set; }

		[Outlet]
		AppKit.NSTextField labelImageQuality { get; set; }

		[Outlet]
		AppKit.NSTextField labelStatReport { get; set; }

		[Outlet]
		AppKit.NSSegmentedControl segGateway { get; set; }

		[Outlet]
		AppKit.NSSegmentedControl segTags { get; set; }

		[Outlet]
		AppKit.NSSlider sliderBandwidthLimit { get; set; }

		[Outlet]
		AppKit.NSSlider sliderCaptureRate { get; set; }

		[Outlet]
		AppKit.NSSlider sliderImageQuality { get; set; }

		[Outlet]
		AppKit.NSTableView tblGateways { get; set; }

		[Outlet]
		AppKit.NSTableView tblTags { get; set; }

		[Outlet]
		AppKit.NSTextField txtBandwidthLimit { get; set; }

		[Outlet]
		AppKit.NSTextField txtCaptureRate { get; set; }

		[Outlet]
		NSTextFieldExtended txtEvaluatesTo { get; set; }

		[Outlet]
		NSTextFieldExtended txtHostPin { get; set; }

		[Outlet]
		AppKit.NSTextField txtImageQuality { get; set; }

		[Outlet]
		NSTextFieldExtended txtStationName { get; set; }

		[Outlet]
		NSTextFieldExtended txtWorkstationID { get; set; }

		[Action ("segGatewayAction:")]
		partial void segGatewayAction (NSObject sender);

		void ReleaseDesignerOutlets ()
		{
			if (btnEnablePopupNotifications != null) {
				btnEnablePopupNotifications.Dispose ();
				btnEnablePopupNotifications = null;
			}

			if (btnGatewayResendStatus != null) {
				btnGatewayResendStatus.Dispose ();
				btnGatewayResendStatus = null;
			}

			if (btnPermitGrant != null) {
				btnPermitGrant.Dispose ();
				btnPermitGrant = null;
			}

			if (btnPermitNone != null) {
				btnPermitNone.Dispose ();
				btnPermitNone = null;
			}

			if (btnPermitRequest != null) {
				btnPermitRequest.Dispose ();
				btnPermitRequest = null;
			}

			if (btnScreenApply != null) {
				btnScreenApply.Dispose ();
				btnScreenApply = null;
			}

			if (comboPermTimout != null) {
				comboPermTimout.Dispose ();
				comboPermTimout = null;
			}

			if (comboScreenProfile != null) {
				comboScreenProfile.Dispose ();
				comboScreenProfile = null;
			}

			if (labelBandwidthLimit != null) {
				labelBandwidthLimit.Dispose ();
				labelBandwidthLimit = null;
			}

			if (labelCaptureRate != null) {
				labelCaptureRate.Dispose ();
				labelCaptureRate = null;
			}

			if (labelImageQuality != null) {
				labelImageQuality.Dispose ();
				labelImageQuality = null;
			}

			if (labelStatReport != null) {
				labelStatReport.Dispose ();
				labelStatReport = null;
			}

			if (segGateway != null) {
				segGateway.Dispose ();
				segGateway = null;
			}

			if (segTags != null) {
				segTags.Dispose ();
				segTags = null;
			}

			if (sliderBandwidthLimit != null) {
				sliderBandwidthLimit.Dispose ();
				sliderBandwidthLimit = null;
			}

			if (sliderCaptureRate != null) {
				sliderCaptureRate.Dispose ();
				sliderCaptureRate = null;
			}

			if (sliderImageQuality != null) {
				sliderImageQuality.Dispose ();
				sliderImageQuality = null;
			}

			if (tblGateways != null) {
				tblGateways.Dispose ();
				tblGateways = null;
			}

			if (tblTags != null) {
				tblTags.Dispose ();
				tblTags = null;
			}

			if (txtBandwidthLimit != null) {
				txtBandwidthLimit.Dispose ();
				txtBandwidthLimit = null;
			}

			if (txtCaptureRate != null) {
				txtCaptureRate.Dispose ();
				txtCaptureRate = null;
			}

			if (txtEvaluatesTo != null) {
				txtEvaluatesTo.Dispose ();
				txtEvaluatesTo = null;
			}

			if (txtImageQuality != null) {
				txtImageQuality.Dispose ();
				txtImageQuality = null;
			}

			if (txtStationName != null) {
				txtStationName.Dispose ();
				txtStationName = null;
			}

			if (txtHostPin != null) {
				txtHostPin.Dispose ();
				txtHostPin = null;
			}

			if (txtWorkstationID != null) {
				txtWorkstationID.Dispose ();
				txtWorkstationID = null;
			}
		}
	}
}
