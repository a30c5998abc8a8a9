using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// The plainest cell, for a screen that is not a browser: the node's name at a given width, in
	/// the screen's body foreground colour.
	/// </summary>
	public class Node_Dynamic_Fragment : Android.Support.V4.App.Fragment
	{
		public INode node;
		public string tagName;
		float widthPx;

		public static Node_Dynamic_Fragment newInstance(INode _node, string _tagName, float _widthPx, bool _isFormControl)
		{
			Node_Dynamic_Fragment fragment = new Node_Dynamic_Fragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.widthPx = _widthPx;
			return fragment;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			var text = new TextView(Activity);
			text.Text = node.Name;
			text.LayoutParameters = new LinearLayout.LayoutParams((int)widthPx, LinearLayout.LayoutParams.WrapContent);
			string foregroundColour = ((ActivityRowFragments)this.Activity).styleBodyForegroundColor;
			if (!string.IsNullOrEmpty(foregroundColour))
				text.SetTextColor(Utilities.GetColorFromHexString(foregroundColour));
			return text;
		}
	}
}
