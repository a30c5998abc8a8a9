using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using AlertDialog = Android.App.AlertDialog;
using Android.Support.V7.App;
using Newtonsoft.Json.Linq;
using static Core.Node;
using Java.Util;
using Android.Graphics;
using Android.Text;
using WindowManager = Android.Views.WindowManager;

namespace Core
{
	/// <summary>
	/// Shows a node's name in upper case as a section header, with cell styling, and hides the
	/// media area when the node has a Style.Cell.Hide tag.
	/// </summary>
	public class Browser_SectionHeader_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public TextView txtSectionName;
		private float parentWidthPx;

		// A factory method used to construct instances
		public static Browser_SectionHeader_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0)
		{
			Browser_SectionHeader_Fragment fragment = new Browser_SectionHeader_Fragment();
			fragment.node = _node;
			fragment.tagName = _tagName;
			// A width of 0 is the default when no parent width is given, and it is passed on to
			// SetContainerStyles as is.
			fragment.parentWidthPx = _parentWidthPx;
			return fragment;
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity) _activity;
		}

		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			savedInstanceState.PutString("nodeID", node.ID);
			savedInstanceState.PutString("tagName", tagName);
			if (node.HasTags() && node.Tags.ContainsKey("nodeJSON"))
			{
				savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);			
			}
			base.OnSaveInstanceState (savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)this.Activity.Application;

			//If node variable is null (eg. when returning to a node from the backstack) - retrieve it from the nodestore via the ID held in the bundle.
			if (this.node == null) 
			{
				this.node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (this.node == null) {
					//If Node still cannot be found - such as after rotation - there are chances we can retrieve it from the NodeJSON value stored in the bundle.
					String nodeJSON = bundle.GetString ("nodeJSON");
					try {
						JObject nodeData = JObject.Parse(nodeJSON);
						this.node = NodeFactory.GetNode(nodeData);
					}
					catch { }
				}
			}
			//If the tagName variable is null - ie. the fragment has been recreated, get it from the bundle
			if (this.tagName == null) {
				this.tagName = bundle.GetString ("tagName");
			}
			if (this.node == null)
				return RemoveForMissingNode ();

			this.fragmentView = inflater.Inflate (Resource.Layout.browser_sectionheader_1, container, false);
			// This tag is replaced a few lines below by the FragmentViewTag wrapper, and the
			// wrapper is the value that stays on the view.
			this.fragmentView.Tag = this.node.ID;

			FragmentViewTag fragmentViewTag = new FragmentViewTag (this.node, tagName);
			this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragmentViewTag);

			SetUpView();

			return fragmentView;
		}

		public void SetUpView(){
            BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle(this.node);
            BrowserViewHelper.SetContainerStyles(activity, cellStyle, this.fragmentView, this.node.ID, parentWidthPx);

            bool shouldItBeVisible = true;

			// Only the presence of the key counts here, so any value, even "false", hides the
			// media area.
			if (this.node.HasTags () && this.node.Tags.ContainsKey ("Style.Cell.Hide")) {
				// make invisible
				shouldItBeVisible = false;
			}

			if (!shouldItBeVisible) {
				RelativeLayout layoutMedia = this.fragmentView.FindViewById (Resource.Id.layoutMediaSection_1) as RelativeLayout;
				if (layoutMedia != null) {
					layoutMedia.Visibility = ViewStates.Gone;
				}
			}

			txtSectionName = this.fragmentView.FindViewById (Resource.Id.txtSectionName) as TextView;
			txtSectionName.Text = this.node.Name.ToUpperInvariant();
            if (!string.IsNullOrEmpty(cellStyle.strStyleCellFontSize))
            {
                txtSectionName.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp(cellStyle.strStyleCellFontSize));
            }
		}

		public override void UpdateContent (INode _node)
		{
			//Whenever the tab becomes visible, update the fragment with the node contained in the tab. Required to get around snapping back to default node after rotation.
			this.node = _node;

			FragmentViewTag fragmentViewTag = new FragmentViewTag (this.node, tagName);
			this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragmentViewTag);

			//We're running this on the UI thread as it may be called from ActivateNewTabForNode (when updating from the Browser)
			Activity.RunOnUiThread (() => SetUpView());
		}

		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}
		public  override void OnDestroyView ()
		{
			base.OnDestroyView ();
		}

		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu (menu, view, menuInfo);
		}


		public override void OnPause ()
		{
			base.OnPause ();
		}

		public override void OnResume ()
		{
			base.OnResume ();
		}
	}
}
