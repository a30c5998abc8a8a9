namespace Core
{
	/// <summary>
	/// Kept in a cell's view Tag, so that a view leads back to its node and fragment tag.
	/// </summary>
	public class FragmentViewTag
	{
		public INode node;
		public string tagName;

		public FragmentViewTag(INode node, string tagName)
		{
			this.node = node;
			this.tagName = tagName;
		}
	}
}
