using Xunit;

namespace MacHost.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void PairsAndBareSwitchesAndQuotes ()
		{
			var cmd = new CommandLine (new[] { "/path/MacHost.dll", "-debug", "--gwsid", "'abc'", "-hod", "http://h/x?a=1", "-from_instance" });
			Assert.Equal ("true", cmd ["debug"]);
			Assert.Equal ("abc", cmd ["gwsid"]);
			Assert.Equal ("http://h/x?a=1", cmd ["hod"]);
			Assert.Equal ("true", cmd ["from_instance"]);
			Assert.Null (cmd ["ver"]);
		}

		[Fact]
		public void FirstValueOfARepeatedSwitchWinsAndStrayValuesAreIgnored ()
		{
			var cmd = new CommandLine (new[] { "stray", "-ver", "1.0", "more", "-ver", "2.0" });
			Assert.Equal ("1.0", cmd ["ver"]);
			Assert.Null (cmd ["stray"]);
		}
	}
}
