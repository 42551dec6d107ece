/*
 * Static helpers for the Mac host: sort a gateway configuration's error into a category, read the
 * OS version as major*100+minor, and read little-endian integers from a byte buffer.
 */
using Foundation;

using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.Security;

using Debug = Proxy.Mono.Utility.Debug;

namespace MacHost
{
	public class Utilities
	{
		#region Constants
		/// <summary>
		/// Each value is major*100+minor; for example, 10.6 becomes 1006, the same form
		/// OSXMajorMinorVersion returns.
		/// </summary>
		public const int OSXSnowLeopard = 1006;
		public const int OSXLion = 1007;
		public const int OSXMountainLion = 1008;
		public const int OSXMavericks = 1009;
		public const int OSXYosemite = 1010;

		/// <summary>
		/// Log category passed to WriteError for version parse failures.
		/// </summary>
		private const ulong FatalLog = 0x200000;
		#endregion

		#region Functions
		/// <summary>
		/// Null maps to NoError, a certificate error with a nonzero code maps to CertError, and
		/// anything else maps to RegularError, including healthy configurations; callers filter
		/// statuses first.
		/// </summary>
		public static ConfigErrorType GetConfigErrorType(GatewayConfig config)
		{
			if(config == null) return ConfigErrorType.NoError;

			if(config.CertError != null && config.CertError.Error != 0) {
				return ConfigErrorType.CertError;
			}

			return ConfigErrorType.RegularError;
		}


		public static int OSXMajorMinorVersion
		{
			get {
				// Example: "Version 10.9.5 (Build X)" has the prefix and the parenthesised part
				// cut away, leaving "10.9.5", which splits into 10 and 9 and gives 1009.
				string vers = NSProcessInfo.ProcessInfo.OperatingSystemVersionString;
				if(vers.StartsWith("Version")) vers = vers.Substring("Version".Length);
				int i = vers.IndexOf('(');
				if(i != -1) vers = vers.Substring(0, i);
				string[] mm = vers.Trim().Split(new char[] { '.' } );
				// Any text that does not split into at least two parts, or whose parts do not
				// parse, is logged and treated as the lowest listed version.
				if(mm.Length < 2) {
					Debug.Log.WriteError(FatalLog, "Utilities::OSXMajorMinorVersion {0}: Bad Format",
						NSProcessInfo.ProcessInfo.OperatingSystemVersionString);
					return OSXSnowLeopard;
				}

				try {
					return int.Parse(mm[0].Trim()) * 100 + int.Parse(mm[1].Trim());
				} catch(System.FormatException) {
					Debug.Log.WriteError(FatalLog, "Utilities::OSXMajorMinorVersion {0}: Bad Format",
						NSProcessInfo.ProcessInfo.OperatingSystemVersionString);
					return OSXSnowLeopard;	//Snow Leopard
				} catch(System.OverflowException) {
					Debug.Log.WriteError(FatalLog, "Utilities::OSXMajorMinorVersion {0}: Overflow",
						NSProcessInfo.ProcessInfo.OperatingSystemVersionString);
					return OSXSnowLeopard;	//Snow Leopard
				}
			}
		}

		#endregion
		
		// Read 2-byte number
		public static ushort ReadWordData(byte[] buffer, int offset)
		{
			// Little-endian, with no bounds check: bytes 0x34, 0x12 give 0x1234, and it needs
			// offset+1 to lie inside the buffer.
			return (ushort)((buffer[offset]) + (buffer[offset+1] << 8));
		}

		// Read 4-byte number
		public static uint ReadDWordData(byte[] buffer, int offset)
		{
			// Also little-endian: bytes 0x78, 0x56, 0x34, 0x12 give 0x12345678, and offset+3 must
			// lie inside the buffer.
			return (uint)((buffer[offset]) + (buffer[offset+1] << 8) + (buffer[offset+2] << 16) + (buffer[offset+3] << 24));
		}
	}
}
