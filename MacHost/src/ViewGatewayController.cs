/*
 * Window controller that shows one GatewayConfig's details; the constructor keeps the config in
 * Conf and, once the nib loads, a GatewayInfoTableDataSource fills the table from it.
 */
using System;
using Foundation;
using AppKit;
using System.Collections.Generic;

using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhEnum;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.Security;

namespace MacHost
{
	public partial class ViewGatewayController
	{
		GatewayConfig Conf;

		public ViewGatewayController (IntPtr handle) : base (handle) {
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ViewGatewayController (NSCoder coder) : base (coder) {
			Initialize ();
		}

		public ViewGatewayController (GatewayConfig conf) : base ("ViewGateway")
		{
			this.Conf = conf;
			Initialize ();
		}

		void Initialize () {
		}

		/// <summary>
		/// Conf stays null for controllers made through the handle or coder constructors.
		/// </summary>
		public override void AwakeFromNib() {
			//Initialization code here.
			btnOk.Activated += new EventHandler (OnOk);

			//Initialize data source that creates data displayed in Gateway List table
			tblGatewayInfo.DataSource = new GatewayInfoTableDataSource ( this, this.Conf );			
		}

		public new ViewGateway Window {
			get { return (ViewGateway)base.Window; }
		}
	}
}
