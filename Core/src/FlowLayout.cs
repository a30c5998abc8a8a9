using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Core
{
	/// <summary>
	/// The list's container of cells; the platform lays them out. It keeps the cells in page
	/// order, whenever they are added: the page's own cells first, then each cell by its group's
	/// or iterator's sort order (else its own) and its own, a generated cell by its iterator's
	/// sort order and index, a row by its tags.
	/// </summary>
	public class FlowLayout : ViewGroup
	{
		public FlowLayout(Context context) : this(context, null)
		{
		}

		public FlowLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public override void AddView(View child, int index)
		{
			var place = Place(child);
			if (index < 0 && place != null)
			{
				for (index = ChildCount; index > 0 && Place(GetChildAt(index - 1)) is { } before && before.CompareTo(place.Value) > 0; index--)
				{
				}
			}
			base.AddView(child, index);
		}

		/// <summary>
		/// The cell's place, from the FragmentViewTag in its view's Tag; null for other views,
		/// which stay where they are added.
		/// </summary>
		(int, int)? Place(View cell)
		{
			var tag = cell.Tag as Utilities.JavaLangObjectWrapper<FragmentViewTag>;
			var activity = Context as ABS_Browser_Activity;
			if (tag == null || activity == null || activity.nodeRoot == null)
				return null;
			INode node = tag.Value.node;
			if (node.ID == activity.nodeRoot.ID)
				return (int.MinValue, 0);
			if (node.HasTag("IteratorParentSortOrder"))
				return (Int32.Parse(node.Tags["IteratorParentSortOrder"]), Int32.Parse(node.Tags["IteratorChildIndex"]));
			if (node.HasTag("ParentGroupSortOrder"))
				return (Int32.Parse(node.Tags["ParentGroupSortOrder"]), node.SortOrder);
			INode parent = activity.NodeStore.NodeWithID(node.ParentID);
			if (parent != null && (parent.Type == "Node.Group" || parent is Node.Iterator))
				return (parent.SortOrder, node.SortOrder);
			return (node.SortOrder, int.MinValue);
		}
	}
}
