/*
 * With the ToolbarController mod present, the button is registered through it instead of the stock
 * launcher and opens the window. After "quit", the stock button is reported removed.
 */
using Xunit;

namespace MunGlow.Tests
{
	public class ToolbarTests
	{
		[Fact]
		public void SettingsWindowOpensThroughToolbarControllersButton()
		{
			string log = new HostRun().Play("seconds 1\ntoolbar\nwindow", "--mods ToolbarController");
			Assert.Contains("[MunGlow] Registered with ToolbarController at MainMenu.", log);
			Assert.Contains("Toolbar button created through ToolbarController", log);
			Assert.DoesNotContain("Stock AppLauncher toolbar button created", log);
			Assert.Contains("[Window] MunGlow", log.Substring(log.IndexOf("> window")));
			Assert.Contains("stock toolbar button removed", log.Substring(log.IndexOf("> quit")));
		}
	}
}
