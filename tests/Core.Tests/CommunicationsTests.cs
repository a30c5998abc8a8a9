using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Android.Locations;
using Android.Widget;
using AndroidHost;
using Xunit;

namespace Core.Tests
{
	public class CommunicationsTests
	{
		/// <summary>
		/// Loopback port 9 is the address the tests treat as a server that is down; saving it as
		/// HostRoot makes later calls fail to connect.
		/// </summary>
		const string Down = "http://127.0.0.1:9/";

		// Starts a call that answers through a callback and waits for its answer.
		static T Await<T>(Action<Action<T>> call)
		{
			var answer = new TaskCompletionSource<T>();
			// TrySetResult keeps the first answer and ignores any later callback, so a call that
			// answers twice cannot throw here.
			call(v => answer.TrySetResult(v));
			// Fifteen seconds without an answer fails the test with "no answer"; after a
			// successful Wait, reading Result no longer blocks.
			Assert.True(answer.Task.Wait(15000), "no answer");
			return answer.Task.Result;
		}

		// Starts the app and waits until the launch has shown the brand's page.
		static CoreApplication Launch(string dataDir = null)
		{
			var app = AppHost.Boot(dataDir);
			AppHost.ScreenWith("Welcome");
			return app;
		}

		static string DataFile(string name)
		{
			// The app's data files, such as saved strings and the image cache, are looked for
			// under the ApplicationData special folder.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
		}

		[Fact]
		public void MembersAreaAsksForLoginThenOpensAndSignOutGoesBackToLogin()
		{
			var app = Launch();
			AppHost.Tap("Members area");
			AppHost.ScreenWith("PIN");
			var boxes = Device.FindAll("editText");
			Device.Type((TextView)boxes[0], "07700 900001");
			Device.Type((TextView)boxes[1], "9999");
			// With the network off, the tap must stop at the no-network toast; the same form is
			// then sent again once connected and gets the server's refusal.
			Device.Network = NetworkState.Disconnected;
			AppHost.Tap("btnFormControlButton");
			Assert.True(Device.Until(() => Device.Toasts.Contains("There is no network connection.")));
			Device.Network = NetworkState.Connected;
			AppHost.Tap("btnFormControlButton");
			Assert.True(Device.Until(() => Device.Toasts.Contains("Wrong phone number or PIN")));

			// Only the PIN box is retyped; the phone number typed earlier is still in place.
			Device.Type((TextView)boxes[1], "1234");
			AppHost.Tap("btnFormControlButton");
			Assert.StartsWith("ABS_Browser_Activity \"Members area\"", AppHost.ScreenWith("Members get a free pastry"));
			Assert.Equal(2, Device.Activities.Count);
			// The header has the form "<userID>:<hash>", so it starts with the user's ID, and it
			// is saved as a setting as well as kept in memory.
			Assert.StartsWith("u1:", app.RuntimeAuthHeader);
			Assert.Equal(app.RuntimeAuthHeader, Settings.GetSetting(app, "AuthHeader"));
			// After a successful login the form's typed values are no longer held.
			Assert.Empty(app.FormValues);

			AppHost.Tap("Sign out");
			Assert.StartsWith("ABS_Browser_Activity \"Log in\"", AppHost.ScreenWith("PIN"));
			// Sign-out empties both the header in memory and the saved one.
			Assert.Empty(app.RuntimeAuthHeader);
			Assert.Empty(Settings.GetSetting(app, "AuthHeader"));
			Assert.Empty(Device.Errors);
		}

