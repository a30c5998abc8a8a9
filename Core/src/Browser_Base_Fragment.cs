using System;
using Android.OS;
using Android.Views;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// Base of the browser's cells: the node a cell shows, its fragment tag, the hosting
	/// browser and the cell's view.
	/// </summary>
	public class Browser_Base_Fragment : Android.Support.V4.App.Fragment
	{
		public INode node;
		public string tagName;
		public ABS_Browser_Activity activity;
		public View fragmentView;
		public bool hasEvaluatedJavascript;
		public bool fragmentIsActive;
		public bool isPinnedToTop;
		public bool isPinnedToBottom;

		/// <summary>
		/// Keeps the node's ID, the fragment tag and, for a node that carries it, the node's JSON.
		/// </summary>
		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			savedInstanceState.PutString("nodeID", node.ID);
			savedInstanceState.PutString("tagName", tagName);
			if (node.HasTags() && node.Tags.ContainsKey("nodeJSON"))
				savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);
			base.OnSaveInstanceState(savedInstanceState);
		}

		/// <summary>
		/// After a re-creation: the node from the store by its saved ID, else from its saved JSON,
		/// and the saved fragment tag.
		/// </summary>
		protected void RestoreNode(CoreApplication app, Bundle bundle)
		{
			if (node == null)
			{
				node = app.NodeStore.NodeWithID(bundle.GetString("nodeID"));
				if (node == null)
				{
					try
					{
						node = NodeFactory.GetNode(JObject.Parse(bundle.GetString("nodeJSON")));
					}
					catch { }
				}
			}
			if (tagName == null)
				tagName = bundle.GetString("tagName");
		}

		/// <summary>
		/// For a re-created cell whose node neither the store nor the saved JSON gives back: it has
		/// nothing to show, so it takes itself out of its list and has no view.
		/// </summary>
		protected View RemoveForMissingNode()
		{
			FragmentManager.BeginTransaction().Remove(this).CommitAllowingStateLoss();
			return null;
		}

		public override void OnAttach(Android.App.Activity _activity)
		{
			base.OnAttach(_activity);
			activity = _activity as ABS_Browser_Activity;
		}

		/// <summary>
		/// Shows a new version of the cell's node.
		/// </summary>
		public virtual void UpdateContent(INode _node)
		{
			node = _node;
		}

		/// <summary>
		/// A pinned cell is measured once laid out, then moved by the list into the pinned row.
		/// </summary>
		public void CheckPinning()
		{
			if (!isPinnedToTop && !isPinnedToBottom)
				return;
			GlobalLayoutListener listener = null;
			listener = new GlobalLayoutListener(() =>
				{
					fragmentView.ViewTreeObserver.RemoveGlobalOnLayoutListener(listener);
					var list = (CoreListFragment)activity.SupportFragmentManager.FindFragmentByTag("list");
					fragmentView.Measure(0, 0);
					if (isPinnedToTop)
						list.OnMeasuredPinToTopHeight(fragmentView.MeasuredHeight, this);
					else
						list.OnMeasuredPinToBottomHeight(fragmentView.MeasuredHeight, this);
				});
			fragmentView.ViewTreeObserver.AddOnGlobalLayoutListener(listener);
		}

		/// <summary>
		/// A copy of the node with its script-driven values evaluated; script, when given, runs
		/// first (to set the globals the values read).
		/// </summary>
		public INode EvaluateNodeJavascript(CoreApplication app, INode _node, string script = null, int index = 0)
		{
			if (!string.IsNullOrEmpty(script))
				app.jsEngine.Execute(script);
			return Utilities.CopyWithExecutableProperties(app, _node);
		}

		/// <summary>
		/// Opens or closes a collapse set and shows or hides its cells in the list.
		/// </summary>
		public void ToggleCollapseSet(string setID)
		{
			bool open = !(activity.collapseGroupState.ContainsKey(setID) && activity.collapseGroupState[setID]);
			activity.collapseGroupState[setID] = open;
			var list = (CoreListFragment)activity.SupportFragmentManager.FindFragmentByTag("list");
			if (open)
				list.ShowDefaultVisibleItems(setID);
			else
				list.HideDefaultVisibleItems(setID);
		}
	}
}
