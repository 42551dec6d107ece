using System;

using Foundation;
using AppKit;
using Security;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Host.PhServer;

using Debug=Proxy.Mono.Utility.Debug;

namespace MacHost
{
	public partial class GatewayError : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public GatewayError (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public GatewayError (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		private void Initialize () { }

		#endregion
	}
}
