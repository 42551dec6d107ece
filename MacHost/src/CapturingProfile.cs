using System;

using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Host.PhSettings; //For ProfileData


namespace MacHost
{
	/// <summary>
	/// Capturing profile Makes an object, CapturingProfile, that abstracts the UserModeProfile from ProxyPort.
	/// </summary>
	/// <remarks>
	/// It sets the values not per the UserMode class, but to the settings needed for the UI (may require some mapping
	/// or other logic). This generic ProfileUtility class can be used by any non-Mac UI as well.
	/// The UserModeProfile object itself is stored as a UserMode.Profile object.
	/// </remarks>
	public class CapturingProfile
	{

		public CapturingProfile ( UserModeProfile profile)
		{
			Profile = profile;
		}

		/// <summary>
		/// When p is null, Profile stays null, and every getter returns its fallback value.
		/// </summary>
		public CapturingProfile( WireProtocolScreenParameters p)
		{
			if (p == null) {
				//No initial data was passed.
				return ;
			} else {
				// The override profile is built with the key "0", the same key Key falls back to
				// when there is no profile.
				Profile  = new UserModeProfile ( "Gateway Override", p.ImageType, p.ImageQuality, p.FgFreq, p.BgFreq,  p.CaptureFreq, p.BandwidthLimit, "0" );
			}
		}

		/// <summary>
		/// Gets the profile as a UserMode.UserModeProfile object. The UI can create this directly as well.
		/// </summary>
		public UserModeProfile Profile { get; private set;}

		/// <summary>
		/// Gets the key of the profile as a returned string.
		/// </summary>
		/// <remarks>
		///   If no profile, returns a string type of "0".
		/// </remarks>
		public string Key {
			get {
				if (Profile == null)
					return "0"; //For now will activate defaults on host.
				return Profile.Key;
			}
		}
		/// <summary>
		/// Gets the type of the image.
		/// </summary>
		/// <value>
		/// The type of the image. We only using <see cref="UserModeImageType.JPG"/>
		/// as of Mac v3.0.
		/// </value>
		public UserModeImageType ImageType {
			// This is always JPG, whatever image type the profile holds.
			get { return UserModeImageType.JPG;  }
		}
		/// <summary>
		/// Gets the compression rate (called quality in UserMode profile).
		/// </summary>
		/// <value>
		/// The compression rate.
		/// </value>
		public int CompressionRate {
			// The fallback quality is 75 when there is no profile.
			get { 
				if  (Profile == null)
					return 75;
				return Profile.ImageQuality;
			}
		}
		/// <summary>
		/// Gets the refresh rate (not implmented in UserMode profile).
		/// </summary>
		/// <value>
		/// The refresh rate.
		/// </value>
		public int RefreshRate {
			get { 
				if ( Profile == null)
					return 6;
				//Map from capture fre 1-10 to 3 - 15, the old Mac range.
				return mapIntRange ( Profile.CaptureFrequency, 1, 10, 3, 15 );
			}
		}
		int mapIntRange(int n1, int a1, int b1, int a2, int b2) {
			return a2 + (int)Math.Ceiling( (n1 - a1) * ((double)(b2 - a2)/(b1-a1)) );
		}
		/// <summary>
		/// Gets the bandwidth.
		/// </summary>
		/// <value>
		/// The bandwidth in KBPS.
		/// </value>
		public int Bandwidth {
			get { 		
				// -1 is returned when there is no profile.
				if (Profile == null)
					return -1;
				return Profile.BandwidthLimit;
			}
		}
	}
}
