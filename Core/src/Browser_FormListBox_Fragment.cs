/*
 * Shows a list box form control as a cell with a title and a Spinner. The spinner lists the node's
 * KeyValuePair children, ordered by SortOrder and then by Name. Picking an item stores that
 * child's Value in the application's FormValues under the list box node's ID. PopulatePicker runs
 * on every resume and on content updates; it rebuilds the adapter and restores the selection from
 * the stored form value, or else from the node's own Value. SetUpView must run before
 * PopulatePicker because it computes the foreground colour the adapter uses.
 */
using System;
using Android.App;
using Android.OS;
using static Core.Node;
using Android.Widget;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using System.Text;
using Android.Util;
using Android.Graphics;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Android.Net;
using Newtonsoft.Json.Schema;
using static Core.Utilities;
using static Core.Node.FormControls;
using static Core.Node.Data.Dictionary;
using KeyValuePair = Core.Node.Data.Dictionary.KeyValuePair;

namespace Core
{
	public class Browser_FormListBox_Fragment: Browser_Base_Fragment
	{
		public CoreApplication app;
		[global::Android.Runtime.Register("textTitle")]public global::Android.Widget.TextView textTitle;
		[global::Android.Runtime.Register("spinnerFormListBox")]public global::Android.Widget.Spinner spinnerFormListBox;

		float parentWidthPx;
		/// <summary>
		/// Null when the node is not a ListBox.
		/// </summary>
		public Node.FormControls.ListBox nodeListBox;
		/// <summary>
		/// Index-aligned with itemNames and with the spinner positions.
		/// </summary>
		public List<INode> listChildNodes;

		/// <summary>
		/// Computed in SetUpView and read by PopulatePicker to colour the adapter text.
		/// </summary>
		public string foregroundColour;
		public List<string> itemNames;

		public Browser_FormListBox_Fragment ()
		{
		}
		public static Browser_FormListBox_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0)
		{
			Browser_FormListBox_Fragment fragment = new Browser_FormListBox_Fragment ();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			return fragment;
		}

		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			// Saves the node ID, tag name and any node JSON tag so the node can be rebuilt.
			savedInstanceState.PutString ("nodeID", this.node.ID);
			savedInstanceState.PutString ("tagName", this.tagName);
			if (this.node.HasTags() && this.node.Tags.ContainsKey ("nodeJSON"))
				savedInstanceState.PutString ("nodeJSON", this.node.Tags ["nodeJSON"]);
			base.OnSaveInstanceState (savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.app = (CoreApplication)this.Activity.Application;

			// Recovery order: the newInstance node, then the store node with the saved ID, then
			// one parsed from the saved JSON, with parse errors swallowed.
			if (this.node == null) {
				// Rebuild the node
				this.node = this.app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (this.node == null) {
					string nodeJSONStr = bundle.GetString ("nodeJSON");
					try {
						JObject nodeJSON = JObject.Parse (nodeJSONStr);
						this.node = NodeFactory.GetNode (nodeJSON);
					} catch {
					}
				}
			}
			if (this.tagName == null) {
				this.tagName = bundle.GetString ("tagName");
			}
			if (this.node == null)
				return RemoveForMissingNode ();


			this.fragmentView = inflater.Inflate (Resource.Layout.Browser_FormListBox_Fragment_Cell, container, false);
			// Cast before SetUpView; the selection handler and PopulatePicker read this field.
			nodeListBox = this.node as Node.FormControls.ListBox;
			this.SetUpView ();

			spinnerFormListBox.ItemSelected+= (object sender, AdapterView.ItemSelectedEventArgs e)=>{
			

				// The child list is null until PopulatePicker has run. The spinner position
				// indexes it directly.
				if (this.listChildNodes != null) {
					KeyValuePair value = this.listChildNodes [e.Position] as KeyValuePair;
					this.app.FormValues [this.nodeListBox.ID] = value.Value;
				}
			};


			this.CheckPinning ();
			FragmentViewTag tag = new FragmentViewTag (this.node, this.tagName);
			this.fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(tag);
			return this.fragmentView;
		}


		/// <summary>
		/// Looks up the title and spinner again each time, then styles only the title.
		/// </summary>
		public void SetUpView ()
		{
			this.textTitle = this.fragmentView.FindViewById (Resource.Id.textTitle) as TextView;
			this.spinnerFormListBox = this.fragmentView.FindViewById (Resource.Id.spinnerFormListBox) as Spinner;

			this.textTitle.Text = this.node.Name;
			this.spinnerFormListBox.Prompt = this.node.Name;
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (this.node);

			BrowserViewHelper.SetContainerStyles(this.Activity as ABS_Browser_Activity, cellStyle, this.fragmentView, this.node.ID, this.parentWidthPx);

			// Formcontrol style override
			this.foregroundColour = string.Empty;
			if (!string.IsNullOrEmpty(((ABS_Browser_Activity)this.Activity).styleBodyForegroundColor))
				this.foregroundColour = ((ABS_Browser_Activity)this.Activity).styleBodyForegroundColor;
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
				this.foregroundColour = cellStyle.strStyleCellForegroundColor;

			// Only the value "1" hides the title; any other value leaves it visible.
			if (!string.IsNullOrEmpty (cellStyle.strStyleCellHideLabel)) {
				if (cellStyle.strStyleCellHideLabel == "1")
					this.textTitle.Visibility = ViewStates.Gone;
			}
			if (!string.IsNullOrEmpty(this.foregroundColour)){
				Color color = Utilities.GetColorFromHexString(this.foregroundColour);
				this.textTitle.SetTextColor(color);
			}

			if (!string.IsNullOrEmpty (cellStyle.strStyleCellFontSize)) {
				this.textTitle.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp (cellStyle.strStyleCellFontSize));

			}

