using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AndroidHost;
using Android.Widget;
using Xunit;

namespace Core.Tests
{
	public class BasketTests
	{
		// The latte page: Size (one only), Syrup (up to 2), Topping (1 to 2); 8 check boxes.
		static CoreApplication OpenLatte()
		{
			// Boot gives each call a new data folder, so every test starts with no buckets or
			// saved settings from an earlier one.
			var app = AppHost.Boot();
			Device.StartActivity("ABS_Browser_Activity", new Dictionary<string, string> { { "NodeID", "latte" } });
			// Taps before the page has rendered would find no check boxes, so this waits until the
			// add button's text is on screen.
			AppHost.ScreenWith("Add to basket");
			return app;
		}

		static void TapOption(int index)
		{
			// Indexes run over all option boxes in screen order: 0–1 are Size, 2–4 Syrup and 5–7
			// Topping. So "1 1" taps the second size box twice and leaves "01000100".
			Device.Tap(Device.FindAll("chkOption")[index]);
			// Waiting for idle lets the tap's handling finish, so the group's choice rule has been
			// applied before Ticks or another tap reads the boxes.
			Device.WaitIdle();
		}

		static string Ticks()
		{
			// "10000100" means only boxes 0 and 5 are ticked: the first size and the first
			// topping.
			return string.Concat(Device.FindAll("chkOption").Select(c => ((CheckBox)c).Checked ? "1" : "0"));
		}

		static string Bar()
		{
			Device.WaitIdle();
			// Each label's text is followed by " [disabled]" when it is disabled, e.g. "£0.00 0
			// item(s) Complete [disabled]" before anything is added.
			return string.Join(" ", new[] { "txtValue", "lblCount", "btnPurchase" }.Select(id => (TextView)AppHost.Find("customBucketBar_" + id)).Select(t => t.Text + (t.Enabled ? "" : " [disabled]")));
		}

		[Fact]
		public void ProductPageShowsFromPriceAndItsOptionGroupsWithStartingTicks()
		{
			OpenLatte();
			var screen = Screen.Dump();
			Assert.Contains("\"From £2.50\"", screen);
			Assert.Contains("Size -  (only one option)", screen);
			Assert.Contains("Syrup -  (up to 2)", screen);
			Assert.Contains("Topping -  (1 to 2)", screen);
			Assert.Contains("\"Large (£0.60)\"", screen);
			// A size and a topping are ticked from the start; Topping's minimum of one needs a
			// tick before any tap.
			Assert.Equal("10000100", Ticks());
		}

		[Fact]
		public void WithRelativePricesSuppressedOptionsShowTheProductsPriceAdded()
		{
			var app = AppHost.Boot();
			// The flag is set on the device's UI thread before the page starts, so the option
			// labels are built with it: Large then shows 2.50 + 0.60 = £3.10 instead of £0.60.
			Device.Invoke(() => app.SuppressRelativePriceDisplay = true);
			Device.StartActivity("ABS_Browser_Activity", new Dictionary<string, string> { { "NodeID", "latte" } });
			Assert.Contains("\"Large (£3.10)\"", AppHost.ScreenWith("Large ("));
		}

		[Theory]
		[InlineData("1 1", "01000100")] // one only: the tapped box replaces the other and stays ticked
		[InlineData("2 3 4", "10110100")] // up to 2: a third tick is refused
		[InlineData("2 2", "10000100")] // up to 2: a tick can be taken back
		[InlineData("5", "10000100")] // 1 to 2: the last tick stays
		[InlineData("6 7", "10000110")] // 1 to 2: a third tick is refused
		[InlineData("6 5", "10000010")] // 1 to 2: above the minimum a tick can be taken back
		public void OptionTapsKeepTheGroupsChoiceRule(string taps, string ticks)
		{
			OpenLatte();
			// Taps are applied in order, so the result shows how the later tap meets the earlier
			// one, e.g. "6 5" ticks a second topping and then untick the first.
			foreach (var tap in taps.Split(' '))
				TapOption(int.Parse(tap));
			Assert.Equal(ticks, Ticks());
		}

		[Fact]
		public void AddToBasketPutsTheProductWithItsTickedOptionsInThePagesBucket()
		{
			var app = OpenLatte();
			// Box 1 (Large) replaces the default size, and box 2 adds a syrup; the default topping
			// at box 5 stays, which is why three options are expected.
			TapOption(1);
			TapOption(2);
			AppHost.Tap("Add to basket");
			// The total is 2.50 + 0.60 + the syrup's price; the Complete test shows that latte,
			// Large and the default topping come to 3.10, so the syrup accounts for 0.40.
			Assert.Equal("£3.50 1 item(s) Complete", Bar());
			var bucket = Assert.Single(app.Buckets);
			Assert.Equal("Cafe order", bucket.Name);
			var item = Assert.Single(bucket.Items);
			Assert.Equal("latte", item.Node.ID);
			Assert.Equal(new[] { "size-large", "syrup-vanilla", "topping-cocoa" }, item.Options.Select(o => o.ID));
		}

