using System;
using Foundation;

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
	/// <summary>
	/// This Mac: the macOS version from NSProcessInfo and the Mac platform id.
	/// </summary>
	public class PrxPlatformInfoMac : IPrxPlatformInfo
	{
		public const ushort MacPlatformID = 4;

		public PrxPlatformInfoMac ()
		{
			// "Version 10.15.7 (Build 19H15)" gives 10.15.7.
			string vers = NSProcessInfo.ProcessInfo.OperatingSystemVersionString;
			if (vers.StartsWith ("Version"))
				vers = vers.Substring ("Version".Length);
			int i = vers.IndexOf ('(');
			if (i != -1)
				vers = vers.Substring (0, i);
			vers = vers.Trim ();
			PlatformVersion = Version.Parse (vers.Contains (".") ? vers : vers + ".0");
		}

		public Version PlatformVersion { get; }

		public ushort PlatformID => MacPlatformID;
	}
}
