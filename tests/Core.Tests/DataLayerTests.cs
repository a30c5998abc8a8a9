/*
 * Exercises the data layer through its public calls: JSON replies become typed nodes, nodes go
 * back out as JSON and XML, a NodeStore indexes them by parent and writes a cache to disk, and
 * localised strings come from downloaded files. Each store test sets XDG_CONFIG_HOME to a fresh
 * directory from AppHost.NewDataDir before building a NodeStore, so no cache from another test is
 * read back. The restart tests boot twice over one data directory to check what lasts across a
 * boot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Core.Tests
{
	public class DataLayerTests
	{
		/// <summary>
		/// Five nodes: a voucher with a tag and a field no class models, two children of it, a type
		/// with no matching class, and a dictionary pair. The children carry SortOrder 2 and 1, yet
		/// the store test expects Children("v1") as fp then bc, the order the reply lists them.
		/// </summary>
		const string Reply = @"[
			{""ID"":""v1"",""Type"":""Node.Voucher"",""Name"":""Day pass"",""ParentID"":""tickets"",""Lifetime"":60,""Tags"":{""Ticket.Timeout"":""2030-01-01 00:00:00Z""},""Extra"":""kept""},
			{""ID"":""fp"",""Type"":""Node.Voucher.FlashPass"",""Name"":""Pass"",""ParentID"":""v1"",""SortOrder"":2,""PassType"":""Basic"",""UpdateResolution"":30},
			{""ID"":""bc"",""Type"":""Node.Voucher.BarCode"",""Name"":""Code & more"",""ParentID"":""v1"",""SortOrder"":1,""Logic"":""'A' + 1""},
			{""ID"":""x"",""Type"":""Node.FormControls.Slider"",""Name"":""Unknown kind""},
			{""ID"":""kv"",""Type"":""Node.Data.Dictionary.KeyValuePair"",""Name"":""Size"",""Value"":""Large""}]";

		[Fact]
		public void FromJsonPicksTheNestedKindAndRoundTrips()
		{
			// Each Type string picks the matching nested class. The Slider type has none, so it
			// falls back to a plain Node that still reports its own Type string.
			var nodes = NodeFactory.FromJson(Reply).ToList();
			Assert.IsType<Node.Voucher>(nodes[0]);
			Assert.Equal(30, Assert.IsType<Node.Voucher.FlashPass>(nodes[1]).UpdateResolution);
			Assert.Equal("'A' + 1", Assert.IsType<Node.Voucher.BarCode>(nodes[2]).Logic);
			Assert.IsType<Node>(nodes[3]);
			Assert.Equal("Node.FormControls.Slider", nodes[3].Type);
			Assert.Equal("Large", Assert.IsType<Node.Data.Dictionary.KeyValuePair>(nodes[4]).Value);
			// Tags is expected to be non-null on every node, including the four whose JSON has no
			// Tags key.
			Assert.All(nodes, n => Assert.NotNull(n.Tags));

			// A round trip through ToJsonObject and GetNode must keep the typed Lifetime, the
			// unmodelled "Extra" field and the tag. The indexer reads both extra fields and tags.
			var copy = (Node.Voucher)NodeFactory.GetNode(nodes[0].ToJsonObject());
			Assert.Equal(60, copy.Lifetime);
			Assert.Equal("kept", copy["Extra"]);
			Assert.Equal("2030-01-01 00:00:00Z", copy["Ticket.Timeout"]);
			// The tag text "2030-01-01 00:00:00Z" must parse to midnight with DateTimeKind.Utc.
			Assert.Equal(new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc), copy.Tags["Ticket.Timeout"].ToUTCDateTime());
		}

		[Fact]
		public void ToXmlCarriesFieldsAndTags()
		{
			// Only the voucher is checked. Scalar fields are expected as attributes, and tags as
			// Tag children of a Tags element, each keyed by a Key attribute.
			var xml = System.Xml.Linq.XElement.Parse(NodeFactory.FromJson(Reply).First().ToXml());
			Assert.Equal("v1", (string)xml.Attribute("ID"));
			Assert.Equal("Node.Voucher", (string)xml.Attribute("Type"));
			Assert.Equal("60", (string)xml.Attribute("Lifetime"));
			Assert.Equal("2030-01-01 00:00:00Z", xml.Element("Tags").Elements("Tag").Single(t => (string)t.Attribute("Key") == "Ticket.Timeout").Value);
		}

		[Fact]
		public async System.Threading.Tasks.Task StoreIndexesHandsOutCopiesAndReadsItsCacheBack()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(AppHost.NewDataDir()).FullName);
			var store = new NodeStore();
			var nodes = NodeFactory.FromJson(Reply).ToList();
			await store.Add(nodes, false, false, true, true);

			// "tickets" itself is never added, yet Descendants from it still reaches bc through
			// v1. Only bc has the BarCode type.
			Assert.Equal(new[] { "fp", "bc" }, store.Children("v1").Select(n => n.ID));
			Assert.Equal(new[] { "bc" }, store.Descendants("tickets", "Node.Voucher.BarCode").Select(n => n.ID));
			Assert.Equal(new[] { "v1" }, store.Tickets().Select(n => n.ID));

			// NodeWithID hands out a copy: editing it leaves the stored Lifetime at 60 until
			// Update writes it back.
			var voucher = (Node.Voucher)store.NodeWithID("v1");
			voucher.Lifetime = 5;
			Assert.Equal(60, ((Node.Voucher)store.NodeWithID("v1")).Lifetime);
			store.Update(voucher);
			Assert.Equal(5, ((Node.Voucher)store.NodeWithID("v1")).Lifetime);

			// Without overwrite a stored node is kept; a refresh of v1 drops the children it no longer has.
			await store.Add(new[] { NodeFactory.GetNode(JObject.Parse(@"{""ID"":""v1"",""Type"":""Node.Voucher"",""Lifetime"":9}")) }, false, false, false, false);
			Assert.Equal(5, ((Node.Voucher)store.NodeWithID("v1")).Lifetime);
			// v1 is re-added with only bc alongside it, so fp drops out of v1's children. The
			// fresh NodeStore at 73 reads that same result from the cache on disk.
			await store.Add(new[] { store.NodeWithID("v1"), store.NodeWithID("bc") }, false, true, true, true);
			Assert.Equal(new[] { "bc" }, store.Children("v1").Select(n => n.ID));
			Assert.Equal(new[] { "bc" }, new NodeStore().Children("v1").Select(n => n.ID));

			// A copy from the server does not undo the device's activation of a voucher.
			voucher.Activated = DateTime.UtcNow;
			// Expiry is taken from Activated, not from a second UtcNow call, so the exact-equality
			// check at 80 has one fixed value to compare.
			voucher.Expiry = voucher.Activated.AddMinutes(5);
			store.Update(voucher);
			await store.Add(NodeFactory.FromJson(Reply), false, false, false, true);
			Assert.Equal(voucher.Expiry, ((Node.Voucher)store.NodeWithID("v1")).Expiry);
		}

		[Fact]
		public async System.Threading.Tasks.Task ARefreshDropsWhatTheReplyNoLongerHoldsInGroupsAndDictionariesToo()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(AppHost.NewDataDir()).FullName);
			var store = new NodeStore();
			// Builds a bare node by string concatenation. The ids and types used here contain no
			// quotes, so the JSON stays valid.
			INode N(string id, string parent, string type = "Node") => NodeFactory.GetNode(JObject.Parse("{\"ID\":\"" + id + "\",\"Type\":\"" + type + "\",\"ParentID\":\"" + parent + "\"}"));
			await store.Add(new[] { N("about", "x"), N("about-text", "about") }, false, true, false, true);
			await store.Add(new[] { N("page", ""), N("crew", "page", "Node.Group"), N("ann", "crew"), N("bob", "crew"), N("facts", "page", "Node.Data.Dictionary"),
				N("seats", "facts", "Node.Data.Dictionary.KeyValuePair"), N("secret", "facts", "Node.Data.Dictionary.KeyValuePair"), N("link", "page", "Node.Link") }, false, true, false, true);

			// The login-only children are gone from the reply; the linked page is not in it.
			await store.Add(new[] { N("page", ""), N("crew", "page", "Node.Group"), N("ann", "crew"), N("facts", "page", "Node.Data.Dictionary"),
				N("seats", "facts", "Node.Data.Dictionary.KeyValuePair"), N("link", "page", "Node.Link") }, false, true, false, true);
			// The second reply dropped bob from the group and secret from the dictionary, and both
			// are pruned. "about" keeps its child because it was not part of this refresh.
			Assert.Equal(new[] { "ann" }, store.Children("crew").Select(n => n.ID));
			Assert.Equal(new[] { "seats" }, store.Children("facts").Select(n => n.ID));
			Assert.Equal(new[] { "about-text" }, store.Children("about").Select(n => n.ID));
		}

		[Fact]
		public void RestartShowsCachedPagesAndKeepsSettings()
		{
			var dir = AppHost.NewDataDir();
			// The first boot needs the server. The screen text and the device GUID recorded at 109
			// are compared after the second boot.
			var app = AppHost.Boot(dir);
			AppHost.ScreenWith("Welcome to Galnora Cafe");
			Device.StartActivity("ABS_Browser_Activity", new Dictionary<string, string> { { "NodeID", "about" } });
			Assert.StartsWith("ABS_Browser_Activity \"About us\"", AppHost.ScreenWith("We roast our own beans"));
			var deviceId = app.RuntimeDeviceGUID;

			// The server is gone: the cached brand root still shows, with the same device.
			Device.Boot(typeof(CoreApplication).Assembly, dir, new Dictionary<string, string> { { "HostRoot", "http://127.0.0.1:9/" } });
			Assert.Contains("Welcome to Galnora Cafe", AppHost.ScreenWith("Welcome to Galnora Cafe"));
			Assert.Equal(deviceId, ((CoreApplication)Device.App).RuntimeDeviceGUID);
		}

		[Fact]
		public void StringsComeFromTheDownloadedLanguageElseEnglish()
		{
			var app = AppHost.Boot();
			// Boot with no argument is expected to set ApplicationData to its own directory. The
			// French strings file goes there, and the restart at 131 reuses that directory.
			var dataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			File.WriteAllText(Path.Combine(dataDir, "Strings_fr.json"), @"{""OK"":""D'accord""}");
			app.Localisation.AvailableLanguages.Add(new LocalisationService.Language { Name = "Français", ISO = "fr", Locale = "FR" });

			// Before a language is chosen, the English string is returned.
			Assert.Equal("OK", app.Localisation.GetStringWithKey("OK"));
			app.Localisation.SetCurrentLanguage("fr");
			Assert.Equal("D'accord", app.Localisation.GetStringWithKey("OK"));
			// "Cancel" is absent from the French file and falls back to English. A key missing
			// from both throws KeyNotFoundException.
			Assert.Equal("Cancel", app.Localisation.GetStringWithKey("Cancel"));
			Assert.Throws<KeyNotFoundException>(() => app.Localisation.GetStringWithKey("NoSuchKey"));

			var restarted = AppHost.Boot(dataDir);
			// The chosen language and its locale "FR" are read back after booting again over the
			// same directory.
			Assert.Equal("fr", restarted.Localisation.GetCurrentLanguage());
			Assert.Equal("FR", restarted.Localisation.CurrentLocale);
		}
	}
}
