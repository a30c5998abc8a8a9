/*
 * Shows one node's text as a styled label inside a browser activity. The text is the node's name
 * or, for two tag prefixes, the root node's price or description. OnCreateView restores the node
 * from saved state, first by store ID and then from saved JSON, and evaluates its JavaScript if it
 * is flagged. It then inflates the layout and runs SetText before SetUpView, because SetUpView
 * renders the text field that SetText fills. UpdateContent and OnResume run the same pair again on
 * the UI thread. Errors in building the text and in styling are swallowed silently.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Core.Utilities;
using Android.Graphics;
using Android.Locations;
using Android.Util;
using ZXing.Mobile;
using System.Globalization;
using Core.Controls;
using MarkdownSharp = HeyRed.MarkdownSharp;

namespace Core
{
	public class Browser_Label_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		private LinearLayout layoutContent;
		private TextView txtBrowserLabel;
		public String text;
		private float parentWidthPx;

		public Browser_Label_Fragment ()
		{
		}

		/// <summary>
		/// The node, tag name and parent width are set directly here rather than through arguments.
		/// The width defaults to 0 and is only passed on to SetContainerStyles.
		/// </summary>
		public static Browser_Label_Fragment newInstance(INode _node, String _tagName, float _parentWidthPx = 0f)
		{
			var myFragment = new Browser_Label_Fragment ();
			myFragment.node = _node;
			myFragment.tagName = _tagName;
			myFragment.parentWidthPx = _parentWidthPx;
			return myFragment;
		}

		public override void OnSaveInstanceState(Android.OS.Bundle savedInstanceState)
		{
			savedInstanceState.PutString("nodeID", node.ID);
			savedInstanceState.PutString("tagName", tagName);
			// The node's JSON is saved only when the node carries it, so that OnCreateView can
			// rebuild a node that is missing from the store.
			if (node.HasTags () && node.Tags.ContainsKey ("nodeJSON")) {
				savedInstanceState.PutString("nodeJSON", node.Tags ["nodeJSON"]);
			}
			base.OnSaveInstanceState(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (activity.Application as CoreApplication);
			// The node is null when the fragment is recreated without newInstance, so it is
			// rebuilt from the saved bundle.
			if (node == null) {
				// first try to get node from database by ID
				node = this.app.NodeStore.NodeWithID(bundle.GetString("nodeID"));
				if (node == null) {
					// failing that if we have the whole node's JSON pass it in with "nodeJSON"
					String tempNodeJSON = bundle.GetString("nodeJSON");
					try {
						JObject jsonNode = JObject.Parse(tempNodeJSON);
						node = NodeFactory.GetNode(jsonNode);
					} catch {
						// just fail
					}
				}
			}

			if (tagName == null) {
				tagName = bundle.GetString("tagName");
			}
			// If neither the store lookup nor the JSON parse produced a node, the fragment removes
			// itself instead of inflating a view.
			if (node == null)
				return RemoveForMissingNode ();

			if (node.Tags != null && node.Tags.ContainsKey ("Node.HasJavascript") && node.Tags ["Node.HasJavascript"] == "1") {
				node = EvaluateNodeJavascript (app, node);
				// This flag makes OnResume evaluate the JavaScript again against a freshly loaded
				// node.
				hasEvaluatedJavascript = true;
			}

			fragmentView = inflater.Inflate(Resource.Layout.Browser_Label,container, false);

			SetText ();
			SetUpView ();
			CheckPinning ();

     		// The tag lets code holding only the view find its node and tag name.
     		FragmentViewTag fragmentViewTag = new FragmentViewTag (node, tagName);
    		fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(fragmentViewTag);

			layoutContent = fragmentView.FindViewById(Resource.Id.layoutContent) as LinearLayout;

			return fragmentView;
		}

		public void SetUpView(){
			try {


				BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);

				BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID, parentWidthPx);
				// "FitWidth" switches to the auto-resizing view. Any other non-empty size is
				// converted by GetFontSizeInSp.
				if (cellStyle.strStyleCellFontSize == "FitWidth") {
						// Replace label with AutoResizeTextView, which makes its best attempt at filling the whole width
						txtBrowserLabel = fragmentView.FindViewById(Resource.Id.txtBrowserLabelAuto) as AutoResizeTextView;
					
				} else {
					txtBrowserLabel = fragmentView.FindViewById(Resource.Id.txtBrowserLabel) as TextView;
					if (!String.IsNullOrEmpty (cellStyle.strStyleCellFontSize)) {
						txtBrowserLabel.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp (cellStyle.strStyleCellFontSize));
					}
				}

				txtBrowserLabel.Visibility = ViewStates.Visible;
				// An unknown or empty alignment leaves the gravity set by the layout.
				switch (cellStyle.strStyleCellTextAlign){
				case "left":
					txtBrowserLabel.Gravity = GravityFlags.Left;
					break;
				case "center":
					txtBrowserLabel.Gravity = GravityFlags.Center;
					break;
				case "right":
					txtBrowserLabel.Gravity = GravityFlags.Right;
					break;
				default:
				break;
				}

				// A cell colour overrides the activity's body colour. If both are empty, the text
				// colour is left unchanged.
				String tempForegroundColor = String.Empty;
				if (!String.IsNullOrEmpty (activity.styleBodyForegroundColor)) {
					tempForegroundColor = activity.styleBodyForegroundColor;
				}
				if (!String.IsNullOrEmpty (cellStyle.strStyleCellForegroundColor)) {
					tempForegroundColor = cellStyle.strStyleCellForegroundColor;
				}
				if (!String.IsNullOrEmpty (tempForegroundColor)) {
					Android.Graphics.Color tempColor = Utilities.GetColorFromHexString (tempForegroundColor);
					txtBrowserLabel.SetTextColor (tempColor);
				}

				try{
					if (node.Tags.ContainsKey ("Style.Cell.FontName")) {
						// ".ttf" is appended to the tag value before loading from assets. A
						// missing file is ignored by the catch.
						String tempFontName = node.Tags ["Style.Cell.FontName"]+".ttf";
						Typeface tempFont = Typeface.CreateFromAsset (this.activity.Assets, tempFontName);
						txtBrowserLabel.SetTypeface (tempFont, TypefaceStyle.Normal);
					}
				} catch (System.Exception ){
				}

				if (node.Tags.ContainsKey ("Style.Cell.TextFormatting") && node.Tags ["Style.Cell.TextFormatting"] == "Markdown") {
					// Markdown
					MarkdownSharp.Markdown markdown = new MarkdownSharp.Markdown (new MarkdownSharp.MarkdownOptions { AutoHyperlink = true });
					// Allow double newlines to count as newline paragrpah
					text = Regex.Replace (text, @"(?:\r\n *){1,2} *","<br/><br/>");
					// convert markdown to HTML
					String tempHTMLText = markdown.Transform (text);
					// remove <p> and </p> tags around whole text block
					tempHTMLText = tempHTMLText.Replace ("<p>", String.Empty).Replace ("</p>", String.Empty);
					txtBrowserLabel.TextFormatted = Html.FromHtml (tempHTMLText);
				} else {
					// Plain text
					txtBrowserLabel.Text = Utilities.StripTagsCharArray(Utilities.CleanText (text));
				}
			} catch{
			}
		}
		
		/// <summary>
		/// The node and view tag change at once, but the text refresh is posted to the UI thread so
		/// callers on other threads can use this.
		/// </summary>
		public override void UpdateContent(INode _node){
			node = _node;
			FragmentViewTag newFragmentViewTag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(newFragmentViewTag);
			
			activity.RunOnUiThread (() => {
				SetText ();
				SetUpView ();
			});
		}

		public void SetText(){
			try {
				text = string.Empty;
				// The tag name prefix picks one of three texts: the root's price, the root's
				// description, or this node's own name.
				if (tagName.StartsWith ("Browser_Label_Fragment_Parent_Price-")) {
				
					if (activity.nodeRoot != null && activity.nodeRoot is Node.Orderable) {
						Node.Orderable.Purchaseable tempNodeRoot = activity.nodeRoot as Node.Orderable.Purchaseable;
						string tempPricePrefix = String.Empty;
						var tempDescendants = this.app.NodeStore.Descendants (activity.nodeRoot.ID, "Node.Orderable.Purchaseable");
						// "From " is added when any purchaseable descendant of the root has a
						// non-zero price.
						Boolean hasPricedDescendant = tempDescendants.Any (n => (n as Node.Orderable.Purchaseable).Price != 0);

						if (hasPricedDescendant) {
							tempPricePrefix = app.Localisation.GetStringWithKey ("From") + " ";
						}
						text += tempPricePrefix;

						//selectNode has children
						try {
							// "N2" with the invariant culture turns 1234.5 into "1,234.50", after
							// the localised currency symbol. If that throws, the plain price with
							// " GBP" is used instead.
							text += app.Localisation.GetStringWithKey ("CurrencyPrefixSymbol") + tempNodeRoot.Price.ToString ("N2", CultureInfo.InvariantCulture);
						} catch (Exception) {
							text += tempNodeRoot.Price.ToString () + " GBP";
						}
					}
				} else if (tagName.StartsWith ("Browser_Label_Fragment_Parent_Desc-")) {
					// An empty description leaves the text empty.
					if (!String.IsNullOrEmpty (activity.nodeRoot.Desc)) {
						text = activity.nodeRoot.Desc;
					}
				} else {
					text = node.Name;
				}

			} catch {
			}
		}

		public override void OnResume ()
		{
			base.OnResume ();
			try {
				// fragmentIsActive is set only at the end of this method, so re-evaluation happens
				// on resumes after the first one. The node is reloaded from the store before
				// evaluating.
				if (this.hasEvaluatedJavascript && this.fragmentIsActive) {
					INode reloadNode = this.app.NodeStore.NodeWithID (node.ID);
					this.node = EvaluateNodeJavascript (this.app, reloadNode);

					this.UpdateContent(this.node);

				}
			} catch {
			}
			this.fragmentIsActive = true;
		}


		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			// The activity is kept as ABS_Browser_Activity because the other methods read nodeRoot
			// and the body style from it.
			activity = (ABS_Browser_Activity)_activity;
		}
		
		public override void OnActivityCreated (Android.OS.Bundle savedInstanceState){
			base.OnActivityCreated (savedInstanceState);
		}
		
		
	}
}
