/*
 * Plain holder linking a cell's view to its node ID, parent node ID, row number and sort order;
 * the constructor only copies its arguments into them.
 */
using Android.Views;

namespace Core
{
	/// <summary>
	/// One cell of a row of side-by-side cells.
	/// </summary>
	public class RowAdjacentView
	{
		public string NodeID { get; set; }
		public View View { get; set; }
		public int RowNumber { get; set; }
		public int SortOrder { get; set; }
		public string ParentNodeID { get; set; }

		public RowAdjacentView(string nodeID, View view, int rowNumber, int sortOrder, string parentNodeID)
		{
			NodeID = nodeID;
			View = view;
			RowNumber = rowNumber;
			SortOrder = sortOrder;
			ParentNodeID = parentNodeID;
		}
	}
}
