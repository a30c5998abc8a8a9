/*
 * Shows a geotagged location as a static road map image with a button that starts navigation
 * there. A cell is built by newInstance, or rebuilt by the system from the saved node ID and JSON,
 * and OnCreateView resolves its node before anything is drawn. SetUpView sizes the image from the
 * container's inner width, looks up both views and starts loading the map in the background. The
 * button handler reads nodeGeoTag when it is clicked, so a node swapped in by UpdateContent is the
 * one navigated to.
 */
using System;
using System.Text;
using System.Globalization;
using System.Runtime;
using System.Threading.Tasks;
using Java.Lang;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Graphics;
using Android.Content;
using Android.Views;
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
using Button = Android.Widget.Button;

using Core.GeoLocation;

using static Core.Utilities;

namespace Core
{
	public class Browser_GeoTagImage_Fragment : Browser_Base_Fragment 
	{
		/// <summary>
		/// Set in OnCreateView from the hosting activity, so it is null before the view is created.
		/// </summary>
		public CoreApplication app;
		
		public GeoTag nodeGeoTag;
		public ImageView imgView;
		public Button btnNavigate;
		
		/// <summary>
		/// Not written to the saved state, so a fragment rebuilt through the empty constructor
		/// passes 0 to SetContainerStyles.
		/// </summary>
		private float parentWidthPx;
		
		public Browser_GeoTagImage_Fragment ()
		{
		}
		
		public static Browser_GeoTagImage_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0f) 
		{
			Browser_GeoTagImage_Fragment frag = new Browser_GeoTagImage_Fragment ();
			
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
		
		/// <summary>
		/// Saving the node's JSON lets OnCreateView rebuild the node when the store no longer holds
		/// that ID.
		/// </summary>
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
			
			// A node given to newInstance is used as is; only a recreated fragment reads the
			// bundle.
			if (node == null) {
				node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (node == null) {
					string strJSON = bundle.GetString ("nodeJSON");
					// A missing or malformed JSON string is swallowed, leaving node null for the
					// check below.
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
			
			// inflate the Fragment view
			fragmentView = inflater.Inflate (Resource.Layout.Browser_GeoTagImage, container, false);
			
			// Null if the node is not a GeoTag, and the map URL in SetUpView then fails.
			nodeGeoTag = node as GeoTag;
			
			// Must run before the handler below is attached, because it is what assigns
			// btnNavigate.
			SetUpView ();
			
			btnNavigate.Click += delegate { 

				// launch Google Maps with address
				// http://maps.google.com/maps?saddr=<currentLat>,<currentLong>&daddr=<newLat>,<newLong>
				
				try {
					// Can be null when no provider has a fix yet, which leads to the settings
					// prompt instead of navigation.
					Location currentLocation = GeoLocationListener.GetLastKnownLocation ();
					if (currentLocation != null) {
						// The coordinates are written with a decimal point whatever the culture.
						string strUri = "http://maps.google.com/maps" +
							"?saddr=" + currentLocation.Latitude.ToString (CultureInfo.InvariantCulture) + "," + currentLocation.Longitude.ToString (CultureInfo.InvariantCulture) + 
							"&daddr=" + nodeGeoTag.Lat.ToString (CultureInfo.InvariantCulture) + "," + nodeGeoTag.Long.ToString (CultureInfo.InvariantCulture);
						// A view intent for a maps URL; the system picks the app that opens it.
						Android.Content.Intent geoIntent = new Android.Content.Intent (Android.Content.Intent.ActionView, 
						                                                               Android.Net.Uri.Parse (strUri));
						activity.StartActivity (geoIntent);
					} else {
						AlertDialog.Builder alert = new AlertDialog.Builder (activity);
						alert.SetTitle (app.Localisation.GetStringWithKey("Information"));
						alert.SetMessage(app.Localisation.GetStringWithKey("LocationCannotBeEstablished"));
						// Opens the device's location settings so the user can turn a provider on
						// and try again.
						alert.SetPositiveButton (app.Localisation.GetStringWithKey("OpenSettings"), (s, ea) => {
							Intent settingsIntent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
							activity.StartActivity(settingsIntent);
							((AlertDialog)s).Dismiss();
						});
						alert.SetNegativeButton (app.Localisation.GetStringWithKey("Cancel"), (s, ea) => {
							((AlertDialog)s).Dismiss();
						});
						alert.Show ();
					}
				} catch (System.Exception) {
				}

			};
			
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
			// Returns the width left inside the cell's margins and padding, which sets the image's
			// size.
			int innerWidthPx = BrowserViewHelper.SetContainerStyles (activity, cellStyles, fragmentView, node.ID, parentWidthPx);
			
			// Looked up again on each call, so the fields follow whatever view fragmentView
			// currently holds.
			imgView = fragmentView.FindViewById (Resource.Id.imageEl_image) as ImageView;
			btnNavigate = fragmentView.FindViewById (Resource.Id.linkEl_button) as Button;
			
			// set up the source for the image
			// The marker's label is the name's first letter, none for an empty name.
			string strUri = "http://maps.google.com/maps/api/staticmap?center=" + nodeGeoTag.Lat.ToString (CultureInfo.InvariantCulture) + "," + nodeGeoTag.Long.ToString (CultureInfo.InvariantCulture) + 
				"&zoom=16&size=320x160&maptype=roadmap" + 
				"&mobile=true&markers=color:green|label:" + nodeGeoTag.Name.Substring(0, System.Math.Min(1, nodeGeoTag.Name.Length)) + "|" + nodeGeoTag.Lat.ToString (CultureInfo.InvariantCulture) + "," + nodeGeoTag.Long.ToString (CultureInfo.InvariantCulture) +
					"&sensor=false&shadow=false";
			
			// The height is half the width to match the 320x160 map requested: 600 px wide gives
			// 300 px high.
			imgView.LayoutParameters.Width = innerWidthPx;
			imgView.LayoutParameters.Height = innerWidthPx / 2;
			
			// Fetches the map off the UI thread; the helper is handed the view to fill.
			Task task = new Task (async () => { await BrowserViewHelper.GetImageViewImage (activity, imgView, strUri, innerWidthPx, 0, false); });
			task.Start ();
		}
		
		public override void UpdateContent (INode _node)
		{
			// Both fields are replaced together so the click handler and SetUpView see the same
			// node.
			node = _node;
			nodeGeoTag = node as GeoTag;

			// reset the tag for the fragment
			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			// UpdateContent may be called off the UI thread, and SetUpView touches views.
			activity.RunOnUiThread (() => {
				SetUpView ();
			});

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
		
		/// <summary>
		/// Unlike the toggle cell, nothing here is restored on resume; the map is only reloaded
		/// through UpdateContent.
		/// </summary>
		public override void OnResume() {
			base.OnResume ();
		}
	}
}
