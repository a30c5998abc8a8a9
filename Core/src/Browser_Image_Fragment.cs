using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Graphics;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;
using Android.Provider;
using Android.Net;
using Android.Views.Animations;
using Newtonsoft.Json.Linq;
using Android.Support.V4.App;

using static Core.Node;
using static Core.Node.Media;
using static Core.Node.FormControls;

using static Core.Utilities;

namespace Core
{
	/// <summary>
	/// Shows an Image node sized from its stored dimensions; a tap follows its link or toggles a
	/// collapse set, and it can pulse.
	/// </summary>
	public class Browser_Image_Fragment : Browser_Base_Fragment 
	{
		public CoreApplication app;
		
		public Image nodeImage;
		public ImageView imgView;
		
		private float parentWidthPx;
		
		public ViewGroup fragContainer;
		private LinearLayout layoutWidth;
		private BrowserViewHelper.CellStyle cellStyles;
		public int innerWidthPx;
		
		private bool isCollapseTrigger;
		
		public Browser_Image_Fragment ()
		{
		}
		
		public static Browser_Image_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0f) 
		{
			Browser_Image_Fragment frag = new Browser_Image_Fragment ();
			
			frag.node = _node;
			frag.tagName = _tagName;
			frag.parentWidthPx = _parentWidthPx;
			
			return frag;
		}
		
