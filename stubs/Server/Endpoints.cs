// Stand-in of the app's backend: the endpoints, each answer computed from the content and the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Server.Nodes;

namespace Server
{
	static class Endpoints
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		static readonly Dictionary<string, Func<Req, object>> map = new Dictionary<string, Func<Req, object>>(StringComparer.OrdinalIgnoreCase)
		{
			["Galnora/Authentication/AuthenticateUser"] = r => r.S.Login(r["Username"], r["Password"]),
			["ep/galnora/register-user"] = Register,
			["Galnora/Authentication/SanitisePhoneNumber"] = r => Store.Phone(r["Number"]) is string p ? One(N("phone", "Node", p)) : Error("Invalid phone number"),
			["ping"] = r => One(N("ping", "Node", "OK")),
			["Galnora/ClientSupport/CheckIn"] = CheckIn,
			["Galnora/ClientSupport/GetBrandContent"] = BrandContent,
			["Galnora/ClientSupport/GetNodesWithNode"] = r => r.S.Find(Str(FromXml(r["Node"]), "ID")) is JObject n ? r.S.Page(n, r.Authed) : Error("Not found"),
			["ep/galnora/search-for-services"] = Search,
			["ep/galnora/get-wallet-addition-form"] = r => WalletForm(r["type"]),
			["Workflows/HandleEventWithNode"] = Click,
			["Workflows/HandleEvent"] = Checkout,
			["Galnora/Accounts/GetAccountEditor"] = r => r.Authed ? AccountForm(r.User) : AuthRequired(),
			["ep/galnora/add-service-bookmark"] = r => Bookmark(r, true),
			["ep/galnora/remove-service-bookmark"] = r => Bookmark(r, false),
			["Galnora/ClientSupport/HandleScannedBarcode"] = Barcode,
			["Galnora/ClientSupport/UpdatePushToken"] = PushToken,
			["Galnora/ClientSupport/GetAvailableLanguages"] = r => r.S.Languages.ToString(Formatting.None),
			["Galnora/ClientSupport/GetLocalisedResources"] = Localised,
			["Galnora/ClientSupport/RequestVoucherUnlock"] = Unlock,
			["Galnora/ClientSupport/GetRegionsForMonitoring"] = r => One(N("regions", "Node", new JArray(r.S.Regions).ToString(Formatting.None))),
			["Galnora/ClientSupport/RegisterRegionEvent"] = RegionEvent,
			["Galnora/ClientSupport/GetAuthenticationForm"] = r => LoginForm(),
			["Galnora/ClientSupport/GetGeoTagsInRegion"] = GeoTags,
			["Galnora/ClientSupport/AutoComplete"] = AutoComplete,
		};

		public static object Handle(Req r) => map.TryGetValue(r.Path, out var f) ? f(r) : Error("Unknown endpoint " + r.Path);

		static bool Internal(JObject n) => Nodes.Type(n).StartsWith("Node.Internal", StringComparison.Ordinal);

		static object Register(Req r)
		{
			var phone = Store.Phone(r["phonenumber"]);
			var pin = r["pin"] ?? "";
			if (phone == null)
				return Error("Invalid phone number");
			if (!Regex.IsMatch(pin, @"^[0-9]{4}$"))
				return Error("The PIN must be 4 digits");
			if (r.S.Users.Any(u => u.Phone == phone))
				return Error("This phone number is already registered");
			int i = r.S.Users.Count + 1;
			while (r.S.Users.Any(u => u.ID == "u" + i))
				i++;
			r.S.Users.Add(new User { ID = "u" + i, Phone = phone, Pin = pin, Name = r["name"] ?? "", Email = r["email"] ?? "" });
			return One(N("register", "Node", "User created OK"));
		}

		static object CheckIn(Req r)
		{
			var device = r.H("c3-deviceid");
			if (!string.IsNullOrEmpty(device))
				r.S.Devices.Add(device);
			var n = N("checkin", "Node", "OK");
			n["Tags"] = r.S.ClientConfig.DeepClone();
			return One(n);
		}

		static object BrandContent(Req r)
		{
			var root = r.S.All.FirstOrDefault(n => TagOf(n, "IsRootContent") == "1");
			return root == null ? Error("No brand content") : r.S.Page(root, r.Authed);
		}