		[Fact]
		public void BucketBarStartsDisabledAndCountsTwoProducts()
		{
			AppHost.Boot();
			AppHost.ScreenWith("Order coffee");
			AppHost.Tap("Order coffee");
			AppHost.ScreenWith("Flat white");
			// With nothing added, the value is zero and the purchase button is disabled.
			Assert.Equal("£0.00 0 item(s) Complete [disabled]", Bar());
			foreach (var product in new[] { "Latte", "Flat white" })
			{
				AppHost.Tap(product);
				AppHost.ScreenWith("Add to basket");
				AppHost.Tap("Add to basket");
				Device.WaitIdle();
				// Going back closes the product page; waiting until two activities remain makes
				// sure the list page is on top before the next product is tapped.
				Device.Back();
				Device.Until(() => Device.Activities.Count == 2);
			}
			// Both products with their starting options: 2.50 for the latte and 2.80 for the flat
			// white make £5.30.
			Assert.Equal("£5.30 2 item(s) Complete", Bar());
		}

		[Fact]
		public void CompleteSendsTheBucketAndOpensTheServersOrderWithPaymentDue()
		{
			OpenLatte();
			TapOption(1);
			AppHost.Tap("Add to basket");
			Device.WaitIdle();
			AppHost.Tap("Complete");
			var screen = AppHost.ScreenWith("Payment due");
			// Only Large was tapped, so the line carries the latte, Large and the default topping:
			// 2.50 + 0.60 = 3.10.
			Assert.Contains("\"Latte + Large + Cocoa: 3.10\"", screen);
			Assert.Contains("\"Total: 3.10\"", screen);
			Assert.Empty(Device.Errors);
		}

		[Fact]
		public void DisabledSubmissionShowsTheDisabledBarAndItsReason()
		{
			var app = AppHost.Boot();
			AppHost.ScreenWith("Order coffee");
			Device.WaitIdle();
			// The flag is set once the launch page is idle and before the coffee page opens, so
			// that page's bucket bar is built in its disabled form.
			app.DisableBucketSubmission = "Orders open at 8am";
			AppHost.Tap("Order coffee");
			AppHost.ScreenWith("Your basket is not enabled");
			// When submission is disabled, the purchase button is missing altogether rather than
			// shown disabled.
			Assert.Null(AppHost.Find("customBucketBar_btnPurchase"));
			AppHost.Tap("Tap for info");
			Device.Until(() => Device.Dialogs.Any());
			Assert.Equal("Orders open at 8am", Device.Dialogs.Last().Message);
		}

		[Fact]
		public void TotalAndXmlCarryEachItemWithItsOptionsInTheInvariantCulture()
		{
			var culture = CultureInfo.CurrentCulture;
			// fr-FR writes decimals with a comma, so the points the XML must carry show that
			// prices are written in the invariant culture.
			CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
			try
			{
				var latte = new Node.Orderable.Purchaseable { ID = "latte", Name = "Latte", Price = 2.5 };
				var large = new Node.Orderable.Purchaseable { ID = "size-large", Name = "Large", Price = 0.6 };
				var flatWhite = new Node.Orderable.Purchaseable { ID = "flatwhite", Name = "Flat white", Price = 2.8 };
				var bucket = new Bucket("Cafe order", "cafe");
				bucket.Add(latte, new[] { large });
				bucket.Add(flatWhite, new INode[0]);
				bucket.Add(flatWhite, new INode[0]);

				// Each Add is one item even for the same product, and options do not add to the
				// count.
				Assert.Equal(3, bucket.Count());
				// 2.5 + 0.6 + 2.8 + 2.8 = 8.7, compared to six decimal places because doubles do
				// not add exactly.
				Assert.Equal(8.7, bucket.TotalValue(), 6);
				Assert.Equal("<Bucket ID=\"cafe\" Name=\"Cafe order\"><Item NodeID=\"latte\" Name=\"Latte\" Price=\"2.50\"><Option NodeID=\"size-large\" Name=\"Large\" Price=\"0.60\" /></Item>"
					+ "<Item NodeID=\"flatwhite\" Name=\"Flat white\" Price=\"2.80\" /><Item NodeID=\"flatwhite\" Name=\"Flat white\" Price=\"2.80\" /></Bucket>", bucket.ToXml());
			}
			finally
			{
				// The culture is restored even when an assertion fails; tests in this assembly run
				// one at a time, so later tests would otherwise run under fr-FR.
				CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