		public override void OnAttach (Activity _activity) 
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;
		}
		
		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			savedInstanceState.PutString ("nodeID", node.ID);
			savedInstanceState.PutString ("tagName", tagName);
			
			if (node.HasTags () && node.Tags.ContainsKey ("nodeJSON")) {
				savedInstanceState.PutString ("nodeJSON", node.Tags ["nodeJSON"]);
			}
			
			base.OnSaveInstanceState (savedInstanceState);
		}
		
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle) 
		{
			app = (CoreApplication)activity.Application;
			
			if (node == null) {
				// When node is null the bundle must hold the saved state; a fresh fragment with no
				// node and no bundle fails here.
				node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (node == null) {
					string strJSON = bundle.GetString ("nodeJSON");
					try {
						JObject jsonNode = JObject.Parse (strJSON);
						node = NodeFactory.GetNode (jsonNode);
					} catch {
					}
				}
			}
			
			if (tagName == null) {
				tagName = bundle.GetString ("tagName");
			}
			if (node == null)
				return RemoveForMissingNode ();
			
			if (node.Tags != null) {
				// Script evaluation happens before the collapse check and the styling so that both
				// use the evaluated node.
				if (node.Tags.ContainsKey("Node.HasJavascript") && node.Tags["Node.HasJavascript"] == "1") {
					node = EvaluateNodeJavascript(app, node, null, 0);
					// The flag makes OnResume evaluate the script again against the stored node.
					hasEvaluatedJavascript = true;
				}
			}
			
			// Only "parent" and "hybrid" collapse types make the image a trigger, and only when a
			// set ID is present too.
			if (node.HasTags () && node.HasTag("Style.Cell.Collapse.SetID") && node.HasTag("Style.Cell.Collapse.Type") 
				&& (node.GetTag("Style.Cell.Collapse.Type") == "parent" || node.GetTag("Style.Cell.Collapse.Type") == "hybrid")) {
				isCollapseTrigger = true;
			}
			
			// inflate the Fragment view
			fragmentView = inflater.Inflate (Resource.Layout.Browser_Image, container, false);
			
			// set up references to dynamic elements
			layoutWidth = fragmentView.FindViewById<LinearLayout> (Resource.Id.layout_width);
			
			nodeImage = node as Image;
			
			// assign the container
			fragContainer = container;
			
			// set cell styles
			cellStyles = new BrowserViewHelper.CellStyle (node);
			
			// set container styles
			innerWidthPx = BrowserViewHelper.SetContainerStyles (activity, cellStyles, fragmentView, node.ID, parentWidthPx);
			
			// set up view
			SetUpView(false);
			
			// A link takes priority; a trigger with a link never collapses.
			if (!string.IsNullOrEmpty (nodeImage.LinkUri)) {
				imgView.Click += imgView_Navigate;
			} else if (isCollapseTrigger) {
				imgView.Click += imgView_Collapse;
			}
			
			CheckPinning ();
			
			// set the tag for the fragment
			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			return fragmentView;
		}
		
		/// <summary>
		/// Method for navigating to the node's specified navigation uri.
		/// </summary>
		void imgView_Navigate (object sender, EventArgs e)
		{
			NavigationProcessor.StartNavigationIntent(nodeImage, activity);
		}

		/// <summary>
		/// Method for collapsing the node's children in the associated ListView.
		/// </summary>
		void imgView_Collapse (object sender, EventArgs e)
		{
			ToggleCollapseSet (node.GetTag ("Style.Cell.Collapse.SetID"));
		}
		
		/// <summary>
		/// Adjust layout elements according to node properties
		/// </summary>
		public void SetUpView (bool reinflateView = false) 
		{
			
			// A fresh inflate is only assigned to the field and not added to the container here;
			// UpdateContent sets up the view that is shown.
			if (reinflateView) {
				LayoutInflater fragmentInflater = (LayoutInflater)fragmentView.Context.GetSystemService (Context.LayoutInflaterService);
				fragmentView = fragmentInflater.Inflate (Resource.Layout.Browser_Image, fragContainer, false);
			}
			
			// assign the data to be transmitted with touch events to the view
			Dictionary<string, Image> dict = new System.Collections.Generic.Dictionary<string, Image> { { "node.media.image", nodeImage } };
			// This overwrites a FragmentViewTag set earlier; OnCreateView sets that tag again
			// afterwards, so the touch data only survives on a reinflated view.
			fragmentView.Tag = new JavaLangObjectWrapper<Dictionary<string, Image>> (dict);
			
			// reset reference
			imgView = fragmentView.FindViewById (Resource.Id.imageEl_image) as ImageView;
			
			// need to grab the stored image dimensions from the parent Image and calc a display height that's appropriate
			// to the screen width.
			
			float imageAspectYX = nodeImage.SizeX == 0 ? 0 : (float)nodeImage.SizeY / (float)nodeImage.SizeX;
			
			// The height follows the stored aspect: SizeX 800 and SizeY 600 at 400 px wide give
			// 300 px. With no stored aspect the height is the image's own.
			int imageViewWidthPx = innerWidthPx;
			int imageViewHeightPx = Convert.ToInt32 (imageAspectYX * imageViewWidthPx);
			
			imgView.LayoutParameters.Width = imageViewWidthPx;
			imgView.LayoutParameters.Height = imageViewHeightPx == 0 ? ViewGroup.LayoutParams.WrapContent : imageViewHeightPx;
			
			imgView.RequestLayout ();

			string imgUri = nodeImage.Uri;
			
			// test parent row to see whether a height adjustment to it is in order
			Browser_Row_Fragment row;
			// A null ParentFragment throws here, so the image must sit inside a child fragment
			// manager.
			if (ParentFragment.GetType () == typeof(Browser_Row_Fragment)) {
				row = (Browser_Row_Fragment) ParentFragment;
				// adjust height only on rows with multiple cells
				if (row.ChildFragmentCount > 1) {
					int thisFragmentHeight = imageViewHeightPx + CalculateFragmentHeight (cellStyles);
					if (thisFragmentHeight > row.RowMinimumHeight) {
						View rowFragView = row.fragmentView;
						rowFragView.SetMinimumHeight (thisFragmentHeight);
					}
				}
			}

			Task task = new Task ( async () => { await BrowserViewHelper.GetImageViewImage (activity, imgView, imgUri, imageViewWidthPx, imageViewHeightPx, true); });
			task.Start ();
			
			if (nodeImage.HasTags () && nodeImage.HasTag ("Style.Cell.MakePulse")) {
				Animation anim = AnimationUtils.LoadAnimation (activity, Resource.Animation.AnimationBeat);
				imgView.StartAnimation(anim);
			}
	
		}
		
		/// <summary>
		/// Returns the top plus bottom margin and padding; a margin of 4,8,4,8 and padding of
		/// 2,5,2,5 give 13 + 7 = 20 px, assuming Item2 and Item4 are the vertical sides.
		/// </summary>
		public int CalculateFragmentHeight (BrowserViewHelper.CellStyle cellStyles)
		{
			// calculate the dimensions of this fragment
			// account for margins
			Tuple<int, int, int, int> marginTuple = BrowserViewHelper.HandsetSpacingSet(activity.activityWidthPx, cellStyles.strStyleCellMargin);
			Tuple<int, int, int, int> paddingTuple = BrowserViewHelper.HandsetSpacingSet(activity.activityWidthPx, cellStyles.strStyleCellPadding);
			
			int marginV = 0;
			int paddingV = 0;
			
			if (marginTuple != null) {
				marginV = marginTuple.Item2 + marginTuple.Item4;
			}
			if (paddingTuple != null) {
				paddingV = paddingTuple.Item2 + paddingTuple.Item4;
			}
			
			return marginV + paddingV;
		}
		
		public override void UpdateContent (INode _node)
		{
			try {
			
				node = _node;
				
				nodeImage = node as Image;
				
				// reset the tag for the fragment
				FragmentViewTag tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag> (tag);
				
				activity.RunOnUiThread (() => {
					// The shown view is set up again in place, so its click handlers stay; as in
					// OnCreateView, the fragment's tag goes back on it afterwards.
					SetUpView (false);
					fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag> (tag);
				});

			} catch { }
		}
		
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
	
		}
		
		public override void OnDestroy ()
		{
			base.OnDestroy ();
			
			try {
				// The removal follows the same choice as the attach in OnCreateView; if LinkUri
				// changed since, the wrong handler is removed.
				if (!string.IsNullOrEmpty (nodeImage.LinkUri)) {
					imgView.Click -= imgView_Navigate;
				} else if (isCollapseTrigger) {
					imgView.Click -= imgView_Collapse;
				}
			} catch { }
		}

		/// <summary>
		/// Gets called when an item is long-pressed and thus a context menu is shown.
		/// </summary>
		/// <param name="menu">The menu that's gonna be shown.</param>
		/// <param name="view">The view the user has selected.</param>
		/// <param name="menuInfo">Additional information about the selected view.</param>
		public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			// As always, first let our base do its work.
			base.OnCreateContextMenu(menu, view, menuInfo);   
		}

		public override void OnPause ()
		{
			base.OnPause ();
		}
		
		public override void OnResume()
		{
			base.OnResume ();
			try {
				// fragmentIsActive is false on the first resume, so the script runs again only
				// when the fragment comes back, not right after creation.
				if (hasEvaluatedJavascript && fragmentIsActive) {
					// The script is applied to the stored node rather than the already evaluated
					// one, so evaluations do not stack.
					INode storeNode = app.NodeStore.NodeWithID (node.ID);
					node = EvaluateNodeJavascript (app, storeNode, null, 0);
					UpdateContent (node);
				}
			} catch { }
			fragmentIsActive = true;
		}
	}
}
