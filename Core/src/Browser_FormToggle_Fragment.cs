using System;
using System.Text;
using System.Runtime;
using System.Threading.Tasks;
using Java.Lang;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Graphics;
using Android.Widget;
using Android.Locations;
using Android.Media;
using Android.Provider;
using Android.Net;
using Newtonsoft.Json.Linq;
using Android.Support.V4.App;

using static Core.Node;
using static Core.Node.Media;
using static Core.Node.FormControls;

using Core.GeoLocation;

using static Core.Utilities;

namespace Core
{
	/// <summary>
	/// Shows a Toggle node as a Switch and keeps its chosen value in the app-wide form values,
	/// keyed by the node ID.
	/// </summary>
	public class Browser_FormToggle_Fragment : Browser_Base_Fragment 
	{
		public CoreApplication app;
		
		public Toggle nodeToggle;
		public Switch toggleButton;
		public ImageView icon;
		public TextView textTitle;
		
		private float parentWidthPx;
		
		public Browser_FormToggle_Fragment ()
		{
		}
		
		/// <summary>
		/// Android recreates fragments through the empty constructor, so these fields last only
		/// until the fragment is recreated; OnCreateView then restores node and tagName from the
		/// saved bundle.
		/// </summary>
		public static Browser_FormToggle_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0f) 
		{
			Browser_FormToggle_Fragment frag = new Browser_FormToggle_Fragment ();
			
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
			// The node ID comes first because the node store is tried before the saved JSON when
			// the fragment is rebuilt.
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
						// A null or malformed JSON string is swallowed, so node stays null and the
						// cell removes itself below.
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
			
			// inflate the Fragment view
			fragmentView = inflater.Inflate (Resource.Layout.Browser_FormToggle, container, false);
			
			// set up references to dynamic elements
			icon = fragmentView.FindViewById (Resource.Id.toggleEl_icon) as ImageView;
			textTitle = fragmentView.FindViewById (Resource.Id.textTitle) as TextView;
			toggleButton = fragmentView.FindViewById (Resource.Id.toggleButton) as Switch;
			
			nodeToggle = node as Toggle;
			
			// Styling failures are ignored so the switch is still returned and wired even when a
			// tag or asset is bad.
			try {
				SetUpView ();
			} catch {
			}
			
			// Every change overwrites the stored value with the node's OnValue or OffValue, so the
			// stored value is always one of those two strings.
			toggleButton.CheckedChange += delegate (object sender, CompoundButton.CheckedChangeEventArgs e) {

				// update the form values
				app.FormValues[nodeToggle.ID] = e.IsChecked ? nodeToggle.OnValue : nodeToggle.OffValue;
				
			};
			
			CheckPinning ();
			
			// set the tag for the fragment
			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			return fragmentView;
		}
		
		/// <summary>
		/// Adjust layout elements according to node properties
		/// </summary>
		public void SetUpView ()
		{
			// set container styles
			BrowserViewHelper.CellStyle cellStyles = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyles, fragmentView, node.ID, parentWidthPx);
			
			// foregroundColor for text elements
			string foregroundColor = string.Empty;
			// The cell's own foreground colour is checked second, so it wins over the body colour.
			if (!string.IsNullOrEmpty (activity.styleBodyForegroundColor)) {
				foregroundColor = activity.styleBodyForegroundColor;
			}
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellForegroundColor)) {
				foregroundColor = cellStyles.strStyleCellForegroundColor;
			}
			
			// The label hides only for the exact string "1"; any other value leaves it shown.
			if (!string.IsNullOrEmpty (cellStyles.strStyleCellHideLabel) && cellStyles.strStyleCellHideLabel == "1") {
				textTitle.Visibility = ViewStates.Gone;
			}
			
			try {
				if (!string.IsNullOrEmpty (foregroundColor)) {
					Color foregroundColorValue = Utilities.GetColorFromHexString (foregroundColor);
					textTitle.SetTextColor (foregroundColorValue);
				}
			} catch (System.Exception) {
				// a colour that does not parse leaves the default
			}
			
			try {
				// set up font
				if (node.Tags.ContainsKey("Style.Cell.FontName")) {
					// The font tag names an asset file without its extension; "Bold" loads
					// "Bold.ttf".
					string fontFilename = node.Tags ["Style.Cell.FontName"] + ".ttf";
					Typeface tf = Typeface.CreateFromAsset(activity.Assets, fontFilename);
					textTitle.SetTypeface(tf, TypefaceStyle.Normal);
				}
			} catch (System.Exception) {
				// ignore rendering issues at this point
			}
			
			textTitle.Text = nodeToggle.Name;
			
			if (node.Tags.ContainsKey ("Style.Icon")) {
				string strStyleIcon = node.Tags ["Style.Icon"];
				if (!string.IsNullOrEmpty (strStyleIcon)) {
					// The icon is fetched at 60 dp; at density 2.0 that is 120 px.
					int imgViewWidthPx = (int)(60 * activity.Resources.DisplayMetrics.Density);
					Task task = new Task (async () => { await BrowserViewHelper.GetImageViewImage (activity, icon, strStyleIcon, imgViewWidthPx, 0, true); });
					task.Start ();
					icon.Visibility = ViewStates.Visible;
				}
			} else {
				icon.Visibility = ViewStates.Gone;
			}

			if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.OnText")) {
				toggleButton.TextOn = node.Tags["Style.Cell.OnText"];
			}
			if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.OffText")) {
				toggleButton.TextOff = node.Tags["Style.Cell.OffText"];
			}
			// The presence of HideText alone clears all texts, whatever its value, and it
			// overrides OnText and OffText set above.
			if (node.Tags != null && node.Tags.ContainsKey ("Style.Cell.HideText")) {
				toggleButton.TextOff = string.Empty;
				toggleButton.TextOn = string.Empty;
				toggleButton.Text = string.Empty;
			}
		}
		
		public override void UpdateContent (INode _node)
		{
			node = _node;
			
			nodeToggle = node as Toggle;
			
			// reset the tag for the fragment
			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			activity.RunOnUiThread (() => {
				// Rebuilding the view touches widgets, so it must run on the UI thread even when
				// content arrives from elsewhere.
				SetUpView ();
			});
		}
		
		public override void OnResume() {
			base.OnResume ();
			
			// A cell removed for a missing node has nothing to set.
			if (node != null)
				SetToggleValue ();
		}
		
		public void SetToggleValue () 
		{
			// With no stored value the toggle starts in its node's State.
			var initialState = nodeToggle.State;
			string initialValue = app.FormValues.ContainsKey(nodeToggle.ID) ? app.FormValues[nodeToggle.ID] : string.Empty;
				
			if (!string.IsNullOrEmpty (initialValue)) {
				// A stored value counts as on only when it equals OnValue exactly; anything else,
				// including an unknown value, shows as off.
				initialState = nodeToggle.OnValue == initialValue;
			} else {
				// set default values if there aren't any
				initialValue = initialState ? nodeToggle.OnValue : nodeToggle.OffValue;
			}
			
			// Writing the value back makes sure every toggle has a form value before the user
			// touches it.
			app.FormValues[nodeToggle.ID] = initialValue;
			// Setting Checked raises CheckedChange when the state differs, which stores the same
			// value again.
			toggleButton.Checked = initialState;
		}
		
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}
		
		public override void OnDestroyView ()
		{
			base.OnDestroyView ();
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
	}
}