		[Fact]
		public void PageTheServerRefusesEndsTheSessionAndOpensTheLoginForm()
		{
			var app = Launch();
			// Login calls its success action, which answers "ok", or passes its error message to
			// the same callback.
			Assert.Equal("ok", Await<string>(r => Communications.Login(app, "07700900001", "1234", () => r("ok"), r)));
			Device.StartActivity("ABS_Browser_Activity", new Dictionary<string, string> { { "NodeID", "staff" } });
			// The test expects the server to refuse the staff page; the app then ends the session
			// and replaces the page with the login form, so the stack stays at two activities.
			Assert.StartsWith("ABS_Browser_Activity \"Log in\"", AppHost.ScreenWith("PIN"));
			Assert.Contains("Your session has ended. Please log in again.", Device.Toasts);
			Assert.Empty(app.RuntimeAuthHeader);
			Assert.Equal(2, Device.Activities.Count);
		}

		[Fact]
		public void AccountEditorNeedsTheAuthHeaderTheServerIssuedAtLogin()
		{
			var app = Launch();
			// Without a valid header the account editor's reply starts with the login form.
			Assert.Equal("login", Communications.GetAccountEditor(app).First().ID);
			Assert.Equal("Wrong phone number or PIN", Await<string>(r => Communications.Login(app, "07700900001", "0000", () => r("ok"), r)));
			// "+44 7700 900001" names the same user: without spaces the +44 form and the 07 form
			// both normalise to +447700900001.
			Assert.Equal("ok", Await<string>(r => Communications.Login(app, "+44 7700 900001", "1234", () => r("ok"), r)));

			var editor = Communications.GetAccountEditor(app).ToList();
			Assert.Equal("Alice", ((Node.FormControls.TextBox)editor.Single(n => n.ID == "account-name")).Value);
			Assert.True(Device.Until(() => AppHost.Backend.Store.PushTokens.TryGetValue(app.RuntimeDeviceGUID, out var token) && token == PushSharp.Client.PushClient.GetRegistrationId(app)));

			// A header built from a token the server never issued matches none of the user's token
			// hashes, so Store.Authed finds no user and the login form comes back.
			app.RuntimeAuthHeader = Utilities.Security.GenerateAuthHeader("u1", "forged");
			Assert.Equal("login", Communications.GetAccountEditor(app).First().ID);
		}

		[Fact]
		public void RegisteredUserCanLogInOnce()
		{
			var app = Launch();
			Assert.Equal("ok", Await<string>(r => Communications.Register(app, "07700 900077", "2468", "Carol", "c@example.com", () => r("ok"), r)));
			// The same number written without the space normalises to the same phone, so the
			// second registration is refused as a duplicate.
			Assert.Equal("This phone number is already registered", Await<string>(r => Communications.Register(app, "07700900077", "2468", "Carol", "c@example.com", () => r("ok"), r)));
			Assert.Equal("ok", Await<string>(r => Communications.Login(app, "07700900077", "2468", () => r("ok"), r)));
		}

