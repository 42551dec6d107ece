using Foundation;

namespace MacHost
{
	[Register ("GatewayCertificate")]
	partial class GatewayCertificate
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
