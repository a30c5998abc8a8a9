/*
 * Holds the fields every node shares, with each nested kind adding its own; JSON fields no
 * property holds are kept in Fields, so a node serialises back whole. Key reads, XML and the
 * voucher's script JSON all start from ToJsonObject, which uses NodeFactory's serializer and so
 * leaves out null properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// The base node, with the node kinds nested in it so that a kind's class path is its Type
	/// string: "Node.Voucher.FlashPass" is Node.Voucher.FlashPass.
	/// </summary>
	public class Node : INode
	{
		public string ID { get; set; }
		public string ParentID { get; set; }
		public string Name { get; set; }
		public string Desc { get; set; }
		public string Type { get; set; }
		public int SortOrder { get; set; }
		public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
		public string CommonChildType { get; set; }
		public DateTime CacheExpires { get; set; }
		public List<string> AncestorIDs { get; set; } = new List<string>();
		public DateTime TimeStamp { get; set; }

		// Fields of the reply that no property holds, kept so that a node round-trips whole.
		[JsonExtensionData]
		public IDictionary<string, JToken> Fields = new Dictionary<string, JToken>();

		/// <summary>
		/// A tag's value, else the value of the node's field of that name, else null.
		/// </summary>
		public string this[string key]
		{
			get
			{
				// Tags come first: a tag named "Name" hides the Name property.
				if (HasTag(key))
					return Tags[key];
				// Serialises the whole node for each key not in the tags; a missing key, or one
				// whose value was null and so left out, gives null.
				var value = ToJsonObject()[key];
				return value != null ? value.ToString() : null;
			}
		}

		public bool HasTags()
		{
			return Tags != null && Tags.Count > 0;
		}

		public bool HasTag(string key)
		{
			return Tags != null && Tags.ContainsKey(key);
		}

		public string GetTag(string key)
		{
			return HasTag(key) ? Tags[key] : null;
		}

		public bool TagValueIsTrue(string key)
		{
			var value = GetTag(key);
			// Only "1" or "true" in any case count; a missing tag, "0" or "yes" is false.
			return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
		}

		public IEnumerable<KeyValuePair<string, string>> GetAllTags()
		{
			return Tags ?? Enumerable.Empty<KeyValuePair<string, string>>();
		}

		public JObject ToJsonObject()
		{
			return JObject.FromObject(this, NodeFactory.Serializer);
		}

		/// <summary>
		/// Scalar fields become attributes, tags become Tag elements.
		/// </summary>
		public string ToXml()
		{
			var element = new XElement("Node");
			foreach (var property in ToJsonObject().Properties())
			{
				// Only scalars become attributes; Tags, AncestorIDs and any other array or object
				// are skipped. Strings go in as they are; other scalars go in as compact JSON with
				// quotes trimmed, so a SortOrder of 3 becomes "3".
				var value = property.Value as JValue;
				if (value != null)
					element.SetAttributeValue(property.Name, value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None).Trim('"'));
			}
			// The Tags element is always written, empty when the node has no tags.
			element.Add(new XElement("Tags", GetAllTags().Select(tag => new XElement("Tag", new XAttribute("Key", tag.Key), tag.Value))));
			return element.ToString(SaveOptions.DisableFormatting);
		}

		public class Group : Node { }

		/// <summary>
		/// NavigationProcessor takes LinkNodeID first and LinkUri only when that is null, both read
		/// through the key indexer, so a tag of either name wins.
		/// </summary>
		public class Link : Node
		{
			public string LinkNodeID { get; set; }
			public string LinkUri { get; set; }
		}

		public class QueryResult : Node { }

		public class GeoTag : Node
		{
			public double Lat { get; set; }
			public double Long { get; set; }
		}

		public class Iterator : Node
		{
			/// <summary>
			/// Reads and writes the enum by name, such as "ActiveVouchers", not by number.
			/// </summary>
			[JsonConverter(typeof(StringEnumConverter))]
			public IteratorType IteratorType { get; set; }
		}

		public class Orderable : Node
		{
			/// <summary>
			/// Its Type string is "Node.Orderable.Option": NodeFactory turns the dots into
			/// nested-class separators to find it.
			/// </summary>
			public class Option : Orderable
			{
				public int MinimumChoices { get; set; }
				public int MaximumChoices { get; set; }
			}

			public class Purchaseable : Orderable
			{
				public double Price { get; set; }
			}
		}

		/// <summary>
		/// NodeStore.Tickets counts only nodes of exactly this class; the kinds nested below derive
		/// from Node, not Voucher.
		/// </summary>
		public class Voucher : Node
		{
			/// <summary>Minutes the voucher stays valid once activated.</summary>
			public int Lifetime { get; set; }
			public DateTime Expiry { get; set; }
			/// <summary>
			/// NodeStore.Add keeps the stored Activated, Expiry and ForceExpired when the stored
			/// Activated is later than the incoming one.
			/// </summary>
			public DateTime Activated { get; set; }
			public bool ForceExpired { get; set; }

			/// <summary>
			/// The voucher's JSON without its photo, for handing to scripts.
			/// </summary>
			public JObject ToSafeJSONObject()
			{
				// A new JObject each call, so removing the photo tag leaves the node's own Tags as
				// they are.
				var json = ToJsonObject();
				(json["Tags"] as JObject)?.Remove("Ticket_PhotoID");
				return json;
			}

			public class Activator : Node { }

			public class BarCode : Node
			{
				public string Logic { get; set; }
			}

			public class Countdown : Node { }

			public class FlashPass : Node
			{
				public string PassType { get; set; }
				/// <summary>Seconds between watermark changes.</summary>
				public int UpdateResolution { get; set; }
				public string Seed { get; set; }
			}
		}

		/// <summary>
		/// The static holders only shape Type paths: "Node.Layout" alone names no node class, and
		/// NodeFactory reads it as a plain Node.
		/// </summary>
		public static class Layout
		{
			public class Row : Node { }
		}

		public static class Media
		{
			public class Image : Node
			{
				public string Uri { get; set; }
				public string LinkUri { get; set; }
				public double SizeX { get; set; }
				public double SizeY { get; set; }
			}
		}

		public static class FormControls
		{
			public class Label : Node { }

			public class TextBox : Node
			{
				public string Value { get; set; }
				public string ValidationRegex { get; set; }
				public bool ReadOnly { get; set; }
				public int Lines { get; set; }
				public string StringType { get; set; }
				public bool Password { get; set; }
			}

			public class Button : Node { }

			public class ListBox : Node
			{
				public string Value { get; set; }
			}

			public class Toggle : Node
			{
				public string OnValue { get; set; }
				public string OffValue { get; set; }
				public bool State { get; set; }
			}

			public class DateTimePicker : Node
			{
				public string PickerType { get; set; }
				public DateTime Value { get; set; }
				public DateTime MinValue { get; set; }
				public DateTime MaxValue { get; set; }
			}

			public class SecureWalletPicker : Node
			{
				public string ItemType { get; set; }
			}

			public class ImagePicker : Node { }

			public class OptionPicker : Node { }

			public class OrderGroup : Node { }

			public class ContextItem : Node { }
		}

		public static class Data
		{
			public class Dictionary : Node
			{
				public class KeyValuePair : Node
				{
					public string Value { get; set; }
				}
			}
		}

		/// <summary>
		/// GetNodeForNavAction answers with null when a reply starts with an Error or a User.
		/// </summary>
		public static class Internal
		{
			public class User : Node { }

			public class Error : Node { }

			public class AuthenticationRequiredError : Node { }
		}
	}
}
