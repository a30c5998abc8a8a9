/*
 * Shows a form field as a title and a dropdown of stored wallet items of the node's item type, and
 * records the chosen item's JSON as the field's form value. OnCreateView restores the node, builds
 * the view through SetUpView and wires the selection handler. OnResume and UpdateContent fill the
 * dropdown through PopulatePicker, which reads the foreground colour SetUpView leaves behind, so
 * SetUpView must run first. The first two rows are fixed: a prompt row that does nothing and an
 * add-new row that asks the server for an addition form and opens it in a new browser activity.
 * OnSaveInstanceState keeps the node's ID, tag name and any JSON so a recreated fragment can find
 * the node again.
 */
using System;
using Java.Lang;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Newtonsoft.Json.Linq;
using Android.Support.V4.App;
using static Core.Node.FormControls;
using System.Collections.Generic;
using System.Linq;
using Java.Util;
using Android.Util;
using Android.Runtime;

namespace Core
{
	public class Browser_FormSecureWalletPicker_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;

		public TextView textTitle;
		public Spinner spinnerFormSecureWalletPicker;
		public SecureWalletPicker nodeSecureWalletPicker;

		/// <summary>
		/// Maps each row label to the JSON stored when that row is picked; its key order is the
		/// spinner's row order, with the prompt and add-new rows first, both holding empty values.
		/// </summary>
		public Dictionary<string, string> dictAdapterWalletItems;
		/// <summary>
		/// Last list read from the repository; the selection handler writes a form value only once
		/// this has been set.
		/// </summary>
		public IList<SecureWalletItem> secureWalletItems;
		/// <summary>
		/// Set by SetUpView and read by PopulatePicker for the row text colour; empty means the
		/// theme's default grey is used instead.
		/// </summary>
		public string foregroundColour;

		float parentWidthPx;

