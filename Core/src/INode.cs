using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// One item of server content: a page, a cell, a form control, a voucher. Tags carry the
	/// styles and behaviours; the kind's own fields live on the Node subclasses.
	/// </summary>
	public interface INode
	{
		string ID { get; set; }
		string ParentID { get; set; }
		string Name { get; set; }
		string Desc { get; set; }
		string Type { get; set; }
		int SortOrder { get; set; }
		Dictionary<string, string> Tags { get; set; }
		string CommonChildType { get; set; }
		DateTime CacheExpires { get; set; }
		List<string> AncestorIDs { get; set; }
		DateTime TimeStamp { get; set; }

		string this[string key] { get; }

		bool HasTags();
		bool HasTag(string key);
		string GetTag(string key);
		bool TagValueIsTrue(string key);
		IEnumerable<KeyValuePair<string, string>> GetAllTags();

		string ToXml();
		JObject ToJsonObject();
	}
}
