using System.Linq;

namespace Core
{
	/// <summary>
	/// A data dictionary: its name, then one "key: value" line per key/value child.
	/// </summary>
	public class Browser_DataDictionary_Fragment : Browser_Node_Fragment
	{
		public static Browser_DataDictionary_Fragment newInstance(INode _node, string _tagName)
		{
			return new Browser_DataDictionary_Fragment { node = _node, tagName = _tagName };
		}

		protected override string DescriptionText()
		{
			var pairs = activity.NodeStore.Children(node.ID).OfType<Node.Data.Dictionary.KeyValuePair>().OrderBy(pair => pair.SortOrder).ThenBy(pair => pair.Name);
			return string.Join("\n", pairs.Select(pair => pair.Name + ": " + pair.Value));
		}
	}

}
