/*
 * The gateway details dialog's OK handler and a read-only table data source that shows one
 * GatewayConfig as name/value rows. Row names come from a fixed list built once; each cell is
 * chosen by its column identifier and the value is formatted from Conf by name. The value column
 * widens to fit the widest text requested so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using AppKit;

using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhEnum;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;

using CoreGraphics;

namespace MacHost
{
	public partial class ViewGatewayController
	{
		/// <summary>
		/// Handle Ok Button Click
		/// </summary>
		void OnOk(object sender, EventArgs e) 
		{
			// Ends the modal session the dialog runs in before the window closes.
			NSApplication.SharedApplication.StopModal();

			//Close the window
			this.Window.Close();
		}
	
		private class GatewayInfoTableDataSource : NSTableViewDataSource
		{
			GatewayConfig Conf;
			List<string> ListOfNames;
			ViewGatewayController Controller{ get; set; }

			public GatewayInfoTableDataSource(ViewGatewayController controller, GatewayConfig conf)
			{
				Controller = controller;
				Conf = conf;
				// Built once, so the row count and order never change for this data source.
				ListOfNames = GetListOfNames();
			}

			#region NSTableViewDataSource

			public override nint GetRowCount(NSTableView tableView)
			{
				return ListOfNames.Count;
			}

			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				// Rows past the list return empty text.
				if (row >= ListOfNames.Count)
					return new NSString ("");

				// Columns whose identifier is neither "SETTING_NAME" nor "SETTING_VALUE" get empty
				// text.
				string ident = tableColumn.Identifier.ToString ();
				switch ( ident ){
				case "SETTING_NAME":
					// Only the displayed name is translated; the value lookup uses the
					// untranslated name.
					return new NSString ( ListOfNames.ElementAt<string>((int)row).tr() );
				case "SETTING_VALUE":
					// Widths grow as cells are requested, so a wider value widens the column only
					// when it is drawn.
					NSString cont = new NSString ( GetValueForName ( ListOfNames.ElementAt<string>((int)row )));
					//Update column width if need to
					UpdateColumnWidth( tableColumn, cont );
					return cont;
				} //end of switch

				//Should never get to this point
				return new NSString ( "" );
			}
			#endregion
			/// <summary>
			/// Display order. Each name must match a case in GetValueForName exactly, or its value
			/// shows as empty.
			/// </summary>
			private List<string> GetListOfNames()
			{
				List<string> list = new List<string> ();
				list.Add ("Station Specifier");
				list.Add ("Protocol");
				list.Add ("Key");
				list.Add ("Display Name");
				list.Add ("Network Address");
				list.Add ("Control Mode");
				list.Add ("GUID");
				list.Add ("Last Status Attempt");
				list.Add ("Last Status Connect");
				list.Add ("Last Status");
				list.Add ("Security Model");
				list.Add ("Active");
				list.Add ("Is Control");
				list.Add ("Duplicate");
				list.Add ("Ordinal");
				list.Add ("Status Reporting Protocol");
				list.Add ("Certificate name");
				list.Add ("Certificate error");
				list.Add ("Certificate action");
				return list;
			}

			private string GetValueForName (string name)
			{
				switch (name) {
				case "Key":
					return Conf.Key;
				case "Station Specifier":
					return Conf.StationSpecifier;
				case "Network Address":
					return Conf.Address;
				case "Protocol":
					// Protocol "WSS" with port 443 gives "WSS on 443"; port 0 gives just "WSS".
					return Conf.Protocol + (Conf.Port==0 ? "" : " on " + Conf.Port);
				// Any other status shows as eight uppercase hex digits, e.g. underlying value 5
				// gives "Error: 0x00000005".
				case "Last Status":
					// Both SUCCESS and NotAttempted are shown as success, "0x0".
					if (Conf.LastStatus == GatewayStatus.SUCCESS || Conf.LastStatus == GatewayStatus.NotAttempted)
						return "0x0";
					else
						return "Error: 0x" + Conf.LastStatus.ToString ("X8");
				case "Active":
					if (!Conf.IsConnectionActive)
						return "No";
					else
						return "Yes";
				case "Is Control":
					if (!Conf.IsControlConnection)
						return "No";
					else
						return "Yes";
				case "Duplicate":
					if (!Conf.IsDuplicate)
						return "No";
					else
						return "Yes";
				case "Display Name":
					return Conf.Name;
				case "GUID":
					return String.Format("{0}", Conf.GatewayGUID);
				case "Last Status Connect":
					// A time equal to file time zero counts as no connection recorded.
					if (Conf.LastConnect != DateTime.FromFileTime (0))
						return Conf.LastConnect.ToLocalTime ().ToString ();
					else
						return "Never connected";
				case "Last Status Attempt":
					if (Conf.LastUpdate != DateTime.FromFileTime (0))
						return Conf.LastUpdate.ToLocalTime ().ToString ();
					else
						return "Never updated";
				case "Ordinal":
					return Conf.Ordinal.ToString ();
				case "Control Mode":
					// Values other than 1, -1 and 0 break out and show as empty.
					switch ( Conf.ControlMode ) {
					case 1:
						return "Always keep reverse connection to this Gateway Server";
					case -1:
						return "Automatically determine if reverse connection is necessary";
					case 0:
						return "Never keep reverse connection to this Gateway Server";
					}
					//Should never get here.
					break;
				case "Security Model":
					// Values outside 0 to 3 break out and show as empty.
					switch (Conf.SecurityModel) {
					case 0:
						return "Orignal model, or will negotiate with Gateway";
					case 1:
						return "Shared secret password";
					case 2:
						return "Windows authentication (when available)";
					case 3:
						return "Windows authentication (always)";
					}
					//Should never get here.
					break;
				case "Status Reporting Protocol":
					return Conf.StatusReportingProtocol.ToString ();
				case "Certificate name":
					// Each level is checked so a missing error, certificate or name shows as
					// empty.
					if (Conf.CertError != null && Conf.CertError.Cert != null && Conf.CertError .Cert .Name != null)
						return Conf.CertError.Cert.Name;
					else
						return "";
				case "Certificate error":
					// Lowercase and zero-padded, e.g. 255 gives "0x000000ff".
					if (Conf.CertError != null)
						return String.Format ("0x{0:x8}", Conf.CertError.Error);
					else
						return "";
				case "Certificate action":
					if (Conf.CertError != null) {
						switch (Conf.CertError.Action) {
						case CertErrorAction.AcceptAny:
							return "Accept connections no matter what certificate is presented";
						case CertErrorAction.AcceptDisplayedCert:
							return "Accept connections when the current certificate is presented";
						case CertErrorAction.DenyOnError:
							return "Reject connections while there are any errors";
						}
					} else {
						return "";
					}
					//Should never get here.
					break;
				}
				return "";
			}

			/// <summary>
			/// Update column width if the contents are too big.
			/// </summary>
			/// <param name='Column'>
			/// The column to update
			/// </param>
			/// <param name='Contents'>
			/// Column contents
			/// </param>
			private void UpdateColumnWidth (NSTableColumn Column, NSString Contents)
			{
				NSFont Font = Column.DataCell.Font;

				// Measured in the column's own font with no size limit, so the width is that of
				// the full text.
				CGRect r = Contents.GetBoundingRect(new CGSize(float.MaxValue, float.MaxValue), NSStringDrawingOptions.UsesLineFragmentOrigin | NSStringDrawingOptions.UsesFontLeading,
					new NSStringAttributes { Font = Font }, null);

				// Adds 10 points of padding; the column never shrinks.
				if ( Column.Width < r.Width )
					Column.Width = r.Width + 10;
			} 
		}
	}
}
