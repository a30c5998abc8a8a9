/*
 * Lays out a row of member cells side by side. OnCreateView adds one container per member, sized
 * from the member's Style.Cell.Width share of the activity's width, and records each container's
 * generated ID. OnActivityCreated then adds each member fragment into the container at its index.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// A row of narrow cells side by side, each as wide as its Style.Cell.Width share.
	/// </summary>
	public class Browser_Row_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		List<Browser_Base_Fragment> memberFragments = new List<Browser_Base_Fragment>();
		List<int> memberContainerIds = new List<int>();

		public static Browser_Row_Fragment newInstance(INode _rowNode, string _tagName, List<Browser_Base_Fragment> _memberFragments, string _rowNodeJSON)
		{
			Browser_Row_Fragment fragment = new Browser_Row_Fragment();
			fragment.node = _rowNode;
			fragment.tagName = _tagName;
			fragment.memberFragments = _memberFragments;
			// The row's JSON is kept in the row node's tags under "nodeJSON".
			fragment.node.Tags["nodeJSON"] = _rowNodeJSON;
			return fragment;
		}

		public int ChildFragmentCount
		{
			get { return memberFragments.Count; }
		}

		public int RowMinimumHeight
		{
			// Reads the inflated view, so it is valid only after OnCreateView has run.
			get { return fragmentView.MinimumHeight; }
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			RestoreNode(app, bundle);
			if (node == null)
				return RemoveForMissingNode();

			fragmentView = inflater.Inflate(Resource.Layout.Browser_Row, container, false);
			var layoutRow = (LinearLayout)fragmentView;
			foreach (var member in memberFragments)
			{
				int widthPercent = 0;
				var width = member.node.GetTag("Style.Cell.Width") ?? string.Empty;
				// "25%" parses as 25; a missing or unreadable width leaves 0, giving a container
				// of no width.
				Int32.TryParse(width.TrimEnd('%'), out widthPercent);
				var memberContainer = new LinearLayout(activity);
				memberContainer.Id = View.GenerateViewId();
				// An activity 1080 px wide with 25 gives a 270 px container.
				memberContainer.LayoutParameters = new LinearLayout.LayoutParams((int)(activity.activityWidthPx * widthPercent / 100), LinearLayout.LayoutParams.WrapContent);
				layoutRow.AddView(memberContainer);
				// IDs are kept in member order, so memberContainerIds[i] holds memberFragments[i].
				memberContainerIds.Add(memberContainer.Id);
			}
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(new FragmentViewTag(node, tagName));
			return fragmentView;
		}

		public override void OnActivityCreated(Bundle bundle)
		{
			base.OnActivityCreated(bundle);
			var transaction = ChildFragmentManager.BeginTransaction();
			for (int i = 0; i < memberFragments.Count; i++)
				transaction.Add(memberContainerIds[i], memberFragments[i], memberFragments[i].tagName);
			// Commits even after the state was saved, where a plain Commit would throw.
			transaction.CommitAllowingStateLoss();
		}
	}
}