		[Theory]
		[InlineData("07700 900123", "+447700900123")]
		[InlineData("12345", "Invalid phone number")]
		public void SanitisePhoneNumberAnswersTheNumberOrWhyNot(string number, string answer)
		{
			var app = Launch();
			// Success and error callbacks both feed the same result, so the answer is either the
			// normalised number or the reason it was refused.
			Assert.Equal(answer, Await<string>(r => Communications.SanitisePhoneNumber(app, number, r, r)));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void PingSucceedsUnlessTheServerIsDown(bool down)
		{
			var app = Launch();
			if (down)
				Settings.SaveSetting(app, "HostRoot", Down);
			Assert.Equal(!down, Await<bool>(r => Communications.Ping(app, () => r(true), () => r(false))));
		}

		// The launch check-in: a good one clears the failures; with the server down they are
		// counted across starts, a warning after ten or three days, a block from fifteen or five.
		[Theory]
		[InlineData(0, 0, null)]
		[InlineData(9, 0, "FailedCheckInWarning")]
		[InlineData(14, 0, "FailedCheckInBlocking")]
		[InlineData(0, 4, "FailedCheckInWarning")]
		[InlineData(0, 6, "FailedCheckInBlocking")]
		public void LaunchCheckInWhenTheServerIsDownWarnsThenBlocks(int failures, int daysSinceCheckIn, string dialog)
		{
			// The app starts with three failed check-ins recorded, so a good first check-in must
			// bring the count down to "0".
			Device.Boot(typeof(CoreApplication).Assembly, AppHost.NewDataDir(), new Dictionary<string, string> { { "HostRoot", AppHost.Backend.Root }, { "OfflineFailedCheckInCount", "3" } });
			var app = (CoreApplication)Device.App;
			AppHost.ScreenWith("Welcome");
			Assert.True(Device.Until(() => app.OfflineFailedCheckInCount == "0" && AppHost.Backend.Store.Devices.Contains(app.RuntimeDeviceGUID) && Settings.GetSetting(app, "MonitoredRegions") != ""));

			Settings.SaveSetting(app, "HostRoot", Down);
			app.OfflineFailedCheckInCount = failures.ToString();
			// The last success is moved back by the row's number of days, written in the "u"
			// universal sortable format.
			app.CheckInLastSuccessfulTimestamp = DateTime.UtcNow.AddDays(-daysSinceCheckIn).ToString("u");
			Device.StartActivity("ABS_Browser_Activity", null);
			// The failed check-in raises the count by one, so the rows cross the limits like this:
			// 9 becomes 10 and warns, 14 becomes 15 and blocks. On days, 4 is past three and
			// warns, and 6 is past five and blocks.
			Device.Until(() => app.OfflineFailedCheckInCount == (failures + 1).ToString() && Device.Toasts.Contains("Unable to contact the server.") && Device.Dialogs.Count == (dialog == null ? 0 : 1));
			// The dialog shows the localised text for the row's key, and none is shown when the
			// limits are not reached.
			Assert.Equal(dialog == null ? new string[0] : new[] { app.Localisation.GetStringWithKey(dialog) }, Device.Dialogs.Select(d => d.Message));
			// Only the blocking case ends with the session blocked.
			Assert.Equal(dialog == "FailedCheckInBlocking", app.CheckIn_BlockSession);

			Settings.SaveSetting(app, "HostRoot", AppHost.Backend.Root);
			Device.StartActivity("ABS_Browser_Activity", null);
			// Once the server is reachable again, the next start's check-in clears both the count
			// and the block.
			Assert.True(Device.Until(() => app.OfflineFailedCheckInCount == "0" && !app.CheckIn_BlockSession));
		}

		[Fact]
		public void RegionsFromTheLaunchNameTheHeaderAndEventsAreCachedWhenTheServerIsDown()
		{
			var dir = AppHost.NewDataDir();
			var app = Launch(dir);
			// Regions come from the launch, so they must be saved before the location checks.
			Device.Until(() => Settings.GetSetting(app, "MonitoredRegions") != "");
			Device.LastLocation = new Location(LocationManager.GpsProvider) { Latitude = 51.5005, Longitude = -0.1205 };
			// A position inside r1 gives the header "r1"; the next position, 0.1 degree farther
			// north, is in no region and gives an empty header.
			Assert.Equal("r1", app.GenerateC3InRegionsHTTPHeader());
			Device.LastLocation = new Location(LocationManager.GpsProvider) { Latitude = 51.6, Longitude = -0.12 };
			Assert.Equal("", app.GenerateC3InRegionsHTTPHeader());

			var reply = Await<IEnumerable<INode>>(r => Communications.RegisterRegionEvent(app, r, "enter", "2026-01-01T10:00:00Z", "r1", "", "", "", "geofence"));
			Assert.Equal("Recorded enter r1", reply.First().Name);
			Assert.Contains("enter,2026-01-01T10:00:00Z,r1,,,,geofence," + app.RuntimeDeviceGUID, AppHost.Backend.Store.RegionEvents);

			Settings.SaveSetting(app, "HostRoot", Down);
			// The answer is ignored; with the server down, the event is kept in the
			// CachedRegisterRegionEvents setting instead.
			Communications.RegisterRegionEvent(app, r => { }, "exit", "2026-01-01T11:00:00Z", "r1", "", "", "", "geofence");
			Device.Until(() => Settings.GetSetting(app, "CachedRegisterRegionEvents").Contains("exit"));
			// Launching again on the same data folder shows that the cached event outlives a
			// restart.
			app = Launch(dir);
			Assert.Contains(app.CachedRegisterRegionEvents.Values, e => e.Contains("\"eventtype\":\"exit\""));
		}

		[Fact]
		public void GeoTagsOfAMapRegionComeFromItsPartUri()
		{
			var app = Launch();
			var nodes = Await<IEnumerable<INode>>(r => Communications.GetRegionChangedGeoTags(app, "part://Galnora.ClientSupport.GetGeoTagsInRegion", 51.5, -0.12, 1f, r, () => r(null)));
			Assert.Equal("Places", nodes.First().Name);
			Assert.Contains(nodes, n => n.ID == "geo-station");
		}

		[Fact]
		public void LanguagesAreListedAndDownloadedStringsSavedAndApplied()
		{
			var app = Launch();
			// The error callback answers -1, which cannot equal a list's count.
			var count = Await<int>(r => Communications.GetAvailableLanguages(app, r, e => r(-1)));
			Assert.Equal(count, app.Localisation.AvailableLanguages.Count);

			string english;
			using (var reader = new StreamReader(app.Assets.Open("Strings.json")))
				english = reader.ReadToEnd();
			// Asked while English is current, the strings saved are the language asked for.
			Assert.Equal("fr", Await<string>(r => Communications.GetLocalisedResources(app, english, "fr", r, r)));
			Assert.Equal("FR", app.Localisation.CurrentLocale);
			// The downloaded strings are written as Strings_fr.json in the app's data folder and
			// are in use right away.
			Assert.Contains("D'accord", File.ReadAllText(DataFile("Strings_fr.json")));
			Assert.Equal("D'accord", app.Localisation.GetStringWithKey("OK"));
			Assert.Equal("Add to basket", app.Localisation.GetStringWithKey("AddToBasket"));
		}

		[Fact]
		public void BrandContentImagesArePrefetchedAndAWebLinkOpensTheBrowser()
		{
			var app = Launch();
			AppHost.ScreenWith("Our cafe");
			var uri = AppHost.Backend.Root + "files/logo.png?front";
			// The cache file is named by the lowercase hex SHA-1 of the full address, query
			// included, so "?front" changes the name.
			var name = string.Concat(SHA1.HashData(Encoding.UTF8.GetBytes(uri)).Select(b => b.ToString("x2")));
			// The prefetch is done when the file is there and no address is left queued.
			Assert.True(Device.Until(() => File.Exists(DataFile(Path.Combine("ImageCache", name))) && app.ImagePrefetchUris.Count == 0));

			AppHost.Tap("Our cafe");
			AppHost.ScreenWith("Our website");
			AppHost.Tap("Our website");
			// Opening the web link shows up as an intent whose data is the link's address.
			Assert.True(Device.Until(() => Device.OpenedIntents.Any(i => i.Data.ToString() == "https://galnora.example/")));
		}

		// Calls that answer a page, each as a caller would make it.
		[Theory]
		[InlineData("GetBrandContentNodes", "brand")]
		[InlineData("QueryWithNode", "about")]
		[InlineData("SubmitAppLinkString", "about")]
		[InlineData("SearchServices", "search:roast beans>about-text")]
		[InlineData("GetEndPointUrl", "login")]
		[InlineData("RequestVoucherUnlock", "comms-unlock")]
		public void CallAnswersItsPage(string call, string answer)
		{
			var app = Launch();
			var about = new Node { ID = "about", Type = "Node" };
			// Each row calls one method as a caller would, on the application or the current
			// activity, and takes its answer as a list.
			var nodes = (call == "GetBrandContentNodes" ? Communications.GetBrandContentNodes(app, app.PackageName, app)
				: call == "QueryWithNode" ? Communications.QueryWithNode(Device.CurrentActivity, about)
				: call == "SubmitAppLinkString" ? Communications.SubmitAppLinkString(Device.CurrentActivity, "GALNORA-ABOUT", about.ToXml())
				: call == "SearchServices" ? Communications.SearchServices(app, "roast beans")
				: call == "GetEndPointUrl" ? Communications.GetEndPointUrl(app, "Galnora/ClientSupport/GetAuthenticationForm?AppBrand=" + app.PackageName)
				: Communications.RequestVoucherUnlock(app)).ToList();
			// Search results are checked by their first node's ID plus the second node's
			// LinkNodeID, e.g. "search:roast beans" and "about-text".
			Assert.Equal(answer, nodes[0].ID + (call == "SearchServices" ? ">" + nodes[1]["LinkNodeID"] : ""));
		}

		[Fact]
		public void BrandContentWithServerLoginSucceedsOnlyWhenTheBrandNeedsLogin()
		{
			var app = Launch();
			// The brand node's JSON is kept so that the shared backend can be put back as it was.
			var brand = AppHost.Backend.Store.Find("brand").ToString();
			// As shipped, the brand node does not need login, so this call reports failure.
			Assert.False(Await<bool>(r => Communications.GetBrandContentWithServerLogin(() => r(true), () => r(false), app.PackageName)));
			try
			{
				AppHost.Backend.SetNode("brand", brand.Replace("\"Tags\"", "\"RequiresLogin\": true, \"Tags\""));
				Assert.True(Await<bool>(r => Communications.GetBrandContentWithServerLogin(() => r(true), () => r(false), app.PackageName)));
			}
			finally
			{
				// The restore runs in finally, so later tests see the original brand even when an
				// assertion fails.
				AppHost.Backend.SetNode("brand", brand);
			}
		}

		[Fact]
		public void BookmarksAreAddedAndRemoved()
		{
			var app = Launch();
			var about = new Node { ID = "about", Type = "Node", Name = "About us" };
			Assert.Equal("bookmarks", Await<INode>(r => Communications.AddBookmark(app, about, r, () => r(null))).ID);
			// Removing answers the node that was removed; removing it again gets the failure
			// callback, which answers null.
			Assert.Same(about, Await<INode>(r => Communications.RemoveBookmark(app, about, r, () => r(null))));
			Assert.Null(Await<INode>(r => Communications.RemoveBookmark(app, about, r, () => r(null))));
		}

		[Fact]
		public void AutoCompleteResultsComeFromTheTextBoxsPostbackUri()
		{
			var app = Launch();
			// The typed text is read from FormValues under the text box's node ID.
			app.FormValues["forms-find-q"] = "Crois";
			var box = NodeFactory.GetNode(AppHost.Backend.Store.Find("forms-find-q"));
			Assert.Equal("forms-find", Await<INode>(r => Communications.GetAutoCompleteResults(app, box, r, () => r(null)))?.ID);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void PickerResultIsSentWithTheFormValues(bool card)
		{
			var app = Launch();
			app.FormValues["picked"] = "GALNORA-42";
			var picker = new Node { ID = "comms-picker", Type = "Node.FormControls.Button" };
			var reply = card ? Communications.SubmitPaymentCardPickerResult(Device.CurrentActivity, picker) : Communications.SubmitBarcodePickerResult(Device.CurrentActivity, picker);
			// The reply shows the server received the picked value from the form values, whichever
			// picker sends it.
			Assert.Equal(new[] { "Received", "picked: GALNORA-42" }, reply.Select(n => n.Name));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ServerLaunchLoginKeepsThePageAndOpensThePostLoginPage(bool launch)
		{
			var app = Launch();
			app.ServerLaunchLogin = true;
			app.PostLoginInternalAction = "about";
			var url = "Galnora/Authentication/AuthenticateUser?Username=07700900002&Password=4321";
			// Both entry points take the same login address and answer the user node that
			// Store.Login builds.
			var user = (launch ? Communications.GetServerLaunchLogin(app, url) : Communications.ServerLogin(app, url)).Single();
			Assert.Equal("Bob", Assert.IsType<Node.Internal.User>(user).Name);
			// Store.Login puts the new token on the node, so the saved header must equal one built
			// from the user's ID and that token.
			Assert.Equal(Utilities.Security.GenerateAuthHeader("u2", user["AuthToken"]), Settings.GetSetting(app, "AuthHeader"));
			AppHost.ScreenWith("We roast our own beans");
			Assert.Equal(2, Device.Activities.Count);
			// After the post-login page opens, the action is empty.
			Assert.Empty(app.PostLoginInternalAction);
		}

		// NavigationProcessor's dispatch: the reply is stored and its first node called back.
		[Theory]
		[InlineData("SubmitBucket", "Order", "Total: 1.20")]
		[InlineData("GetWalletAdditionForm", "Add card", "Name on card")]
		[InlineData("HandleControlClickEvent", "Received", "picked: x")]
		public void NavigationActionRunsItsRequestAndStoresTheReply(string initType, string name, string firstChild)
		{
			var app = Launch();
			app.FormValues["picked"] = "x";
			// A bucket with one cookie at 1.2 gives the order line "Total: 1.20".
			var bucket = new Bucket("Comms", "comms");
			bucket.Add(NodeFactory.FromJson("[{\"ID\":\"comms-cookie\",\"Type\":\"Node.Orderable.Purchaseable\",\"Name\":\"Cookie\",\"Price\":1.2}]").First(), new INode[0]);
			app.Buckets.Add(bucket);
			// The same request is used for every row, so it carries the keys of all three init
			// types.
			var request = new Dictionary<string, string> { { "InitType", initType }, { "BucketID", "comms" }, { "SecureWalletPickerItemType", "CreditDebitCard" }, { "ControlNodeID", "comms-picker" } };
			var node = Await<INode>(r => NavigationProcessor.GetNodeForNavAction(request, (ABS_Browser_Activity)Device.CurrentActivity, r));
			Assert.StartsWith(name, node.Name);
			// The reply is stored in the app's node store, so the called-back node's children can
			// be read from there.
			Assert.Contains(firstChild, app.NodeStore.Children(node.ID).Select(n => n.Name));
		}

		[Fact]
		public void ClientConfigSetsPropertiesAndClientActionsListControlsToReEnable()
		{
			var app = Launch();
			// An unknown Config key is included with the known ones, and "a, b" is split into
			// trimmed IDs.
			var reply = NodeFactory.FromJson("[{\"ID\":\"r\",\"Type\":\"Node\",\"Tags\":{\"Config.HideBucketWhenEmpty\":\"true\",\"Config.VoucherAlternateClockInterval\":\"30\",\"Config.NumericFlashPassColor\":\"redgray\",\"Config.DefaultTheme\":\"Dark\",\"Config.Unknown\":\"1\",\"ClientAction.ReEnableControls\":\"a, b\"}}]").First();
			app.HandleClientConfig(reply);
			app.HandleClientActions(reply, false, false);
			Assert.True(app.HideBucketWhenEmpty);
			// The tag's text "30" is read as the number 30.
			Assert.Equal(30, app.VoucherAlternateClockInterval);
			Assert.Equal("redgray", app.NumericFlashPassColor);
			Assert.Equal(CoreApplication.DefaultTemplateTheme.Dark, app.DefaultTheme);
			Assert.Equal(new[] { "a", "b" }, app.ControlsToReEnableByClientAction);
		}
	}
}
