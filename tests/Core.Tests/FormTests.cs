/*
 * Drives the order form on the simulated device. Most tests go through OpenForm, which boots,
 * waits for the brand root and taps into the form; they then work one cell's view and use Send,
 * which taps a button and returns the Echo reply page's label lines through Reply. Several tests
 * leave the form by a button or the reply and press Back, to check what the form keeps, reloads or
 * re-enables when it resumes. The one test that rewrites server nodes puts them back in a finally
 * block, so later tests see the stock form.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Widget;
using AndroidHost;
using Xunit;

namespace Core.Tests
{
	/// <summary>
	/// The form cells of the order form (forms.json): what each puts into the form values, as the
	/// server's Echo reply page shows them, and the button that sends them.
	/// </summary>
	public class FormTests
	{
		/// <summary>
		/// Boots and opens the order form from the brand root.
		/// </summary>
		static CoreApplication OpenForm()
		{
			var app = AppHost.Boot();
			// Waits for the brand root to show the "Order form" entry before tapping it, and then
			// for "Send order" so the form has loaded before the caller touches its views.
			AppHost.ScreenWith("Order form");
			AppHost.Tap("Order form");
			AppHost.ScreenWith("Send order");
			return app;
		}

		static T View<T>(string id, int index = 0) where T : Android.Views.View
		{
			// FindAll returns every view with that id in screen order, so index 1 is the second
			// one. A view of another type throws InvalidCastException.
			return (T)Device.FindAll(id)[index];
		}

		/// <summary>
		/// Taps the button, waits for the Echo reply page and returns its lines.
		/// </summary>
		static string[] Send(string button = "Send order")
		{
			AppHost.Tap(button);
			return Reply();
		}

		static string[] Reply()
		{
			// Waits for both the "Received" title and at least one label, since the title alone
			// can appear before the labels exist. On timeout the screen dump becomes the failure
			// message.
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Received" && Device.FindAll("txtBrowserLabel").Count > 0), Screen.Dump());
			return Device.FindAll("txtBrowserLabel").Select(v => ((TextView)v).Text).ToArray();
		}

		static DatePickerDialog OpenDateDialog()
		{
			AppHost.Tap("editTextDateDialog");
			// Waits until the newest dialog is a DatePickerDialog, then returns that same dialog.
			Assert.True(Device.Until(() => Device.Dialogs.LastOrDefault() is DatePickerDialog));
			return (DatePickerDialog)Device.Dialogs.Last();
		}

		[Fact]
		public void SendOrderSendsTheFormValuesAndOpensTheReply()
		{
			OpenForm();
			var lines = Send();
			// With nothing touched, only these four lines come back, so untouched cells with no
			// value, such as the email box, add no line. Three activities means the brand root,
			// the form and the reply page.
			Assert.Equal(new[] { "Table: 1", "Oat milk: yes", "Size: m", "Pastry: forms-pastry-c" }, lines);
			Assert.Equal(3, Device.Activities.Count);
			Assert.Empty(Device.Errors);
		}

		[Theory]
		[InlineData("me@example.com", "Email: me@example.com")]
		[InlineData("me at example", "Email:")]
		public void TextBoxKeepsTextOnlyWhenItMatchesTheRegex(string text, string sent)
		{
			OpenForm();
			Device.Type(View<EditText>("editText"), text);
			Assert.Contains(sent, Send());
		}

		[Fact]
		public void InvalidTextStaysUnsentAfterTheFormResumes()
		{
			OpenForm();
			// The second text box holds the table. Once it has rejected "abc", the form sends
			// "Table:" rather than the default 1, even after the trip to the other page and back.
			Device.Type(View<EditText>("editText", 1), "abc");
			AppHost.Tap("Ask for a table");
			AppHost.ScreenWith("Please ask again");
			Device.Back();
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form"));
			Assert.Contains("Table:", Send());
		}

		[Fact]
		public void TypingPauseFetchesTheSuggestionsIntoThePage()
		{
			AppHost.Boot();
			AppHost.ScreenWith("Find a drink");
			AppHost.Tap("Find a drink");
			AppHost.ScreenWith("Drink name");
			// The suggestions come from a fetch after typing stops. ScreenWith waits for that
			// text, and the box must still hold "Crois".
			Device.Type(View<EditText>("editText"), "Crois");
			var screen = AppHost.ScreenWith("Suggestions: Croissant");
			Assert.Contains("EditText #editText \"Crois\"", screen);
			Assert.Empty(Device.Errors);
		}

		[Theory]
		[InlineData(false, "Oat milk: yes")]
		[InlineData(true, "Oat milk: no")]
		public void ToggleStartsInItsNodesStateAndSendsItsValue(bool flip, string sent)
		{
			OpenForm();
			var toggle = View<Switch>("toggleButton");
			// Checked on open because the node's state says so. One tap flips the sent value to
			// "no".
			Assert.True(toggle.Checked);
			if (flip)
				AppHost.Tap("toggleButton");
			Assert.Contains(sent, Send());
		}

		[Fact]
		public void ListBoxPreselectsTheNodesValueThenThePickedRow()
		{
			OpenForm();
			var spinner = View<Spinner>("spinnerFormListBox");
			// Row 1 is preselected from the node's value (m, per the default reply). After Back
			// the spinner is expected to show the picked row 2 again, not revert to row 1.
			Assert.Equal(1, spinner.SelectedItemPosition);
			Device.Select(spinner, 2);
			Assert.Contains("Size: l", Send());
			Device.Back();
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form"));
			Assert.True(Device.Until(() => View<Spinner>("spinnerFormListBox").SelectedItemPosition == 2));
		}

		[Theory]
		[InlineData(2030, 6, 15, "Collection day: 2030-06-15 00:00:00Z", null)]
		[InlineData(2031, 2, 1, null, "Please choose a date on or before")]
		[InlineData(2029, 12, 31, null, "Please choose a date on or after")]
		public void DatePickerOpensOnTodayAndKeepsOnlyDatesInRange(int year, int month, int day, string sent, string toast)
		{
			OpenForm();
			var dialog = OpenDateDialog();
			// The dialog's Month is zero-based, hence Month - 1, while PickDate takes a one-based
			// month: 2030, 6, 15 is 15 June.
			Assert.Equal((DateTime.Now.Year, DateTime.Now.Month - 1, DateTime.Now.Day), (dialog.Year, dialog.Month, dialog.DayOfMonth));
			Device.PickDate(dialog, year, month, day);
			// The box shows the pick as dd/MM/yyyy even for the out-of-range cases. Those are
			// rejected only when sending: no "Collection day" line, and exactly one range toast.
			Assert.True(Device.Until(() => ((EditText)AppHost.Find("editTextDateDialog")).Text == new DateTime(year, month, day).ToString("dd/MM/yyyy")));
			var lines = Send();
			Assert.Equal(sent, lines.FirstOrDefault(l => l.StartsWith("Collection day")));
			var shown = Device.Toasts.Where(t => t.StartsWith("Please choose a date")).ToList();
			Assert.Equal(toast == null ? 0 : 1, shown.Count);
			if (toast != null)
				Assert.StartsWith(toast, shown[0]);
		}

		[Theory]
		[InlineData(false, "Collection time: 0001-01-01 09:30:00Z")]
		[InlineData(true, null)]
		public void TimePickerSendsTheSetTimeUntilCleared(bool clear, string sent)
		{
			OpenForm();
			AppHost.Tap("editTextTimeDialog");
			Assert.True(Device.Until(() => Device.Dialogs.LastOrDefault() is TimePickerDialog));
			Device.PickTime((TimePickerDialog)Device.Dialogs.Last(), 9, 30);
			Assert.True(Device.Until(() => ((EditText)AppHost.Find("editTextTimeDialog")).Text == "09:30"));
			if (clear)
				AppHost.Tap("imgClearTime");
			Assert.Equal(sent, Send().FirstOrDefault(l => l.StartsWith("Collection time")));
		}

		// Pickers whose nodes hold a date and a time: each can be cleared, and a time the user
		// picked stays after the form resumes.
		[Fact]
		public void PickersWithAValueCanBeClearedAndKeepAPickedTimeOnResume()
		{
			// The stock node JSON is saved first so the finally block can restore it.
			var day = AppHost.Backend.Store.Find("forms-day").ToString();
			var time = AppHost.Backend.Store.Find("forms-time").ToString();
			try
			{
				// Inserts a Value key just before PickerType. This relies on the node text
				// containing "PickerType" in quotes; without it the node is unchanged.
				AppHost.Backend.SetNode("forms-day", day.Replace("\"PickerType\"", "\"Value\": \"2030-03-04T00:00:00\", \"PickerType\""));
				AppHost.Backend.SetNode("forms-time", time.Replace("\"PickerType\"", "\"Value\": \"0001-01-01T08:15:00\", \"PickerType\""));
				OpenForm();
				Assert.Equal("08:15", ((EditText)AppHost.Find("editTextTimeDialog")).Text);
				AppHost.Tap("editTextTimeDialog");
				Assert.True(Device.Until(() => Device.Dialogs.LastOrDefault() is TimePickerDialog));
				Device.PickTime((TimePickerDialog)Device.Dialogs.Last(), 10, 45);
				// Leaving by "Ask for a table" and coming back must keep the picked 10:45 rather
				// than reload the node's 08:15.
				AppHost.Tap("Ask for a table");
				AppHost.ScreenWith("Please ask again");
				Device.Back();
				Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form"));
				Assert.Equal("10:45", ((EditText)AppHost.Find("editTextTimeDialog")).Text);

				// Clearing the date removes its line entirely and leaves the time line. Clearing
				// the time at 327 does the same for time.
				AppHost.Tap("imgClearDate");
				var lines = Send();
				Assert.Contains("Collection time: 0001-01-01 10:45:00Z", lines);
				Assert.DoesNotContain(lines, l => l.StartsWith("Collection day"));
				Device.Back();
				Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form"));
				AppHost.Tap("imgClearTime");
				Assert.DoesNotContain(Send(), l => l.StartsWith("Collection time"));
			}
			finally
			{
				AppHost.Backend.SetNode("forms-day", day);
				AppHost.Backend.SetNode("forms-time", time);
			}
		}

		[Fact]
		public void WalletPickerAddsACardThroughTheServersFormAndSendsThePickedCard()
		{
			OpenForm();
			// Row 1 opens the server's add-card form instead of choosing a card.
			Device.Select(View<Spinner>("spinnerFormSecureWalletPicker"), 1);
			AppHost.ScreenWith("Save card");
			Device.Type(View<EditText>("editText"), "Ann Lee");
			Device.Type(View<EditText>("editText", 1), "4111111111111111");
			Device.PickDate(OpenDateDialog(), 2028, 1, 31);
			AppHost.Tap("Save card");
			Assert.Contains("Card ending 1111", AppHost.ScreenWith("Card ending 1111"));
			Device.Back();
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Add card"));
			Device.Back();
			// Back twice unwinds the card page and the "Add card" page. With one saved card the
			// picker now has 3 rows, and the new card is row 2.
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form" && View<Spinner>("spinnerFormSecureWalletPicker").Adapter.Count == 3), Screen.Dump());
			Device.Select(View<Spinner>("spinnerFormSecureWalletPicker"), 2);
			// The sent value is the card's data object as compact JSON.
			Assert.Contains("Pay with: {\"last4\":\"1111\",\"expires\":\"2028-01-31\"}", Send());
		}

		// Two cards under one name show as one row; the row picked is the card sent, and a card
		// no longer saved leaves the picker when the form resumes.
		[Fact]
		public void WalletPickerSendsThePickedRowsCardAndDropsCardsNoLongerSaved()
		{
			var app = AppHost.Boot();
			// Three cards under two names. One card gave 3 rows in the test above, so 4 rows here
			// means the two Ann Lee cards share a row, and row 3 is Bob Ray.
			foreach (var (name, last4, expires) in new[] { ("Ann Lee", "1111", "2028-01-31"), ("Ann Lee", "1111", "2029-05-31"), ("Bob Ray", "3333", "2031-03-31") })
				app.SecureWalletItemRepository.Save(Newtonsoft.Json.Linq.JObject.FromObject(new { type = "CreditDebitCard", name, data = new { last4, expires } }));
			AppHost.ScreenWith("Order form");
			AppHost.Tap("Order form");
			AppHost.ScreenWith("Send order");
			Assert.Equal(4, View<Spinner>("spinnerFormSecureWalletPicker").Adapter.Count);
			Device.Select(View<Spinner>("spinnerFormSecureWalletPicker"), 3);
			Assert.Contains("Pay with: {\"last4\":\"3333\",\"expires\":\"2031-03-31\"}", Send());

			// Edits the wallet file on disk directly. The file's items use a "Name" key, and
			// ToList runs before Remove so the JArray is not changed while it is being enumerated.
			var wallet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecureWallet.json");
			var saved = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(wallet));
			saved.Where(i => (string)i["Name"] == "Bob Ray").ToList().ForEach(i => i.Remove());
			File.WriteAllText(wallet, saved.ToString());
			Device.Back();
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form"));
			// On resume the picker reloads from the file, so with Bob Ray gone it falls back to 3
			// rows.
			Assert.True(Device.Until(() => View<Spinner>("spinnerFormSecureWalletPicker").Adapter.Count == 3), Screen.Dump());
		}

		[Fact]
		public void ImagePickerSendsThePickedImage()
		{
			OpenForm();
			AppHost.Tap("Choose image");
			// Tapping starts an activity for a result. It is answered with a file URI to the
			// backend's 16x16 logo, which is sent as the Base64 of the file's bytes.
			Assert.True(Device.Until(() => Device.PendingResult != null));
			var file = Path.Combine(AppHost.Backend.ContentDir, "files", "logo.png");
			Device.AnswerPendingResult(Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + file) });
			Assert.Contains("bitmap 16x16", AppHost.ScreenWith("Choose image"));
			Assert.Contains("Cake photo: " + Convert.ToBase64String(File.ReadAllBytes(file)), Send());
		}

		[Fact]
		public void OptionPickerSendsThePickedChild()
		{
			OpenForm();
			// The second spinner with this id is the pastry picker. Row 1 sends forms-pastry-m in
			// place of the default forms-pastry-c.
			Device.Select(View<Spinner>("spinnerFormListBox", 1), 1);
			Assert.Contains("Pastry: forms-pastry-m", Send());
		}

		[Fact]
		public void OrderGroupSendsTheTickedChildren()
		{
			OpenForm();
			// The first box is ticked and then unticked and the second is ticked once, so only the
			// second child, forms-toppings-n, is sent.
			Device.Tap(View<CheckBox>("chkOption"));
			Device.Tap(View<CheckBox>("chkOption", 1));
			Device.Tap(View<CheckBox>("chkOption"));
			Assert.Contains("Toppings: forms-toppings-n", Send());
		}

		[Fact]
		public void ConfirmedButtonSendsOnlyOnOkAndStaysDisabled()
		{
			OpenForm();
			var button = AppHost.Find("Send once");
			AppHost.Tap("Send once");
			Assert.True(Device.Until(() => Device.Dialogs.Any(d => d.Message == "Send the order now?")));
			Device.PressDialogButton(Device.Dialogs.Last(), "Cancel");
			// Cancel must send nothing: the button stays enabled and only the brand root and the
			// form are open. After OK, the button stays disabled even once the form resumes.
			Assert.True(Device.WaitIdle() && button.Enabled && Device.Activities.Count == 2);
			AppHost.Tap("Send once");
			Assert.True(Device.Until(() => Device.Dialogs.Any()));
			Device.PressDialogButton(Device.Dialogs.Last(), "OK");
			Reply();
			Device.Back();
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form"));
			Assert.False(button.Enabled);
		}

		[Fact]
		public void DisabledButtonComesBackWhenTheReplyReEnablesIt()
		{
			OpenForm();
			var button = AppHost.Find("Ask for a table");
			AppHost.Tap("Ask for a table");
			AppHost.ScreenWith("Please ask again");
			// The button disables itself while the request runs, and the reply page keeps it off
			// until the form resumes.
			Assert.False(button.Enabled);
			Device.Back();
			Assert.True(Device.Until(() => Device.CurrentActivity.Title == "Order form" && button.Enabled));
		}

		[Fact]
		public void ReplyStopsTheSlowRequestMessage()
		{
			OpenForm();
			// Cell fragments sit in the list fragment's child manager, each tagged
			// "Browser_FormButton_Fragment-" plus its node id. That tag reaches the cell's
			// timerSlowRequestMessage directly.
			var list = (CoreListFragment)((ABS_Browser_Activity)Device.CurrentActivity).SupportFragmentManager.FindFragmentByTag("list");
			var cell = (Browser_FormButton_Fragment)list.ChildFragmentManager.FindFragmentByTag("Browser_FormButton_Fragment-forms-send");
			Send();
			Assert.False(cell.timerSlowRequestMessage.Enabled);
		}

		[Fact]
		public void AnErrorReplyStopsTheSlowRequestMessageToo()
		{
			OpenForm();
			var list = (CoreListFragment)((ABS_Browser_Activity)Device.CurrentActivity).SupportFragmentManager.FindFragmentByTag("list");
			var cell = (Browser_FormButton_Fragment)list.ChildFragmentManager.FindFragmentByTag("Browser_FormButton_Fragment-forms-later");
			AppHost.Tap("Order for tomorrow");
			Assert.True(Device.Until(() => Device.Toasts.Contains("Not found")), Screen.Dump());
			// Stopped by the reply, not by its own firing at 3 s, which opens the message.
			Assert.True(Device.Until(() => !cell.timerSlowRequestMessage.Enabled, 1500));
			// The error reply opens no page, so only the brand root and the form are open.
			Assert.Equal(2, Device.Activities.Count);
		}

		[Theory]
		[InlineData(NetworkState.Disconnected, "There is no network connection.")]
		[InlineData(NetworkState.Connecting, "The network is connecting. Please try again in a moment.")]
		public void ButtonOfflineOnlyTellsTheUser(NetworkState network, string toast)
		{
			OpenForm();
			// The network is changed only after the form has loaded. The tap then only shows a
			// toast and opens nothing.
			Device.Network = network;
			AppHost.Tap("Send order");
			Assert.True(Device.Until(() => Device.Toasts.Contains(toast)));
			Assert.Equal(2, Device.Activities.Count);
		}
	}
}