		public Browser_FormSecureWalletPicker_Fragment ()
		{
		}
		public static Browser_FormSecureWalletPicker_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0f)
		{
			return new Browser_FormSecureWalletPicker_Fragment {
				node = _node,
				tagName = _tagName,
				parentWidthPx = _parentWidthPx
			};
		}
		/// <summary>
		/// Saves enough to rebuild the node in OnCreateView: the ID for a store lookup and, when
		/// present, the node's JSON as a fallback.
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
			// restore node from serialisation
			if (node == null) {
				// Tries the node store first and falls back to parsing the saved JSON. If both
				// fail, node stays null and the cell removes itself.
				node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (node == null) { // handle recreation from serialised node
					var strNodeJSON = bundle.GetString ("nodeJSON");
					try {
						var joNodeJSON = JObject.Parse (strNodeJSON);
						node = NodeFactory.GetNode (joNodeJSON);
					} catch {
					}
				}
			}
			if (tagName == null) {
				tagName = bundle.GetString ("tagName");
			}
			if (node == null)
				return RemoveForMissingNode ();
			fragmentView = inflater.Inflate (Resource.Layout.FormSecureWalletPicker, container, false);

			nodeSecureWalletPicker = node as SecureWalletPicker;

			// Captured by the handler below, so it lives as long as the handler; the first
			// selection event, raised for the initially selected row, only sets it and writes
			// nothing.
			bool spinnerHasLoaded = false;

			// Must come before the next line, because SetUpView is where the spinner field is
			// looked up.
			SetUpView ();

			spinnerFormSecureWalletPicker.Prompt = node.Name;

			// Only the two fixed rows go in here; wallet items are added by PopulatePicker, which
			// runs in OnResume after this view exists.
			dictAdapterWalletItems = new Dictionary<string, string> ();
			dictAdapterWalletItems.Add (app.Localisation.GetStringWithKey ("PleaseSelect"), string.Empty);
			dictAdapterWalletItems.Add (app.Localisation.GetStringWithKey ("AddNew"), string.Empty);

			spinnerFormSecureWalletPicker.ItemSelected += (sender, e) => {
				if (spinnerHasLoaded && e.Position != 0) {
					// Row 1 is add-new. The request asks for the addition form for this picker's
					// item type, and the node ID in the reply opens a new browser activity.
					if (e.Position == 1){
						if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected){
							var requestValues = new Dictionary<string, string>();
							requestValues.Add("InitType", "GetWalletAdditionForm");
							requestValues.Add("SecureWalletPickerItemType", nodeSecureWalletPicker.ItemType);

							NavigationProcessor.GetNodeIDForNavAction(requestValues, activity, strNodeID => 
							{
								activity.RunOnUiThread(() => {
									var intent = new Intent();
									intent.SetClass(activity, typeof (ABS_Browser_Activity));
									intent.AddFlags(ActivityFlags.NewTask);
									intent.PutExtra("NodeID", strNodeID);
									activity.StartActivity(intent);
									// Going back to the prompt row makes a later choice of add-new
									// a change again, so it raises another event; row 0 writes
									// nothing, so this reset stores no value.
									spinnerFormSecureWalletPicker.SetSelection(0);
								});

							});

						} else {
							// Offline, no request is sent; the toast only tells whether a
							// connection is still being made.
							if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting){
								Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
							}else{
								Toast.MakeText(activity, app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
							}
						}
					}else{
						// Before the first PopulatePicker no value is written; an index past the
						// end throws and is swallowed.
						if (secureWalletItems != null){
							try {
								// Stores the chosen row's JSON as this field's form value. The rows
								// are the dictionary's entries in order, as PopulatePicker lists them.
								app.FormValues [nodeSecureWalletPicker.ID] = dictAdapterWalletItems.Values.ElementAt (e.Position);
							} catch {
							}
						}
					}
				}
				spinnerHasLoaded = true;
			};

			CheckPinning ();

			var tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			return fragmentView;
		}
		public void SetUpView(){
			// Cell style from the node's tags; the cell's foreground colour wins over the
			// activity's body colour below.
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle(node);
			BrowserViewHelper.SetContainerStyles(activity, cellStyle, fragmentView, node.ID, parentWidthPx);

			var textTitle = fragmentView.FindViewById (Resource.Id.textTitle) as TextView;
			spinnerFormSecureWalletPicker = fragmentView.FindViewById (Resource.Id.spinnerFormSecureWalletPicker) as Spinner;
			textTitle.Text = node.Name;

			foregroundColour = string.Empty;
			if (!string.IsNullOrEmpty (activity.styleBodyForegroundColor)) {
				foregroundColour = activity.styleBodyForegroundColor;
			}
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor)){
				foregroundColour = cellStyle.strStyleCellForegroundColor;
			}
			// Only the exact value "1" hides the title.
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellHideLabel) && cellStyle.strStyleCellHideLabel == "1"){
				textTitle.Visibility = ViewStates.Gone;
			}
			if (!string.IsNullOrEmpty(foregroundColour)){
				Color color = Utilities.GetColorFromHexString(foregroundColour);
				textTitle.SetTextColor(color);
				// spinner doesn't have 'setTextColor', see later in Spinner adapter initialisation - requires colour for each dropdown item
			}
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellFontSize)){
				textTitle.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp(cellStyle.strStyleCellFontSize));
			}
			// The font name is an asset file name without its ".ttf" extension; a missing asset
			// throws and the default font stays.
			try {
				if (node.Tags.ContainsKey("Style.Cell.FontName")){
					var strFontFileName = node.Tags["Style.Cell.FontName"] + ".ttf";
					var font = Typeface.CreateFromAsset(activity.Assets, strFontFileName);
					textTitle.SetTypeface(font,  TypefaceStyle.Normal);
				}
			} catch (System.Exception) {
			}
		}
		public void PopulatePicker(){
			// Read again on each call, so the rows follow the repository's current items.
			secureWalletItems = app.SecureWalletItemRepository.GetAllWalletItems (nodeSecureWalletPicker.ItemType);
			// Only the two fixed rows are kept from the last call, so an item gone from the
			// repository, or of another item type, leaves no row.
			dictAdapterWalletItems = dictAdapterWalletItems.Take (2).ToDictionary (p => p.Key, p => p.Value);
			secureWalletItems.ForEach (item => {
				// Skips items whose JSON is already present. An item whose name matches an
				// existing key overwrites that entry's value.
				if (!dictAdapterWalletItems.ContainsValue(item.JSON)){
					dictAdapterWalletItems [item.Name] = item.JSON;
				}
			});

			// The adapter shows only the keys; the selection handler maps a position back to its
			// value through the dictionary's order.
			List<string> keys = new List<string>();
			keys.AddRange(dictAdapterWalletItems.Keys);
			SpinnerAdapter<string> adapter = new SpinnerAdapter<string>(keys, activity, Resource.Layout.browser_formrow_spinner_listitem);
			if (!string.IsNullOrEmpty (foregroundColour)) {
				Color color = Utilities.GetColorFromHexString (foregroundColour);
				adapter.TextColor = color;
			} else {
				Color textColor;
				if (app.DefaultTheme == CoreApplication.DefaultTemplateTheme.Light) {
					textColor = Resources.GetColor (Resource.Color.light_gray_3);
				} else {
					textColor = Resources.GetColor (Resource.Color.light_gray_1);
				}
				adapter.TextColor = textColor;
			}
			adapter.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
			spinnerFormSecureWalletPicker.Adapter = adapter;
		}
		/// <summary>
		/// Swaps in a new node for this cell and refreshes on the UI thread. SetUpView finds the
		/// spinner in the same view, so the handler from OnCreateView stays attached. A failure
		/// while swapping the node or tag is swallowed.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			try{
				node = _node;
				nodeSecureWalletPicker = node as SecureWalletPicker;

				var tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
				activity.RunOnUiThread(() => {
					SetUpView (); 
					PopulatePicker();
				});

			}catch {
			}
		}
		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			// Every other method reaches the activity through this field, so it has to be set
			// here, before OnCreateView runs.
			activity = (ABS_Browser_Activity)_activity;
		}
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}
		public override void OnResume ()
		{
			base.OnResume ();
			// A cell removed for a missing node has nothing to fill.
			if (node != null)
				PopulatePicker ();
		}
	}
}
