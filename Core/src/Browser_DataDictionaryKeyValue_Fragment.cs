namespace Core
{
	/// <summary>
	/// One key/value pair: the key as the name, the value under it.
	/// </summary>
	public class Browser_DataDictionaryKeyValue_Fragment : Browser_Node_Fragment
	{
		public static Browser_DataDictionaryKeyValue_Fragment newInstance(INode _node, string _tagName)
		{
			return new Browser_DataDictionaryKeyValue_Fragment { node = _node, tagName = _tagName };
		}

		protected override string DescriptionText()
		{
			return ((Node.Data.Dictionary.KeyValuePair)node).Value;
		}
	}
}
