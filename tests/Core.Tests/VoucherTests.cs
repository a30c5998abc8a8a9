/*
 * Checks vouchers on the simulated device. Tests boot the app host, open the tickets page or a
 * voucher page, and tap and answer dialogs. They then check the page's voucherStatus, its views,
 * the Node.Voucher stored in app.NodeStore and barcode images decoded back with ZXing. Some tests
 * change a stored voucher through Store and open the page again so its status is worked out anew.
 * The StatusRules, watermark and barcode theories call ABS_Browser_Activity.StatusOf and Utilities
 * directly with fixed inputs. Backend nodes that tests change are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using AndroidHost;
using Newtonsoft.Json.Linq;
using Xunit;
using Status = Core.ABS_Browser_Activity.VoucherStatus;

namespace Core.Tests
{
	/// <summary>
	/// Vouchers from stubs/Server/content/vouchers.json: the tickets page and the voucher pages.
	/// </summary>
	public class VoucherTests
	{
		static ABS_Browser_Activity Page => (ABS_Browser_Activity)Device.CurrentActivity;

		static void Show(string idOrText, int timeoutMs = 15000)
		{
			// The failure message names what was awaited and adds the screen dump; WaitIdle lets
			// the work the view started finish.
			Assert.True(Device.Until(() => AppHost.Find(idOrText) != null, timeoutMs), idOrText + " not on\n" + Screen.Dump());
			Device.WaitIdle();
		}

		static void Open(string nodeID, string idOrText)
		{
			Device.StartActivity("ABS_Browser_Activity", new Dictionary<string, string> { { "NodeID", nodeID } });
			Show(idOrText);
		}

		static CoreApplication OpenTickets(Action<CoreApplication> before = null)
		{
			var app = AppHost.Boot();
			// Runs after Boot but before the tickets page is built, so data it saves, such as a
			// wallet card, shows on that page.
			before?.Invoke(app);
			Show("My tickets");
			AppHost.Tap("My tickets");
			Show("All my tickets");
			return app;
		}

		/// <summary>
		/// The cast fails for a node that is not a voucher.
		/// </summary>
		static Node.Voucher Stored(CoreApplication app, string id) => (Node.Voucher)app.NodeStore.NodeWithID(id);

		/// <summary>
		/// Read, change, write back; a page already open keeps its old view, so callers open the
		/// page again.
		/// </summary>
		static void Store(CoreApplication app, string id, Action<Node.Voucher> change)
		{
			var voucher = Stored(app, id);
			change(voucher);
			app.NodeStore.Update(voucher);
		}

		static Android.App.Dialog PressInDialog(string title, string button)
		{
			Assert.True(Device.Until(() => Device.Dialogs.Any(d => d.Title == title)), Screen.Dump());
			// Presses the most recent dialog, so the dialog with the awaited title must be the
			// last one shown.
			var dialog = Device.Dialogs.Last();
			Device.PressDialogButton(dialog, button);
			Device.WaitIdle();
			return dialog;
		}

		static string Text(string id) => ((TextView)AppHost.Find(id)).Text;

		static string Decode(Bitmap bitmap)
		{
			var pixels = new int[bitmap.Width * bitmap.Height];
			bitmap.GetPixels(pixels, 0, bitmap.Width, 0, 0, bitmap.Width, bitmap.Height);
			// GetPixels gives ARGB ints. The byte cast keeps the lowest byte, blue, as the grey
			// level, which is enough for black and white bars.
			var source = new ZXing.RGBLuminanceSource(pixels.Select(p => (byte)p).ToArray(), bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
			// Null when ZXing finds no code.
			return new ZXing.BarcodeReaderGeneric().Decode(source)?.Text;
		}

		static string ShownCode() => Decode(((BitmapDrawable)((ImageView)AppHost.Find("imgVoucherCode")).Drawable).Bitmap);

		static string[] Watermarks(int resolution, string seed, FlashType type) =>
			new[] { 0, -2 }.Select(s => Utilities.GenerateWatermark(null, DateTime.UtcNow.AddSeconds(s), resolution, seed, type).Item1).ToArray();

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void TicketsPageShowsOneCellSetPerVoucherAndWalletCard(bool savedCard)
		{
			// JObject.Parse accepts single-quoted JSON; the card is saved before the page is
			// built.
			OpenTickets(app => { if (savedCard) app.SecureWalletItemRepository.Save(JObject.Parse("{'type':'CreditDebitCard','name':'Visa 1111','data':{'expires':'2030-01-31'}}")); });
			// Texts are sorted, so these checks ignore order; order is checked separately below.
			List<string> Texts(string id) => Device.FindAll(id).Select(v => ((TextView)v).Text).OrderBy(t => t).ToList();

			Assert.Equal(new[] { "All my tickets", "Day rover", "Early bird offer (expired)", "Free coffee", "January pass (expired)", "Season ticket (active)" }, Texts("txtNodeName"));
			Assert.Equal(new[] { "Ready to activate, valid 15 minutes", "Ready to activate, valid 60 minutes" }, Texts("txtNodeDesc"));
			Assert.Equal(new[] { "Ask at the counter to move a ticket to this phone", savedCard ? "Pay with Visa 1111" : "No saved cards" }, Texts("txtBrowserLabel"));
			Assert.Empty(Device.Errors);

			// The transfer and card cells stand where their iterators stand, also after a refresh.
			for (int refresh = 0; refresh < 2; refresh++)
			{
				// The first pass checks the order before any refresh and the second after one; the
				// last refresh is only waited for.
				AppHost.AssertInOrder(Screen.Dump(), "Free coffee", "Season ticket (active)", "January pass (expired)", "Ask at the counter", savedCard ? "Pay with Visa" : "No saved cards", "All my tickets");
				Device.Refresh();
				Assert.True(Device.Until(() => !((Android.Support.V4.Widget.SwipeRefreshLayout)AppHost.Find("SwipeRefreshLayout")).Refreshing));
				Show("All my tickets");
			}
		}

		[Theory]
		[InlineData("1", 1)]
		[InlineData("0", 0)]
		[InlineData("many", 2)]
		public void IterationMaxCountLimitsTheCopies(string maxCount, int copies)
		{
			var app = OpenTickets();
			var iterator = app.NodeStore.NodeWithID("it-available");
			// "1" gives one copy and "0" none; "many" gives two, both ready vouchers.
			iterator.Tags["Iteration.MaxCount"] = maxCount;
			app.NodeStore.Update(iterator);

			// The page is opened again so the changed iterator is used.
			Open("tickets", "All my tickets");
			// Copies have IDs starting "tpl-available|"; Distinct counts each copy once.
			var ids = Page.SupportFragmentManager.FindFragmentByTag("list").ChildFragmentManager.Fragments.OfType<Browser_Base_Fragment>().Select(f => f.node.ID).Where(id => id.StartsWith("tpl-available|")).ToList();
			Assert.Equal(copies, ids.Distinct().Count());
			Assert.Equal(copies, Device.FindAll("txtNodeDesc").Count(v => ((TextView)v).Text.StartsWith("Ready")));
		}

		[Fact]
		public void ActivatingAVoucherShowsCountdownBarcodeAndPassAndMovesItToActive()
		{
			var app = OpenTickets();
			AppHost.Tap("Day rover");
			Show("btnActivateNow");
			Assert.Equal(Status.available, Page.voucherStatus);

			AppHost.Tap("btnActivateNow");
			// Cancel leaves the voucher available and unactivated; Activated stays at
			// DateTime.MinValue.
			Assert.Equal("Are you sure?", PressInDialog("Activate now", "Cancel").Message);
			Assert.Equal(Status.available, Page.voucherStatus);
			Assert.Equal(DateTime.MinValue, Stored(app, "v-day").Activated);

			AppHost.Tap("btnActivateNow");
			PressInDialog("Activate now", "OK");
			Show("tvCountdownSeconds");
			Assert.Equal(Status.active, Page.voucherStatus);
			Assert.Null(AppHost.Find("btnActivateNow"));
			// The 60-minute voucher shows 59 once seconds have passed since activation.
			Assert.Equal("59", Text("tvCountdownMinutes"));
			Assert.Equal("GAL-DAY-1001", ShownCode());
			// Brightness 1 is full screen brightness while the code is shown.
			Assert.Equal(1f, Page.Window.Attributes.ScreenBrightness);
			Assert.Contains(Text("text_ticket_code"), Watermarks(30, "day-rover", FlashType.TwoTone));
			Assert.Null(AppHost.Find("layout_expired"));
			var stored = Stored(app, "v-day");
			// Equal bounds demand an expiry of exactly 60 minutes after activation.
			Assert.InRange(stored.Expiry - stored.Activated, TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(60));

			Device.Back();
			Show("Day rover (active)");
			// Back on the tickets page, the voucher shows as active and its ready cell is gone.
			Assert.Null(AppHost.Find("Ready to activate, valid 60 minutes"));
			Assert.Empty(Device.Errors);
		}

		[Theory]
		[InlineData("OK")]
		[InlineData("Cancel")]
		public void ActivationScriptConfirmsScansAndActivates(string answer)
		{
			var app = AppHost.Boot();
			Open("v-coffee", "btnActivateNow");
			AppHost.Tap("btnActivateNow");
			// The activation script asks its own question; Cancel must stop before any scan
			// prompt.
			PressInDialog("Are you sure?", answer);
			if (answer == "Cancel")
			{
				Assert.Null(Device.PendingScanPrompt);
				Assert.Equal(Status.available, Page.voucherStatus);
				return;
			}
			Assert.True(Device.Until(() => Device.PendingScanPrompt == "Scan the code at the till"));
			// Answering the script's scan prompt lets the activation go on.
			Device.AnswerScan("TILL-7");
			Show("tvCountdownSeconds");
			Assert.Equal(Status.active, Page.voucherStatus);
			// A 15-minute voucher shows 14 once it is running.
			Assert.Equal("14", Text("tvCountdownMinutes"));
			Assert.Equal("GAL-COFFEE-7", ShownCode());
			Assert.NotEqual(DateTime.MinValue, Stored(app, "v-coffee").Activated);
		}

		[Fact]
		public void TimeoutPassedBeforeConfirmingExpiresTheVoucher()
		{
			var app = AppHost.Boot();
			Open("v-day", "btnActivateNow");
			AppHost.Tap("btnActivateNow");
			Assert.True(Device.Until(() => Device.Dialogs.Any(d => d.Title == "Activate now")));
			// The timeout passes while the dialog is open.
			var timeout = DateTime.UtcNow.AddMinutes(-1).ToString("u");
			Page.SupportFragmentManager.FindFragmentByTag("list").ChildFragmentManager.Fragments.OfType<NodeVoucherActivatorFragment>().Single().voucherNode.Tags["Ticket.Timeout"] = timeout;
			PressInDialog("Activate now", "OK");
			Assert.True(Device.Until(() => Device.Dialogs.Any(d => d.Title == "Sorry" && d.Message == "This voucher has expired.")));
			Assert.Equal(Status.expired, Page.voucherStatus);
			Assert.Equal(DateTime.MinValue, Stored(app, "v-day").Activated);
			// The stored expiry becomes the timeout, and the voucher is still unactivated.
			Assert.Equal(timeout.ToUTCDateTime(), Stored(app, "v-day").Expiry.ToUniversalTime());
			PressInDialog("Sorry", "OK");
			// Dismissing the sorry dialog closes the voucher page, leaving only the first
			// activity.
			Assert.True(Device.Until(() => Device.Activities.Count == 1));
		}

		[Fact]
		public void CountdownExpiresThePageAtZero()
		{
			var app = AppHost.Boot();
			Open("v-day", "btnActivateNow");
			// Activated 59 minutes ago and ending in 1.5 s. Opening again starts the countdown on
			// these times.
			Store(app, "v-day", v => { v.Activated = DateTime.UtcNow.AddMinutes(-59); v.Expiry = DateTime.UtcNow.AddSeconds(1.5); });
			Open("v-day", "tvCountdownSeconds");
			Assert.Equal(Status.active, Page.voucherStatus);

			// Waits up to 5 s for the countdown to reach zero and switch the page to expired.
			Show("layoutExpired", 5000);
			Assert.Equal(Status.expired, Page.voucherStatus);
			Assert.Null(AppHost.Find("tvCountdownSeconds"));
			Assert.NotNull(AppHost.Find("layout_expired"));
		}

		[Theory]
		[InlineData("v-old", "Expired Sat 31 Jan 2026 at ")]
		[InlineData("v-late", "Expired Thu 1 Jan 2026 at ")]
		public void VoucherPastItsExpiryOrTimeoutShowsExpired(string id, string text)
		{
			AppHost.Boot();
			Open(id, "layoutExpired");
			Assert.Equal(Status.expired, Page.voucherStatus);
			// Only the start is compared, leaving out the time.
			Assert.StartsWith(text, Text("txtExpiredAR"));
			Assert.Null(AppHost.Find("btnActivateNow"));
			Assert.Null(AppHost.Find("layoutVoucherImageHost"));
		}

		[Fact]
		public void ClockPutBackExpiresAnActiveVoucherForGood()
		{
			var app = AppHost.Boot();
			Open("v-season", "imgVoucherCode");
			// An activation an hour in the future looks like a clock put back.
			Store(app, "v-season", v => v.Activated = DateTime.UtcNow.AddHours(1));
			Open("v-season", "layoutExpired");

			Assert.Equal(Status.expired, Page.voucherStatus);
			Assert.Contains("v-season", app.VouchersTimeTampered);
			// ForceExpired is stored, so the voucher stays expired whatever the clock says later.
			Assert.True(Stored(app, "v-season").ForceExpired);
			Device.Refresh();
			Show("Expired: the device clock was changed");
		}

		[Fact]
		public void PassPhotoOpensFullSize()
		{
			AppHost.Boot();
			Open("v-season", "img_browser_ticket_photo_id");
			AppHost.Tap("img_browser_ticket_photo_id");
			Assert.True(Device.Until(() => Device.CurrentActivity is ImageActivity));
			Show("imgFull");
			var photo = ((BitmapDrawable)((ImageView)AppHost.Find("imgFull")).Drawable).Bitmap;
			Assert.Equal((1080, 1080), (photo.Width, photo.Height));
		}

		public static IEnumerable<object[]> Statuses()
		{
			// forced, minutes since activation, minutes to expiry, timeout tag, minutes to timeout, status
			yield return new object[] { false, null, null, null, 0, Status.available };
			// ForceExpired wins even with no times set.
			yield return new object[] { true, null, null, null, 0, Status.expired };
			yield return new object[] { false, 5, 55, null, 0, Status.active };
			yield return new object[] { false, 5, -1, null, 0, Status.expired };
			// An activation five minutes in the future counts as expired.
			yield return new object[] { false, -5, 55, null, 0, Status.expired };
			yield return new object[] { false, null, null, "Ticket.Timeout", -1, Status.expired };
			// The timeout is read under either tag spelling.
			yield return new object[] { false, null, null, "Ticket_Timeout", -1, Status.expired };
			yield return new object[] { false, null, null, "Ticket.Timeout", 10, Status.available };
			// A past timeout does not expire a voucher that is already active.
			yield return new object[] { false, 5, 55, "Ticket.Timeout", -1, Status.active };
		}

		[Theory]
		[MemberData(nameof(Statuses))]
		public void StatusRules(bool forced, int? activatedAgo, int? expiresIn, string timeoutTag, int timeoutIn, Status status)
		{
			// One now is used both to build the voucher and for StatusOf, so the clock moving does
			// not change the result.
			var now = DateTime.UtcNow;
			var voucher = new Node.Voucher { ForceExpired = forced };
			if (activatedAgo != null)
				voucher.Activated = now.AddMinutes(-activatedAgo.Value);
			if (expiresIn != null)
				voucher.Expiry = now.AddMinutes(expiresIn.Value);
			if (timeoutTag != null)
				voucher.Tags[timeoutTag] = now.AddMinutes(timeoutIn).ToString("u");
			Assert.Equal(status, ABS_Browser_Activity.StatusOf(voucher, now));
		}

		[Theory]
		[InlineData(FlashType.Basic, @"^[A-Z]+$", @"^[0-9A-F]{6}$")]
		[InlineData(FlashType.TwoTone, @"^[A-Z]+$", @"^(brownblue|orangegreen|redgray|yellowpurple)$")]
		[InlineData(FlashType.MidelixNumeric, @"^[0-9]{4}$", @"^(brownblue|orangegreen|redgray|yellowpurple)$")]
		public void WatermarkIsFixedWithinItsSlotAndChangesAcrossSlots(FlashType type, string word, string colour)
		{
			var start = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
			// A fixed start on a slot boundary; 29 s later is still the same 30 s slot, so the
			// whole tuple must match.
			var first = Utilities.GenerateWatermark(null, start, 30, "seed", type);
			Assert.Equal(first, Utilities.GenerateWatermark(null, start.AddSeconds(29), 30, "seed", type));
			Assert.Matches(word, first.Item1);
			Assert.Matches(colour, first.Item2);
			// Only some of the next five slots must differ, as a word may repeat.
			Assert.Contains(Enumerable.Range(1, 5), i => !Utilities.GenerateWatermark(null, start.AddSeconds(30 * i), 30, "seed", type).Equals(first));
			// A different seed gives a different watermark in the same slot.
			Assert.NotEqual(first, Utilities.GenerateWatermark(null, start, 30, "other", type));
		}

		[Theory]
		[InlineData(null, "GAL-DAY-1001", true)]
		[InlineData("CODE_128", "GAL-DAY-1001", true)]
		[InlineData("EAN_13", "GAL-DAY-1001", false)]
		public void BarcodeCarriesTheCodeInTheNodesFormat(string format, string code, bool drawn)
		{
			var node = new Node.Voucher.BarCode();
			if (format != null)
				node.Tags["Style.Barcode.Format"] = format;
			// With no format tag the code is still drawn and decodes to the same text.
			var bitmap = Utilities.GenerateBarCodeBitmap(node, code, 600);
			// EAN-13 carries digits only, so a code with letters gives no bitmap.
			Assert.Equal(drawn, bitmap != null);
			if (drawn)
				Assert.Equal(code, Decode(bitmap));
		}

		// The season ticket's code is 1.5 in wide: 720 px at 480 dpi, also where the language
		// chosen writes a decimal comma.
		[Fact]
		public void BarcodeOfAPhysicalSizeIsThatWideInACommaDecimalLanguage()
		{
			// Boots in French so the app switches the culture; LanguageSupport is turned on before
			// any page opens.
			Device.Boot(typeof(CoreApplication).Assembly, AppHost.NewDataDir(), new Dictionary<string, string> { { "HostRoot", AppHost.Backend.Root }, { "Language", "fr" }, { "Locale", "FR" } });
			((CoreApplication)Device.App).LanguageSupport = true;
			var culture = Device.Invoke(() => System.Globalization.CultureInfo.CurrentCulture);
			try
			{
				Open("v-season", "imgVoucherCode");
				Assert.Equal("fr-FR", Device.Invoke(() => System.Globalization.CultureInfo.CurrentCulture.Name));
				// 1.5 in × 480 dpi = 720 px, so the 1.5 must still parse under a decimal comma.
				Assert.Equal(720, ((BitmapDrawable)((ImageView)AppHost.Find("imgVoucherCode")).Drawable).Bitmap.Width);
				Assert.Equal("GAL-SEASON-42", ShownCode());
			}
			finally
			{
				// Puts the culture back for later tests, even on failure.
				Device.Invoke(() => System.Globalization.CultureInfo.CurrentCulture = culture);
			}
		}

		[Fact]
		public void BarcodeScriptThatFailsShowsTheErrorDialog()
		{
			var code = AppHost.Backend.Store.Find("v-season-code").ToString();
			try
			{
				var broken = JObject.Parse(code);
				// An incomplete expression makes the code script fail.
				broken["Logic"] = "'GAL-' +";
				AppHost.Backend.SetNode("v-season-code", broken.ToString());
				// Boots after the change, so the app loads the broken node.
				AppHost.Boot();
				Open("v-season", "imgVoucherCode");
				Assert.True(Device.Until(() => Device.Dialogs.Any(d => d.Title == "Sorry" && d.Message == "The voucher code could not be created")), Screen.Dump());
				// The failure is shown as a dialog and leaves no device error.
				Assert.Empty(Device.Errors);
			}
			finally
			{
				AppHost.Backend.SetNode("v-season-code", code);
			}
		}

		// An active voucher's flash pass is valid, not expired.
		[Fact]
		public void FlashPassOfAnActiveVoucherIsAnimated()
		{
			AppHost.Boot();
			Open("v-season", "imgVoucherCode");
			Assert.Equal(Status.active, Page.voucherStatus);
			Assert.NotNull(AppHost.Find("layout_animated"));
			Assert.Null(AppHost.Find("layout_expired"));
			// The season pass uses 60 s slots, seed "season" and the Basic flash.
			Assert.Contains(Text("text_ticket_code"), Watermarks(60, "season", FlashType.Basic));
			Assert.Empty(Device.Errors);
		}
	}
}
