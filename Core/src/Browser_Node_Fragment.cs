/*
 * Inflates a cell showing the node's name and DescriptionText, coloured and sized by its cell
 * style. A tap does one of three things: for a form control, it sends a HandleControlClickEvent
 * request and opens the reply; for a link, it starts a navigation intent; otherwise it opens the
 * node by ID. UpdateContent swaps in a new node and redraws the cell.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// The generic cell: the node's name and description. A tap opens the node's page, follows a
	/// link, or, for a form control shown as a plain cell, submits the control.
	/// </summary>
	public class Browser_Node_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		/// <summary>
		/// Width of the parent container, passed on to the container styles; 0 when not given.
		/// </summary>
		float parentWidthPx;
		/// <summary>
		/// Makes a tap submit the control to the server instead of opening the node.
		/// </summary>
		bool isFormControl;

		public static Browser_Node_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0, bool _isFormControl = false)
		{
			Browser_Node_Fragment fragment = new Browser_Node_Fragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			fragment.isFormControl = _isFormControl;
			return fragment;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			RestoreNode(app, bundle);
			if (node == null)
				return RemoveForMissingNode();

			fragmentView = inflater.Inflate(Resource.Layout.Browser_Node, container, false);
			SetUpView();
			fragmentView.Click += Cell_Click;
			CheckPinning();
			// FlowLayout reads this tag to place the cell among its siblings.
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(new FragmentViewTag(node, tagName));
			return fragmentView;
		}

		public void SetUpView()
		{
			var cellStyle = new BrowserViewHelper.CellStyle(node);
			BrowserViewHelper.SetContainerStyles(activity, cellStyle, fragmentView, node.ID, parentWidthPx);

			var txtNodeName = fragmentView.FindViewById<TextView>(Resource.Id.txtNodeName);
			var txtNodeDesc = fragmentView.FindViewById<TextView>(Resource.Id.txtNodeDesc);
			txtNodeName.Text = node.Name;
			txtNodeDesc.Text = DescriptionText();
			// An empty description is hidden with Gone, so it takes no room under the name.
			txtNodeDesc.Visibility = string.IsNullOrEmpty(txtNodeDesc.Text) ? ViewStates.Gone : ViewStates.Visible;

			// The cell style's colour wins over the activity's body colour; when both are empty,
			// the layout's colours stay.
			string foregroundColour = !string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor) ? cellStyle.strStyleCellForegroundColor : activity.styleBodyForegroundColor;
			if (!string.IsNullOrEmpty(foregroundColour))
			{
				txtNodeName.SetTextColor(Utilities.GetColorFromHexString(foregroundColour));
				txtNodeDesc.SetTextColor(Utilities.GetColorFromHexString(foregroundColour));
			}
			// The font size applies to the name only.
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellFontSize))
				txtNodeName.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp(cellStyle.strStyleCellFontSize));
		}

		/// <summary>
		/// The text under the name.
		/// </summary>
		protected virtual string DescriptionText()
		{
			return node.Desc;
		}

		void Cell_Click(object sender, EventArgs e)
		{
			if (isFormControl)
			{
				var request = new Dictionary<string, string> { { "InitType", "HandleControlClickEvent" }, { "ControlNodeID", node.ID } };
				NavigationProcessor.GetNodeForNavAction(request, activity, reply =>
					{
						// A null reply opens nothing, and the open is posted to the UI thread.
						if (reply != null)
							activity.RunOnUiThread(() => NavigationProcessor.Open(reply, activity));
					});
			}
			else if (node is Node.Link)
				NavigationProcessor.StartNavigationIntent(node, activity);
			else
				NavigationProcessor.OpenNode(activity, node.ID);
		}

		public override void UpdateContent(INode _node)
		{
			node = _node;
			// The tag is renewed to name the new node, and SetUpView is posted to the UI thread,
			// so callers need not be on it.
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(new FragmentViewTag(node, tagName));
			activity.RunOnUiThread(() => SetUpView());
		}
	}
}