		static object Search(Req r)
		{
			var k = (r["k"] ?? "").Trim();
			var words = k.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var root = N("search:" + k, "Node", "Results for " + k);
			var reply = new JArray(root);
			foreach (var n in r.S.All)
			{
				var text = Str(n, "Name") + " " + Str(n, "Desc");
				if (words.Length == 0 || Internal(n) || Nodes.Type(n) == "Node.Link" || !r.S.Visible(n, r.Authed) || !words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase)))
					continue;
				var id = Str(n, "ID");
				reply.Add(N("search:" + k + ":" + id, "Node.Link", Str(n, "Name"), "search:" + k, reply.Count, Str(n, "Desc")).Set("LinkNodeID", id));
			}
			if (reply.Count == 1)
				root["Desc"] = "No results";
			return reply;
		}

		static JArray WalletForm(string type)
		{
			type = string.IsNullOrEmpty(type) ? "CreditDebitCard" : type;
			var p = "wallet-add-" + type;
			return new JArray(
				N(p, "Node", "Add card"),
				N("wallet-name", "Node.FormControls.TextBox", "Name on card", p, 1),
				N("wallet-number", "Node.FormControls.TextBox", "Card number", p, 2).Set("ValidationRegex", "^[0-9]{16}$"),
				N("wallet-expires", "Node.FormControls.DateTimePicker", "Expires", p, 3).Set("PickerType", "Date").Set("MinValue", DateTime.UtcNow.Date).Set("MaxValue", DateTime.UtcNow.Date.AddYears(20)),
				N("wallet-save", "Node.FormControls.Button", "Save card", p, 4).Tag("Server.OnClick", "SaveWalletItem").Tag("Server.ItemType", type));
		}

		static JArray LoginForm() => new JArray(
			N("login", "Node", "Log in"),
			N("login-phone", "Node.FormControls.TextBox", "Phone number", "login", 1),
			N("login-pin", "Node.FormControls.TextBox", "PIN", "login", 2).Set("Password", true),
			N("login-button", "Node.FormControls.Button", "Log in", "login", 3).Tag("Server.OnClick", "Login")
				.Tag("Server.UsernameControl", "login-phone").Tag("Server.PasswordControl", "login-pin"));

		static JArray AccountForm(User u) => new JArray(
			N("account", "Node", "Account"),
			N("account-name", "Node.FormControls.TextBox", "Name", "account", 1).Set("Value", u?.Name ?? ""),
			N("account-email", "Node.FormControls.TextBox", "Email", "account", 2).Set("Value", u?.Email ?? ""),
			N("account-save", "Node.FormControls.Button", "Save", "account", 3).Tag("Server.OnClick", "SaveAccount"));

		// A click: the node is looked up in the content, else among the forms this server makes;
		// a node known to neither (e.g. a search result) only counts for its LinkNodeID.
		static object Click(Req r)
		{
			var sent = FromXml(r["Node"]);
			var id = Str(sent, "ID");
			if (id == null)
				return Error("Not found");
			var node = r.S.Find(id);
			if (node != null && !r.S.Visible(node, r.Authed))
				return AuthRequired();
			node ??= LoginForm().Concat(AccountForm(r.User)).Concat(WalletForm(TagOf(sent, "Server.ItemType"))).Cast<JObject>().FirstOrDefault(n => Str(n, "ID") == id);
			switch (TagOf(node, "Server.OnClick"))
			{
				case "Login":
					return r.S.Login(r.Control(TagOf(node, "Server.UsernameControl")), r.Control(TagOf(node, "Server.PasswordControl")));
				case "Echo":
					return Echo(r);
				case "SaveWalletItem":
					return SaveWallet(r, TagOf(node, "Server.ItemType") ?? "CreditDebitCard");
				case "SaveAccount":
					return SaveAccount(r);
			}
			var link = Str(node ?? sent, "LinkNodeID");
			if (string.IsNullOrEmpty(link))
				return Error("Nothing to do");
			var target = r.S.Find(link);
			return target == null ? Error("Not found") : r.S.Page(target, r.Authed);
		}

		static object Echo(Req r)
		{
			var p = "echo-" + r.S.Next("echo");
			var reply = new JArray(N(p, "Node", "Received"));
			var order = r.Controls.Select(kv => (kv, c: r.S.Find(kv.Key))).OrderBy(x => x.c == null ? int.MaxValue : Sort(x.c)).ThenBy(x => x.kv.Key, StringComparer.Ordinal);
			foreach (var (kv, c) in order)
				reply.Add(N(p + "-" + reply.Count, "Node.FormControls.Label", (Str(c, "Name") ?? kv.Key) + ": " + kv.Value, p, reply.Count));
			return reply;
		}

		static object SaveWallet(Req r, string type)
		{
			string name = r.Control("wallet-name"), number = r.Control("wallet-number"), expires = r.Control("wallet-expires");
			if (new[] { name, number, expires }.Any(string.IsNullOrWhiteSpace))
				return Error("Please fill in every field");
			var digits = Regex.Replace(number, "[^0-9]", "");
			if (digits.Length != 16)
				return Error("The card number must be 16 digits");
			expires = expires.Trim();
			if (Regex.IsMatch(expires, @"^\d{4}-\d{2}-\d{2}"))
				expires = expires.Substring(0, 10);
			else if (DateTime.TryParse(expires, Inv, DateTimeStyles.None, out var d))
				expires = d.ToString("yyyy-MM-dd", Inv);
			var last4 = digits.Substring(12);
			var item = new JObject { ["type"] = type, ["name"] = name.Trim(), ["data"] = new JObject { ["last4"] = last4, ["expires"] = expires } };
			var p = "wallet-saved-" + r.S.Next("wallet");
			return new JArray(
				N(p, "Node", "Card saved").Tag("ClientAction.SaveWalletItem", item.ToString(Formatting.None)),
				N(p + "-1", "Node.FormControls.Label", "Card ending " + last4, p, 1));
		}

		static object SaveAccount(Req r)
		{
			if (!r.Authed)
				return AuthRequired();
			r.User.Name = r.Control("account-name") ?? r.User.Name;
			r.User.Email = r.Control("account-email") ?? r.User.Email;
			return new JArray(
				N("account-saved", "Node", "Account saved"),
				N("account-saved-name", "Node.FormControls.Label", "Name: " + r.User.Name, "account-saved", 1),
				N("account-saved-email", "Node.FormControls.Label", "Email: " + r.User.Email, "account-saved", 2));
		}

		// Checkout: prices the bucket XML from the content's own prices; payment is always left due.
		static object Checkout(Req r)
		{
			if (!"Checkout".Equals(r["Event"], StringComparison.OrdinalIgnoreCase))
				return Error("Nothing to do");
			var xml = r["c3-bucket-" + (r["ControlNodeID"] ?? "")];
			var items = string.IsNullOrWhiteSpace(xml) ? new List<XElement>() : XElement.Parse(xml).Elements("Item").ToList();
			if (items.Count == 0)
				return Error("Your basket is empty");
			decimal total = 0;
			var lines = new List<string>();
			foreach (var item in items)
			{
				var parts = new List<JObject>();
				foreach (var e in item.Elements("Option").Prepend(item))
				{
					var id = (string)e.Attribute("NodeID");
					var n = r.S.Find(id);
					if (n == null)
						return Error("Unknown item " + id);
					parts.Add(n);
				}
				var price = parts.Sum(n => (decimal?)n["Price"] ?? 0);
				total += price;
				lines.Add(string.Join(" + ", parts.Select(n => Str(n, "Name"))) + ": " + price.ToString("N2", Inv));
			}
			lines.Add("Total: " + total.ToString("N2", Inv));
			lines.Add("Payment due");
			var no = r.S.Next("order");
			var p = "order-" + no;
			var reply = new JArray(N(p, "Node", "Order " + no).Tag("Order.Total", total.ToString("N2", Inv)).Tag("Order.PaymentStatus", "Due"));
			foreach (var line in lines)
				reply.Add(N(p + "-" + reply.Count, "Node.FormControls.Label", line, p, reply.Count));
			return reply;
		}

		// Bookmarks are kept per c3-deviceid (an absent id is one shared list).
		static object Bookmark(Req r, bool add)
		{
			var sent = FromXml(r["node"]);
			var id = Str(sent, "ID");
			if (id == null)
				return Error("Not found");
			var key = r.H("c3-deviceid") ?? "";
			if (!r.S.Bookmarks.TryGetValue(key, out var list))
				r.S.Bookmarks[key] = list = new List<JObject>();
			int at = list.FindIndex(b => Str(b, "ID") == id);
			if (!add && at < 0)
				return Error("Not bookmarked");
			if (!add)
				list.RemoveAt(at);
			else if (at < 0)
				list.Add(r.S.Find(id) ?? sent);
			var reply = new JArray(N("bookmarks", "Node.Group", "Bookmarks"));
			foreach (var b in list)
				reply.Add(N("bookmark:" + Str(b, "ID"), "Node.Link", Str(b, "Name"), "bookmarks", reply.Count, Str(b, "Desc")).Set("LinkNodeID", Str(b, "ID")));
			return reply;
		}

		static object Barcode(Req r)
		{
			var value = r["value"];
			var n = r.S.Find(value) ?? r.S.All.FirstOrDefault(x => value != null && TagOf(x, "Barcode") == value);
			return n == null ? Error("Unknown code") : r.S.Page(n, r.Authed);
		}

		static object PushToken(Req r)
		{
			if (string.IsNullOrWhiteSpace(r["Token"]))
				return Error("No token");
			r.S.PushTokens[r.H("c3-deviceid") ?? ""] = r["Token"];
			return One(N("push", "Node", "OK"));
		}

		// The language: the form field "language" if sent, else the c3-language header; a language
		// name from Languages, an ISO code, or a locale such as fr-FR.
		static object Localised(Req r)
		{
			var english = JObject.Parse(string.IsNullOrWhiteSpace(r["languageFile"]) ? "{}" : r["languageFile"]);
			var lang = (r["language"] ?? r.H("c3-language") ?? "en").Trim();
			if (r.S.Languages[lang] is JObject named)
				lang = Str(named, "iso") ?? lang;
			lang = lang.Split('-', '_')[0].ToLowerInvariant();
			var table = r.S.Strings.Properties().FirstOrDefault(p => p.Name.Equals(lang, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
			var reply = new JObject();
			foreach (var p in english.Properties())
				reply[p.Name] = table?[p.Name]?.DeepClone() ?? p.Value.DeepClone();
			return reply.ToString(Formatting.None);
		}

		static object Unlock(Req r)
		{
			var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);
			var reply = new JArray();
			foreach (var n in r.S.All.Where(n => Nodes.Type(n).StartsWith("Node.Voucher", StringComparison.Ordinal) && TagOf(n, "Server.Unlockable") == "1" && r.S.Visible(n, r.Authed)))
				reply.Add(Clean(n).Set("TimeStamp", now));
			return reply.Count == 0 ? Error("Nothing to unlock") : reply;
		}

		static object RegionEvent(Req r)
		{
			var id = r["id"];
			if (!r.S.Regions.Any(x => id != null && Str(x, "ID") == id))
				return Error("Unknown region");
			r.S.RegionEvents.Add(string.Join(",", r["eventtype"], r["at"], id, r["uuid"], r["major"], r["minor"], r["type"], r.H("c3-deviceid")));
			return One(N("region-event", "Node", "Recorded " + r["eventtype"] + " " + id));
		}

		// GeoTags within radius km (haversine) of the map region's centre.
		static object GeoTags(Req r)
		{
			double lat = Num(r["c3-mapregion-latitude"]), lon = Num(r["c3-mapregion-longitude"]), radius = Num(r["c3-mapregion-radius"]);
			if (double.IsNaN(lat) || double.IsNaN(lon) || double.IsNaN(radius))
				return Error("Missing map region");
			var reply = new JArray(N("geotags", "Node", "Places"));
			foreach (var n in r.S.All.Where(n => Nodes.Type(n) == "Node.GeoTag" && r.S.Visible(n, r.Authed)))
				if (Km(lat, lon, (double?)n["Lat"] ?? double.NaN, (double?)n["Long"] ?? double.NaN) <= radius)
					reply.Add(Clean(n).Set("ParentID", "geotags").Set("SortOrder", reply.Count));
			if (reply.Count == 1)
				reply[0]["Desc"] = "No places";
			return reply;
		}

		static double Km(double lat1, double lon1, double lat2, double lon2)
		{
			double rad = Math.PI / 180, dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad;
			var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
			return 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
		}

		// For each typed control with tag Style.Cell.PostbackUri: its page, plus a suggestions Label right after
		// the control (the later siblings' SortOrder moved up by one in the reply).
		static object AutoComplete(Req r)
		{
			var reply = new List<JObject>();
			foreach (var kv in r.Controls)
			{
				var control = r.S.Find(kv.Key);
				var page = r.S.Find(Str(control, "ParentID"));
				if (page == null || TagOf(control, "Style.Cell.PostbackUri") == null)
					continue;
				var nodes = r.S.Page(page, r.Authed);
				if (Nodes.Type((JObject)nodes[0]) == "Node.Internal.AuthenticationRequiredError")
					return nodes;
				foreach (JObject n in nodes)
					if (!reply.Any(x => Str(x, "ID") == Str(n, "ID")))
						reply.Add(n);
				var typed = (kv.Value ?? "").Trim();
				var names = typed.Length == 0 ? new List<string>() : r.S.All
					.Where(n => !Internal(n) && n != control && r.S.Visible(n, r.Authed) && (Str(n, "Name") ?? "").StartsWith(typed, StringComparison.OrdinalIgnoreCase))
					.Select(n => Str(n, "Name")).Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase).Take(5).ToList();
				var label = N(kv.Key + "-suggestions", "Node.FormControls.Label", names.Count > 0 ? "Suggestions: " + string.Join(", ", names) : "No suggestions", Str(page, "ID"), Sort(control) + 1);
				reply.RemoveAll(x => Str(x, "ID") == Str(label, "ID"));
				foreach (var x in reply.Where(x => Str(x, "ParentID") == Str(page, "ID") && Sort(x) > Sort(control)))
					x["SortOrder"] = Sort(x) + 1;
				reply.Insert(reply.FindIndex(x => Str(x, "ID") == kv.Key) + 1, label);
			}
			return reply.Count == 0 ? Error("Nothing to complete") : new JArray(reply);
		}
	}
}
