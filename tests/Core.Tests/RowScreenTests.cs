/*
 * Checks ActivityRowFragments, the screen that lays a page's cells out in horizontal rows. Each
 * row test first opens page "rows" through the browser so it is stored, then starts the row screen
 * on it by intent. A cell's row is found as the LinearLayout that holds its text view. Two further
 * checks cover the card scanner's Appearance settings and ExecShell.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using AndroidHost;
using Card.IO.UI;
using Xunit;

namespace Core.Tests
{
	public class RowScreenTests
	{
		/// <summary>
		/// Opens the page "rows" in the browser (which stores it), then starts the row screen on it
		/// by intent, as `start ActivityRowFragments NodeID=rows` does.
		/// </summary>
		static ActivityRowFragments OpenRowScreen()
		{
			AppHost.Boot();
			AppHost.ScreenWith("Cells in rows");
			AppHost.Tap("Cells in rows");
			AppHost.ScreenWith("Double espresso");
			Device.StartActivity("ActivityRowFragments", new Dictionary<string, string> { { "NodeID", "rows" } });
			// The result of Until is not asserted here; if the screen never comes, the casts and
			// lookups that follow fail instead.
			Device.Until(() => Device.CurrentActivity is ActivityRowFragments && AppHost.Find("Open every day") != null);
			Device.WaitIdle();
			return (ActivityRowFragments)Device.CurrentActivity;
		}

		static LinearLayout Row(string text)
		{
			// Throws if the text is not shown or its parent is not a LinearLayout.
			return (LinearLayout)AppHost.Find(text).Parent;
		}

		[Fact]
		public void CellsWithWidthsShareARowAtTheirWidths()
		{
			OpenRowScreen();
			Assert.Same(Row("Espresso"), Row("Double espresso"));
			// 324 and 756 are 30% and 70% of the 1080 px width.
			Assert.Equal(324, AppHost.Find("Espresso").Width);
			Assert.Equal(756, AppHost.Find("Double espresso").Width);
			Assert.Equal(1, Row("Open every day").ChildCount);
			Assert.Equal(1080, AppHost.Find("Open every day").Width);
			Assert.Empty(Device.Errors);
		}

		[Fact]
		public void CellTaggedFullWidthGetsARowOfItsOwn()
		{
			OpenRowScreen();
			Assert.NotNull(AppHost.Find("Free refills"));
			Assert.Equal(1, Row("Free refills").ChildCount);
			Assert.Equal(1080, AppHost.Find("Free refills").Width);
		}

		// A row left short of 100 before a node without a width, a width tag left empty, and a row
		// past 100 at the end of the list: each node still has its row.
		[Fact]
		public void RowsShortOfOrPastAHundredAreClosedNotLost()
		{
			OpenRowScreen();
			Assert.Equal(1, Row("Half price on Mondays").ChildCount);
			// 540 px is half the width: the short row is closed as it stands and keeps its cell's
			// own width.
			Assert.Equal(540, AppHost.Find("Half price on Mondays").Width);
			Assert.Equal(1, Row("Cards welcome").ChildCount);
			Assert.Same(Row("Seats outside"), Row("Soy milk"));
			// The row past 100 at the end of the list keeps all three of its cells.
			Assert.Equal(3, Row("Oat milk").ChildCount);
			Assert.Empty(Device.Errors);
		}

		[Fact]
		public void ToastCountsTheRowsMade()
		{
			OpenRowScreen();
			// Each child of layoutContent is one row, so the toast's count must match it.
			var rows = ((ViewGroup)AppHost.Find("layoutContent")).ChildCount;
			Assert.Contains("row count: " + rows, Device.Toasts);
		}

		[Fact]
		public void ScreenKeepsTheRootsBodyForegroundColourForItsCells()
		{
			Assert.Equal("#336699", OpenRowScreen().styleBodyForegroundColor);
		}

		[Fact]
		public void ScannerAppearanceReadsBackWhatWasWritten()
		{
			AppHost.Boot();
			// After Boot the colour reads 0. The later checks prove the setters store values and
			// the button backgrounds are built from those colours.
			Assert.Equal(0, Appearance.ButtonPrimaryNormalColor);
			Appearance.ButtonPrimaryNormalColor = unchecked((int)0xFF0000FF);
			Appearance.ButtonSecondaryNormalColor = unchecked((int)0xFF808080);
			Appearance.ButtonStateNormal = new List<int> { 16842910 };
			Assert.Equal(unchecked((int)0xFF0000FF), Appearance.ButtonPrimaryNormalColor);
			Assert.Equal(new[] { 16842910 }, Appearance.ButtonStateNormal);
			Assert.Equal("gradient #FF0000FF", Appearance.ButtonBackgroundPrimary(Device.App).ToString());
			Assert.Equal("gradient #FF808080", Appearance.ButtonBackgroundSecondary(Device.App).ToString());
		}

		[Fact]
		public void ExecuteCommandReturnsTheOutputLinesOrNullWhenItCannotStart()
		{
			var shell = new ExecShell();
			// Runs "which sh" and expects one output line, a path ending in /sh.
			Assert.EndsWith("/sh", Assert.Single(shell.executeCommand(new[] { "/usr/bin/which", "sh" })));
			// A program that cannot start gives null, not an exception.
			Assert.Null(shell.executeCommand(new[] { "/no/such/program", "sh" }));
		}
	}
}
