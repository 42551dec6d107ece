using Foundation;

namespace MacHost
{
	[Register ("AboutDialog")]
	partial class AboutDialog
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
