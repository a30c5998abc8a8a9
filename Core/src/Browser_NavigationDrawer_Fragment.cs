using System.Linq;
using Android.OS;
using Android.Views;

namespace Core
{
	/// <summary>
	/// The navigation drawer: the cells of the drawer node's children; its buttons close the
	/// drawer when they submit.
	/// </summary>
	public class Browser_NavigationDrawer_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;

		public INode drawerNode
		{
			get { return node; }
			set { node = value; }
		}

		public static Browser_NavigationDrawer_Fragment newInstance(INode _drawerNode, string _tagName)
		{
			return new Browser_NavigationDrawer_Fragment { node = _drawerNode, tagName = _tagName };
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			RestoreNode(app, bundle);
			if (node == null)
				return RemoveForMissingNode();
			fragmentView = inflater.Inflate(Resource.Layout.Browser_NavigationDrawer, container, false);
			return fragmentView;
		}

		public override void OnActivityCreated(Bundle bundle)
		{
			base.OnActivityCreated(bundle);
			// A drawer removed for a missing node has nothing to list.
			if (node != null)
				UpdateViewData();
		}

		/// <summary>
		/// Replaces the drawer's cells with those of the drawer node's children.
		/// </summary>
		public void UpdateViewData()
		{
			var transaction = ChildFragmentManager.BeginTransaction();
			foreach (var cell in ChildFragmentManager.Fragments.ToList())
				transaction.Remove(cell);
			foreach (var child in app.NodeStore.Children(node.ID).OrderBy(n => n.SortOrder).ThenBy(n => n.Name))
			{
				string tag = "Drawer-" + child.ID;
				if (child is Node.FormControls.Button)
					transaction.Add(Resource.Id.layoutDrawer, Browser_FormButton_Fragment.newInstance(child, tag, 0, true), tag);
				else
					transaction.Add(Resource.Id.layoutDrawer, Browser_Node_Fragment.newInstance(child, tag), tag);
			}
			transaction.CommitAllowingStateLoss();
		}
	}
}