			// Set font
			try{
				// The tag value plus ".ttf" names an asset loaded into the title's typeface.
				// Failures are swallowed.
				if (this.node.Tags.ContainsKey ("Style.Cell.FontName")) {
					string fontFileName = this.node.Tags ["Style.Cell.FontName"] + ".ttf";
					Typeface typeface = Typeface.CreateFromAsset (this.Activity.Assets, fontFileName);
					this.textTitle.SetTypeface (typeface, TypefaceStyle.Normal);
				}
			}
			catch (Exception e) {
			}
		}



		/// <summary>
		/// Uses the activity field set in OnAttach to reach the node store.
		/// </summary>
		public void PopulatePicker ()
		{
			this.itemNames = new List<string> ();
			// Children that are not KeyValuePair are dropped. For example, A(SortOrder 2), B(1,
			// "Zed") and C(1, "Alpha") are listed as C, B, A.
			this.listChildNodes = ((CoreApplication)this.activity.Application).NodeStore.Children (this.node.ID).Where (x => x is KeyValuePair).OrderBy (y => y.SortOrder).ThenBy (z => z.Name).ToList();
			// Make data available to dropdown
			listChildNodes.ForEach (delegate(INode optionNode) {
				this.itemNames.Add (optionNode.Name);
			});

			SpinnerAdapter<string> adapter = new SpinnerAdapter<string> (this.itemNames, this.Activity, Resource.Layout.Custom_Spinner_Row);
			// Colour the text
			if (!string.IsNullOrEmpty (this.foregroundColour)) {
				Color color = Utilities.GetColorFromHexString (this.foregroundColour);
				adapter.TextColor = color;
			} else {
				Color color;
				if (this.app.DefaultTheme == CoreApplication.DefaultTemplateTheme.Dark) {
					color = base.Resources.GetColor (Resource.Color.primaryTextColorDark);
				} else {
					color = base.Resources.GetColor (Resource.Color.primaryTextColor);
				}
				adapter.TextColor = color;
			}


			adapter.SetDropDownViewResource (global::Android.Resource.Layout.SimpleSpinnerDropDownItem);
			spinnerFormListBox.Adapter = adapter;

			try {
				// Attempt to set cell previous value
				int i = 0;
				int x = 0;

				// A stored form value takes precedence over the node's Value. For example, with
				// values a, b, c and a stored "b", the check fails at 0 and matches at 1, so
				// position 1 is selected. The return ends only that item's delegate call. Because
				// the counter stops advancing after a match, later items recheck the same index
				// and select it again.
				if (app.FormValues.Keys.Contains (this.nodeListBox.ID)) {
					this.itemNames.ForEach (delegate(string name) {
						KeyValuePair value = this.listChildNodes [i] as KeyValuePair;
						if (value.Value == app.FormValues [this.nodeListBox.ID]) {
							try{
								this.spinnerFormListBox.SetSelection(i, true);
							}catch(Exception e){
							Utilities.ConsoleLog (e);
							}
							return;
						}
						i++;
					});
				} 
				else if (!string.IsNullOrEmpty (this.nodeListBox.Value)) {
					this.itemNames.ForEach (delegate(string name) {
						KeyValuePair value = this.listChildNodes [x] as KeyValuePair;
						if (value.Value == this.nodeListBox.Value) {
							try{
							this.spinnerFormListBox.SetSelection(x, true);
							}catch(Exception e){
							Utilities.ConsoleLog (e);
							}
							return;
						}
						x++;
					});
				}
			} catch {
			}
		}

		/// <summary>
		/// Replaces the node and list box, retags the view, then restyles and refills the spinner
		/// on the UI thread.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			this.node = _node;
			this.nodeListBox = this.node as Node.FormControls.ListBox;


			FragmentViewTag tag = new FragmentViewTag (this.node, this.tagName);
			this.fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(tag);

			this.Activity.RunOnUiThread (() => {
				this.SetUpView ();
				this.PopulatePicker();
			});
		}

		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = _activity as ABS_Browser_Activity;
		}

		public override void OnActivityCreated (Android.OS.Bundle bundle)
		{
			base.OnActivityCreated (bundle);

		}

		/// <summary>
		/// The picker is filled on resume rather than at creation, so the list reflects the node
		/// store each time the fragment comes back.
		/// </summary>
		public override void OnResume ()
		{

			base.OnResume ();
			// A cell removed for a missing node has nothing to fill.
			if (this.node != null)
				this.PopulatePicker();
		}

	}
}
