// Stand-in of the app's backend: the content it serves (nodes, users, languages, regions) and the state it keeps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Server
{
	class User
	{
		public string ID, Phone, Pin, Name, Email;
		public List<string> Tokens = new List<string>();
	}

	class Store
	{
		public readonly List<JObject> All = new List<JObject>();
		public readonly Dictionary<string, JObject> ById = new Dictionary<string, JObject>();
		Dictionary<string, List<JObject>> children;
		public readonly List<User> Users = new List<User>();
		public readonly JObject ClientConfig = new JObject(), Languages = new JObject(), Strings = new JObject();
		public readonly List<JObject> Regions = new List<JObject>();

		// State kept between requests.
		public readonly HashSet<string> Devices = new HashSet<string>();
		public readonly Dictionary<string, List<JObject>> Bookmarks = new Dictionary<string, List<JObject>>();
		public readonly Dictionary<string, string> PushTokens = new Dictionary<string, string>();
		public readonly List<string> RegionEvents = new List<string>();
		readonly Dictionary<string, int> counters = new Dictionary<string, int>();

		public Store(string dir, string root)
		{
			foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
			{
				var o = JObject.Parse(File.ReadAllText(file).Replace("{host}", root));
				foreach (JObject n in o["Nodes"] ?? new JArray())
				{
					var id = Nodes.Str(n, "ID");
					if (ById.TryGetValue(id, out var old))
						All.Remove(old);
					All.Add(n);
					ById[id] = n;
				}
				foreach (var u in (o["Users"] ?? new JArray()).ToObject<List<User>>())
				{
					u.Phone = Phone(u.Phone) ?? u.Phone;
					Users.RemoveAll(x => x.ID == u.ID);
					Users.Add(u);
				}
				Merge(ClientConfig, o["ClientConfig"]);
				Merge(Languages, o["Languages"]);
				foreach (var p in (o["Strings"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
				{
					if (!(Strings[p.Name] is JObject table))
						Strings[p.Name] = table = new JObject();
					Merge(table, p.Value);
				}
				foreach (JObject r in o["Regions"] ?? new JArray())
				{
					Regions.RemoveAll(x => Nodes.Str(x, "ID") == Nodes.Str(r, "ID"));
					Regions.Add(r);
				}
			}
			Index();
		}

		void Index()
		{
			children = All.Where(n => Nodes.Str(n, "ParentID") != null)
				.GroupBy(n => Nodes.Str(n, "ParentID"))
				.ToDictionary(g => g.Key, g => g.OrderBy(Nodes.Sort).ThenBy(n => Nodes.Str(n, "Name"), StringComparer.Ordinal).ToList());
		}

		static void Merge(JObject into, JToken from)
		{
			foreach (var p in (from as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
				into[p.Name] = p.Value.DeepClone();
		}

		// Puts a node in place of the one with its ID (null removes that node), as a change of the content.
		public void Set(string id, JObject n)
		{
			if (ById.Remove(id, out var old))
				All.Remove(old);
			if (n != null)
				All.Add(ById[id] = n);
			Index();
		}

		public int Next(string what)
		{
			counters.TryGetValue(what, out int n);
			return counters[what] = n + 1;
		}

		public JObject Find(string id) => id != null && ById.TryGetValue(id, out var n) ? n : null;

		// A node needs login when it or an ancestor carries RequiresLogin: true.
		public bool NeedsLogin(JObject n)
		{
			var seen = new HashSet<string>();
			for (; n != null && seen.Add(Nodes.Str(n, "ID")); n = Find(Nodes.Str(n, "ParentID")))
				if ((bool?)n["RequiresLogin"] == true)
					return true;
			return false;
		}

		public bool Visible(JObject n, bool authed) => authed || !NeedsLogin(n);

		// The page of a node: the node, then its descendants (each child followed by its own descendants),
		// leaving out the subtrees that need login when the request has no valid auth.
		public JArray Page(JObject root, bool authed)
		{
			// A page with Forbidden: true is refused to every device (HTTP 403).
			if ((bool?)root["Forbidden"] == true)
				throw new UnauthorizedAccessException("Forbidden");
			if (!Visible(root, authed))
				return Nodes.AuthRequired();
			var page = new JArray();
			var seen = new HashSet<string>();
			void Walk(JObject n)
			{
				if (!seen.Add(Nodes.Str(n, "ID")))
					return;
				page.Add(Nodes.Clean(n));
				if (children.TryGetValue(Nodes.Str(n, "ID"), out var kids))
					foreach (var k in kids)
						if (authed || (bool?)k["RequiresLogin"] != true)
							Walk(k);
			}
			Walk(root);
			return page;
		}

		// UK numbers: mobiles 07 + 9 digits, landlines 01/02 + 8 or 9 digits, in national or +44/0044/44 form.
		public static string Phone(string s)
		{
			if (s == null)
				return null;
			var m = Regex.Match(Regex.Replace(s, @"[\s\-\.\(\)]", ""), @"^(?:(?:\+|00)?440?|0)(7\d{9}|[12]\d{8,9})$");
			return m.Success ? "+44" + m.Groups[1].Value : null;
		}

		public JArray Login(string username, string pin)
		{
			var phone = Phone(username);
			var u = Users.FirstOrDefault(x => phone != null && x.Phone == phone);
			if (u == null || string.IsNullOrEmpty(pin) || u.Pin != pin)
				return Nodes.Error("Wrong phone number or PIN");
			var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
			u.Tokens.Add(token);
			var node = Nodes.N(u.ID, "Node.Internal.User", u.Name).Tag("AuthToken", token).Tag("PhoneNumber", u.Phone);
			node["AuthToken"] = token;
			return new JArray(node);
		}

		// c3-userauth = "<userID>:<hex lowercase SHA-256 of '<userID>:<authToken>'>".
		public User Authed(string header)
		{
			int i = header?.LastIndexOf(':') ?? -1;
			if (i <= 0)
				return null;
			var id = header.Substring(0, i);
			var hash = header.Substring(i + 1);
			var u = Users.FirstOrDefault(x => x.ID == id);
			return u != null && u.Tokens.Any(t => Hash(id + ":" + t).Equals(hash, StringComparison.OrdinalIgnoreCase)) ? u : null;
		}

		public static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
	}

	// Building, copying and reading nodes in the wire format.
	static class Nodes
	{
		static readonly string[] serverOnly = { "RequiresLogin" };

		public static JObject N(string id, string type, string name, string parent = null, int sort = 0, string desc = null)
		{
			var n = new JObject { ["ID"] = id, ["Type"] = type, ["Name"] = name };
			if (parent != null)
			{
				n["ParentID"] = parent;
				n["SortOrder"] = sort;
			}
			if (desc != null)
				n["Desc"] = desc;
			n["Tags"] = new JObject();
			return n;
		}

		public static JObject Tag(this JObject n, string key, string value)
		{
			n["Tags"][key] = value;
			return n;
		}

		public static JObject Set(this JObject n, string key, JToken value)
		{
			n[key] = value;
			return n;
		}

		public static string Str(JObject n, string key) => n?[key] is JValue v && v.Value != null ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : null;
		public static string TagOf(JObject n, string key) => Str(n?["Tags"] as JObject, key);
		public static string Type(JObject n) => Str(n, "Type") ?? "Node";
		public static int Sort(JObject n) => (int?)n["SortOrder"] ?? 0;

		// A copy for a reply, without the server-only fields.
		public static JObject Clean(JObject n)
		{
			var c = (JObject)n.DeepClone();
			foreach (var f in serverOnly)
				c.Remove(f);
			if (!(c["Tags"] is JObject))
				c["Tags"] = new JObject();
			return c;
		}

		public static JArray One(JObject n) => new JArray(n);
		public static JArray Error(string message) => One(N("error", "Node.Internal.Error", message));
		public static JArray AuthRequired() => One(N("auth-required", "Node.Internal.AuthenticationRequiredError", "Please log in"));

		// Node XML as the app sends it: scalar attributes and <Tags><Tag Key="…">value</Tag></Tags>.
		public static JObject FromXml(string xml)
		{
			if (string.IsNullOrWhiteSpace(xml))
				return null;
			var e = XElement.Parse(xml);
			e = e.Attribute("ID") != null ? e : e.Descendants().FirstOrDefault(x => x.Attribute("ID") != null);
			if (e == null)
				return null;
			var n = new JObject();
			foreach (var a in e.Attributes())
				n[a.Name.LocalName] = a.Value;
			var tags = new JObject();
			foreach (var t in e.Elements("Tags").Elements("Tag"))
				tags[(string)t.Attribute("Key") ?? ""] = t.Value;
			n["Tags"] = tags;
			return n;
		}

		public static double Num(string s)
		{
			if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) || double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d))
				return d;
			return double.NaN;
		}
	}
}
