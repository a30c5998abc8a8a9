/*
 * Drives the list page on a simulated device. Most tests boot the app host, open a node's page by
 * intent, wait for a text, and then check a text dump of the screen, the device's error list,
 * opened intents or dialogs. Tests that change nodes on the backend put the stored JSON back in a
 * finally block, so later tests see the original pages. The last three theories skip the screen:
 * they call CoreListFragment's collapse-set, row and paging methods directly on nodes built from
 * JSON by N.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Widget;
using AndroidHost;
using Newtonsoft.Json.Linq;
using Xunit;
using static Core.Tests.AppHost;

namespace Core.Tests
{
	/// <summary>
	/// The list page (CoreListFragment) and its display cells, on the pages of list.json.
	/// </summary>
	public class ListTests
	{
		/// <summary>
		/// Casts whatever activity the device reports as current, so it only suits moments when a
		/// browser page is on top.
		/// </summary>
		static ABS_Browser_Activity Current
		{
			get { return (ABS_Browser_Activity)Device.CurrentActivity; }
		}

		/// <summary>
		/// Boots, opens the page of the node and waits for the text; returns the screen.
		/// </summary>
		static string Open(string nodeID, string text)
		{
			AppHost.Boot();
			Device.StartActivity("ABS_Browser_Activity", new Dictionary<string, string> { { "NodeID", nodeID } });
			// The wait needs both the activity's node ID and the text, so a text still showing
			// from an earlier page cannot end it early; on timeout the assertion message is the
			// screen dump.
			Assert.True(Device.Until(() => Current.ActivityBrowserID == nodeID && AppHost.Find(text) != null), Screen.Dump());
			return Screen.Dump();
		}

		static INode N(string id, string type = "Node", string tags = "{}")
		{
			// Builds the JSON by concatenation: id becomes both ID and Name, and tags is pasted in
			// raw, so it must already be a JSON object and id must hold no quote or backslash.
			return NodeFactory.GetNode(JObject.Parse("{\"ID\":\"" + id + "\",\"Type\":\"" + type + "\",\"Name\":\"" + id + "\",\"Tags\":" + tags + "}"));
		}

		[Fact]
		public void PageShowsEachCellTypeInPageOrder()
		{
			// Waits for the last cell's text, so the whole page is built before the dump is read.
			var screen = Open("list", "More about us");
			// Each fragment must appear after the one before it in the dump; the fragments follow
			// the dump's own form, with ids after # and texts in quotes.
			AssertInOrder(screen, "\"Every kind of cell, in order\"", "AutoResizeTextView #txtBrowserLabelAuto \"Plain label", "\"Markdown label with bold words\"",
				"\"Open 7 days a week\"", "#imageEl_image", "\"Tap the picture for opening hours\"", "#txtSectionName \"DRINKS\"", "\"Latte\"", "\"Espresso and hot milk\"",
				"#layoutRow", "\"Tea\"", "\"Hot chocolate\"", "\"Facts\"", "\"Seats: 24\\nDogs: Welcome\"", "\"Wi-Fi\"", "\"Free\"", "#linkEl_button \"Directions\"", "\"More about us\"");
			// The hours belong to a collapse set that starts closed, so they are not on the page
			// yet.
			Assert.DoesNotContain("Monday to Saturday", screen);
			Assert.DoesNotContain("Menu", screen);
			// The image loads after the page shows, so the test waits for a drawable before
			// dumping the bitmap's size.
			Assert.True(Device.Until(() => ((ImageView)AppHost.Find("imageEl_image")).Drawable != null));
			Assert.Contains("bitmap 1080x540", Screen.Dump());
			Assert.Empty(Device.Errors);
		}

		[Theory]
		[InlineData("Latte", "Latte", "Espresso and hot milk")]
		[InlineData("More about us", "About us", "We roast our own beans")]
		public void TappingACellOpensItsNodeOrItsLink(string cell, string title, string text)
		{
			Open("list", cell);
			AppHost.Tap(cell);
			Assert.True(Device.Until(() => Current.Title == title && AppHost.Find(text) != null), Screen.Dump());
			// Three activities: the one Boot starts, the list page and the page opened by the tap,
			// for a node cell and a link cell alike.
			Assert.Equal(3, Device.Activities.Count);
		}

		[Fact]
		public void CollapseImageOpensAndClosesItsSet()
		{
			Open("list", "Tap the picture for opening hours");
			Assert.Null(AppHost.Find("Monday to Saturday"));

			// Each tap on the image toggles the set: the open state shows the hours and hides the
			// prompt, and the closed state does the reverse.
			AppHost.Tap("imageEl_image");
			Assert.True(Device.Until(() => AppHost.Find("Monday to Saturday") != null));
			Assert.Null(AppHost.Find("Tap the picture for opening hours"));
			// The open state is kept per set ID on the activity.
			Assert.True(Current.collapseGroupState["hours"]);

			AppHost.Tap("imageEl_image");
			Assert.True(Device.Until(() => AppHost.Find("Tap the picture for opening hours") != null));
			Assert.Null(AppHost.Find("Monday to Saturday"));
		}

		[Fact]
		public void PinnedCellsSitInThePinnedRows()
		{
			var screen = Open("list", "Call us");
			// Pinned-top content comes before the SwipeRefreshLayout that holds the scrolling
			// list, and pinned-bottom content comes after it.
			AssertInOrder(screen, "#Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToTop", "\"Offer: two coffees", "#SwipeRefreshLayout", "\"Every kind of cell",
				"#Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToBottom", "\"Call us on 020 7946 0000\"");
			// The pinned cell must appear once only, so it is moved out of the list and not
			// copied.
			Assert.Single(screen.Split('\n'), line => line.Contains("Offer: two coffees"));
		}

		[Fact]
		public void OfSeveralPinsOnlyTheFirstIsPinned()
		{
			var screen = Open("list-pins", "Second pin");
			// Only the first pin goes to the pinned row; the second stays in the list, in its
			// place after "Not pinned".
			AssertInOrder(screen, "#Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToTop", "\"First pin\"", "#SwipeRefreshLayout", "\"Not pinned\"", "\"Second pin\"");
		}

		[Fact]
		public void NarrowCellsShareARowAtTheirWidths()
		{
			Open("list", "Hot chocolate");
			var row = (LinearLayout)AppHost.Find("layoutRow");
			// Widths are read through Device.Invoke, after layout has run.
			var widths = Device.Invoke(() => Enumerable.Range(0, row.ChildCount).Select(i => row.GetChildAt(i).Width).ToList());
			// 324 and 756 are 30% and 70% of the 1080 px screen width.
			Assert.Equal(new[] { 324, 756 }, widths);
			AssertInOrder(Screen.Dump(), "#layoutRow", "\"Tea\"", "\"Hot chocolate\"", "\"With cream\"", "\"Facts\"");
		}

		[Fact]
		public void ScrollingToTheEndAddsTheNextPageAfterEachBreak()
		{
			// Waits for the image, which stands on the first page, before any scrolling.
			Open("list-paged", "imageEl_image");
			Assert.Null(AppHost.Find("Wednesday"));
			var scroll = (ScrollView)AppHost.Find("Layout_DetailsNode_ListView_Node_ScrollView");

			// Each scroll to the end adds only the next page: after the first scroll Wednesday is
			// shown but Friday is not.
			Device.ScrollToEnd(scroll);
			Assert.True(Device.Until(() => AppHost.Find("Wednesday: new beans") != null));
			Assert.Null(AppHost.Find("Friday"));
			Device.ScrollToEnd(scroll);
			// The last page holds a cell of a collapse set that is open.
			Assert.True(Device.Until(() => AppHost.Find("Friday: cake day") != null && AppHost.Find("Saturday: open late") != null));

			// A refresh records the breaks anew: scrolling again adds no page twice; it reaches the
			// paged cells too.
			var day3 = AppHost.Backend.Store.Find("list-day3").ToString();
			// The finally block puts the original node back even when an assertion fails.
			try
			{
				var changed = JObject.Parse(day3);
				changed["Name"] = "Wednesday: beans from Peru";
				AppHost.Backend.SetNode("list-day3", changed.ToString());
				// Scrolling back to the top means the later ScrollToEnd is a new scroll to the end
				// after the refresh.
				Device.Scroll(scroll, 0);
				Device.Refresh();
				Assert.True(Device.Until(() => !((Android.Support.V4.Widget.SwipeRefreshLayout)AppHost.Find("SwipeRefreshLayout")).Refreshing));
				Device.ScrollToEnd(scroll);
				Assert.True(Device.Until(() => ((ImageView)AppHost.Find("imageEl_image")).Drawable != null));
				// Lets any late page loads finish, so the dump would show a page added twice.
				Device.WaitIdle();
				var screen = Screen.Dump();
				// Single on each line proves no paged cell is duplicated and the renamed Wednesday
				// cell replaced its old text.
				Assert.Single(screen.Split('\n'), line => line.Contains("Friday: cake day"));
				Assert.Single(screen.Split('\n'), line => line.Contains("Wednesday: beans from Peru"));
				AssertInOrder(screen, "bitmap", "Wednesday", "Friday");
				Assert.Empty(Device.Errors);
			}
			finally
			{
				AppHost.Backend.SetNode("list-day3", day3);
			}
		}

		[Fact]
		public void RefreshAfterTheServerChangedAddsUpdatesAndRemovesCells()
		{
			Open("list-news", "Quiz night");
			try
			{
				// Renames news1, deletes news2 (a null body) and adds news4 with SortOrder 2, so
				// one refresh covers an update, a removal and an addition.
				AppHost.Backend.SetNode("list-news1", "{\"ID\":\"list-news1\",\"Type\":\"Node.FormControls.Label\",\"Name\":\"Oat milk is back\",\"ParentID\":\"list-news\",\"SortOrder\":1,\"Tags\":{}}");
				AppHost.Backend.SetNode("list-news2", null);
				AppHost.Backend.SetNode("list-news4", "{\"ID\":\"list-news4\",\"Type\":\"Node\",\"Name\":\"Open mic\",\"ParentID\":\"list-news\",\"SortOrder\":2,\"Tags\":{}}");

				Device.Refresh();
				// The wait needs both the new cell to appear and the removed cell to go.
				Assert.True(Device.Until(() => AppHost.Find("Open mic") != null && AppHost.Find("Closed on Sunday") == null), Screen.Dump());
				var screen = Screen.Dump();
				// The order follows SortOrder: the renamed cell at 1, the new one at 2, then the
				// cells that were already there.
				AssertInOrder(screen, "\"Oat milk is back\"", "\"Open mic\"", "\"Quiz night\"", "\"Cakes from 3 pounds\"");
				Assert.DoesNotContain("New oat milk", screen);
				Assert.Empty(Device.Errors);
			}
			finally
			{
				// Restores news1 and news2 and removes news4, leaving the page as the other tests
				// expect it.
				AppHost.Backend.SetNode("list-news1", "{\"ID\":\"list-news1\",\"Type\":\"Node.FormControls.Label\",\"Name\":\"New oat milk\",\"ParentID\":\"list-news\",\"SortOrder\":1,\"Tags\":{}}");
				AppHost.Backend.SetNode("list-news2", "{\"ID\":\"list-news2\",\"Type\":\"Node.FormControls.Label\",\"Name\":\"Closed on Sunday\",\"ParentID\":\"list-news\",\"SortOrder\":2,\"Tags\":{}}");
				AppHost.Backend.SetNode("list-news4", null);
			}
		}

		// A refresh shows the image at its node's new size; a node with no stored width shows it
		// at the image's own.
		[Fact]
		public void ImageCellFollowsItsNodesSizeOnRefresh()
		{
			Open("list", "Tap the picture for opening hours");
			var photo = AppHost.Backend.Store.Find("list-photo").ToString();
			try
			{
				// SizeX 16 and SizeY 12 give a height of 1080 × 12 / 16 = 810. With SizeX 0 the
				// SizeY of 8 is not used, and the image shows at 1080 high.
				foreach (var (sizeX, sizeY, shown) in new[] { (16, 12, 810), (0, 8, 1080) })
				{
					var changed = JObject.Parse(photo);
					changed["SizeX"] = sizeX;
					changed["SizeY"] = sizeY;
					AppHost.Backend.SetNode("list-photo", changed.ToString());
					Device.Refresh();
					// Each pass refreshes and waits for the dump to show the new height.
					Assert.True(Device.Until(() => Screen.Dump().Contains("bitmap 1080x" + shown)), Screen.Dump());
				}
				Assert.Empty(Device.Errors);
			}
			finally
			{
				AppHost.Backend.SetNode("list-photo", photo);
			}
		}

		[Fact]
		public void DrawerShowsTheDrawerNodesChildrenAndItsCellsWork()
		{
			Open("list", "Call us");
			Assert.Null(AppHost.Find("Say hello"));

			// Opens the drawer through Device.Invoke; its cells then appear under drawer_list.
			Device.Invoke(() => Current.mainDrawerLayout.OpenDrawer(Current.drawerList));
			AssertInOrder(Screen.Dump(), "#drawer_list", "\"Opening times\"", "\"Say hello\"");
			AppHost.Tap("Opening times");
			// The drawer's first cell opens the news page, titled "Cafe news".
			Assert.True(Device.Until(() => Current.Title == "Cafe news" && AppHost.Find("Quiz night") != null));
		}

		[Theory]
		[InlineData(false, null, "Your location cannot be established. Please turn on location services.")]
		[InlineData(true, "http://maps.google.com/maps?saddr=51.5,-0.12&daddr=51.5007,-0.1246", null)]
		public void DirectionsOpenTheRouteOrOfferLocationSettings(bool hasFix, string opened, string dialog)
		{
			Open("list", "Directions");
			// Without a last location the tap should give the location-services dialog instead of
			// a route.
			if (hasFix)
				Device.LastLocation = new Android.Locations.Location("gps") { Latitude = 51.5, Longitude = -0.12 };
			// On a device whose culture writes a decimal comma.
			var culture = Device.Invoke(() => System.Globalization.CultureInfo.CurrentCulture);
			// Under fr-FR the decimals must still be written with points, as the expected route
			// shows. The culture is restored in finally before the assertions.
			Device.Invoke(() => System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fr-FR"));
			try
			{
				AppHost.Tap("Directions");
				Device.WaitIdle();
			}
			finally
			{
				Device.Invoke(() => System.Globalization.CultureInfo.CurrentCulture = culture);
			}
			// SingleOrDefault yields null when nothing was opened, so each case also proves the
			// other outcome did not happen.
			Assert.Equal(opened, Device.OpenedIntents.Select(i => i.Data.ToString()).SingleOrDefault());
			Assert.Equal(dialog, Device.Dialogs.Select(d => d.Message).SingleOrDefault());
		}

		[Fact]
		public void HideScriptsHideCellsOnATicketPage()
		{
			var screen = Open("list-ticket", "Ask for a refill");
			Assert.Contains("One tasting flight", screen);
			// Cells whose hide script hides them leave no text on the page.
			Assert.DoesNotContain("Hidden as", screen);
		}

		[Theory]
		[InlineData("hybrid", null, null, "visible")]
		[InlineData("hybrid", "1", null, "hidden")]
		[InlineData("child", null, "0", "visible")]
		[InlineData("child", null, null, "hidden")]
		[InlineData("parent", null, "1", "")]
		public void CollapseSetsSortNodesIntoVisibleAndHiddenLists(string type, string invert, string defaultState, string expected)
		{
			// Every case puts node "a" in set "s"; only the type, InvertState and DefaultState
			// change.
			var tags = new JObject { ["Style.Cell.Collapse.SetID"] = "s", ["Style.Cell.Collapse.Type"] = type };
			if (invert != null)
				tags["Style.Cell.Collapse.InvertState"] = invert;
			if (defaultState != null)
				tags["Style.Cell.Collapse.DefaultState"] = defaultState;
			var list = new CoreListFragment();
			// The untagged "plain" node goes into neither list, since every expected count is at
			// most one.
			list.ProcessCollapseSets(new List<INode> { N("a", "Node", tags.ToString()), N("plain") });

			// Reads the private lists by reflection, so renaming these fields breaks the test.
			Func<string, int> count = name => ((System.Collections.ICollection)typeof(CoreListFragment).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list)).Count;
			// A hybrid node is visible by default and InvertState 1 hides it. A child node is
			// visible only with DefaultState 0. A parent node goes into neither list.
			Assert.Equal(expected == "visible" ? 1 : 0, count("listDefaultVisibleItems"));
			Assert.Equal(expected == "hidden" ? 1 : 0, count("listDefaultHiddenItems"));
		}

		[Theory]
		[InlineData("30% 70%", "a|b")]
		[InlineData("50% 50% 50% 50%", "a|b;c|d")]
		[InlineData("60% 60% 40%", "a|b|c")]
		[InlineData("100% 25% 75% 100%", "b|c")]
		[InlineData("x% 40% 60%", "a|b|c")]
		public void RowsCloseWhenWidthsReachExactly100(string widths, string rows)
		{
			// Cells are named a, b, c… by position, each tagged with its width.
			var cells = widths.Split(' ').Select((w, i) => (Browser_Base_Fragment)Browser_Node_Fragment.newInstance(N(((char)('a' + i)).ToString(), "Node", "{\"Style.Cell.Width\":\"" + w + "\"}"), "t")).ToList();
			int count = cells.Count;
			var result = new CoreListFragment().ProcessAdjacentViewsIntoRows(cells);
			// The returned list begins with the input cells; the row cells follow, each with ID
			// "Row_" plus its members' IDs joined by "|". Traced: 30 + 70 reaches 100 and closes a
			// row. 60 + 60 passes 100 without closing, so c joins a and b. The 100% cells make no
			// row entry, and only 25 + 75 does. With "x%" the three cells still form one row.
			Assert.Equal(rows.Split(';').Select(r => "Row_" + r), result.Skip(count).Select(f => f.node.ID));
		}

		[Theory]
		[InlineData(0, 0, "n0 n1 n2 n3 n4")]
		[InlineData(5, 7, "n6 n7 n8 n9 n10 n11")]
		[InlineData(12, 0, "n13 n14")]
		public void PagesRunFromAfterTheirBreakToTheNextBreak(int startIndex, int pageCount, string names)
		{
			// Fifteen nodes n0 to n14, with page breaks on n5 and n12.
			var nodes = Enumerable.Range(0, 15).Select(i => N("n" + i, "Node", i == 5 || i == 12 ? "{\"Navigation.Paging.Break\":\"1\"}" : "{}")).ToList();
			var cells = new CoreListFragment().ReturnChildNodeDataViews(nodes, startIndex, pageCount);
			// From 0 the page stops before n5. From 5 with 7 it runs n6 to n11. From 12 it runs to
			// the end. The break nodes are never returned.
			Assert.Equal(names, string.Join(" ", cells.Select(f => f.node.ID)));
		}
	}
}
