using Foundation;

namespace MacHost
{
	[Register ("GatewayError")]
	partial class GatewayError
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
