/*
 * Boots the app, checks it opens on the brand root page, then taps a cell and checks a second
 * activity opens on that page without device errors.
 */
using System.Linq;
using AndroidHost;
using Xunit;

namespace Core.Tests
{
	public class StartTests
	{
		[Fact]
		public void LauncherShowsTheBrandRootAndATappedPageOpens()
		{
			var app = AppHost.Boot();
			var screen = AppHost.ScreenWith("Welcome to Galnora Cafe");
			Assert.StartsWith("ABS_Browser_Activity \"Galnora Cafe\"", screen);
			Assert.Equal("brand", app.BrandContent);

			AppHost.Tap("About us");
			Assert.Contains("We roast our own beans", AppHost.ScreenWith("We roast our own beans"));
			Assert.Equal(2, Device.Activities.Count);
			Assert.Empty(Device.Errors);
		}
	}
}
