/*
 * Shows a date form control as a cell with a title, a text field that opens a date picker dialog
 * when clicked, and a clear icon. The current date is kept in dateToSet and also stored in the
 * application's FormValues, keyed by the picker node's ID, as a universal "u" string. SetUpDate
 * fills both from FormValues or from the node's own Value whenever the fragment resumes or its
 * content is updated. OnDateSet writes back a picked date only when it lies within the node's
 * MinValue..MaxValue. After the system recreates the fragment, OnCreateView rebuilds the node from
 * the saved bundle.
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
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static Core.Utilities;
using Jint.Native;
using static Core.Node.FormControls;

namespace Core
{
	/// <summary>
	/// The fragment is the dialog's date-set listener, so a picked date comes back through
	/// OnDateSet.
	/// </summary>
	public class Browser_DatePicker_Fragment: Browser_Base_Fragment, DatePickerDialog.IOnDateSetListener
	{
		/// <summary>
		/// Null when the node is not a DateTimePicker; SetUpDate then does nothing.
		/// </summary>
		public Node.FormControls.DateTimePicker pickerNode;

		/// <summary>
		/// The date the dialog opens on. It is reset to DateTime.Now when the field is cleared or
		/// when no date is known.
		/// </summary>
		public System.DateTime dateToSet;

		public CoreApplication app;

		/// <summary>
		/// OnDateSet reads this dialog's saveUserSelection flag; the field is set by the text
		/// field's click handler.
		/// </summary>
		public DatePickerDialogFragment dialog;

		[global::Android.Runtime.Register("imgClearDate")]public global::Android.Widget.ImageView imgClearDate;

		[global::Android.Runtime.Register("title")]public global::Android.Widget.TextView title;

		[global::Android.Runtime.Register("editTextDateDialog")]public global::Android.Widget.EditText editTextDateDialog;

		/// <summary>
		/// Passed on to SetContainerStyles; it is 0 when newInstance's default is used.
		/// </summary>
		float parentWidthPx;



		public Browser_DatePicker_Fragment ()
		{
		}

		/// <summary>
		/// Fields set here are not in the arguments bundle, so OnSaveInstanceState and OnCreateView
		/// carry them across recreation.
		/// </summary>
		public static Browser_DatePicker_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0)
		{
			Browser_DatePicker_Fragment fragment = new Browser_DatePicker_Fragment ();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			return fragment;
		}

		/// <summary>
		/// The node JSON is saved only when the node carries it as a tag, so a node that is gone
		/// from the store can still be parsed back.
		/// </summary>
		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			savedInstanceState.PutString ("nodeID", this.node.ID);
			savedInstanceState.PutString ("tagName", this.tagName);
			if (this.node.HasTags() && this.node.Tags.ContainsKey ("nodeJSON"))
				savedInstanceState.PutString ("nodeJSON", this.node.Tags ["nodeJSON"]);
			base.OnSaveInstanceState (savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			this.app = (CoreApplication)this.Activity.Application;

			// Recovery order: the node from newInstance, then the store's node with the saved ID,
			// then one parsed from the saved JSON. A parse failure is swallowed and leaves the
			// node null.
			if (this.node == null) {
				// Rebuild the node
				node = this.app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (node == null) {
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


			// SetUpView finds the child views inside fragmentView, so it must follow inflation;
			// the handlers below use the fields it fills.
			this.fragmentView = inflater.Inflate (Resource.Layout.Browser_DatePicker_Fragment_Cell, container, false);
			this.SetUpView ();

			editTextDateDialog.Click += (object sender, EventArgs args) => {
				// Each click builds a new dialog that opens at dateToSet.
				dialog = new DatePickerDialogFragment (this.Activity, dateToSet, this);

				dialog.Show (this.FragmentManager, null);
			};

			imgClearDate.Click += (object sender, EventArgs args) => {
				// Clearing removes this picker's stored form value and makes the next dialog open
				// at today.
				editTextDateDialog.Text=string.Empty;
				editTextDateDialog.Hint="click here";
				this.app.FormValues.Remove(this.pickerNode.ID);
				dateToSet = DateTime.Now;

			};
			this.CheckPinning ();
			// Tags the view with its node and tag name; UpdateContent replaces this tag when the
			// node changes.
			FragmentViewTag tag = new FragmentViewTag (this.node, this.tagName);
			this.fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(tag);
			return this.fragmentView;
		}

		/// <summary>
		/// Called from OnCreateView and, on the UI thread, from UpdateContent. It also refreshes
		/// pickerNode, so SetUpDate sees the current node.
		/// </summary>
		public void SetUpView(){

			this.title = this.fragmentView.FindViewById<TextView> (Resource.Id.titleText);

			this.editTextDateDialog = this.fragmentView.FindViewById<EditText> (Resource.Id.editTextDateDialog);

			this.imgClearDate = this.fragmentView.FindViewById<ImageView> (Resource.Id.imgClearDate);

			this.title.Text = this.node.Name;

			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (this.node);

			BrowserViewHelper.SetContainerStyles(this.Activity as ABS_Browser_Activity, cellStyle, this.fragmentView, this.node.ID, this.parentWidthPx);

			// Formcontrol style override
			string foregroundColour = string.Empty;
			// A cell foreground colour overrides the body colour; when neither is set, the text
			// keeps its default colour.
			if (!string.IsNullOrEmpty(((ABS_Browser_Activity)this.Activity).styleBodyForegroundColor))
				foregroundColour = ((ABS_Browser_Activity)this.Activity).styleBodyForegroundColor;
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
				foregroundColour = cellStyle.strStyleCellForegroundColor;

			if (!string.IsNullOrEmpty (foregroundColour)) {
				Color color = Utilities.GetColorFromHexString (foregroundColour);
				this.title.SetTextColor (color);
				this.editTextDateDialog.SetTextColor (color);
			}

			if (!string.IsNullOrEmpty (cellStyle.strStyleCellFontSize)) {
				title.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp (cellStyle.strStyleCellFontSize));
				this.editTextDateDialog.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp (cellStyle.strStyleCellFontSize));

			}


			// Set font
			try{
				// The tag value plus ".ttf" names an asset; for example, "Body" loads "Body.ttf".
				// Any failure here is swallowed, and the default typeface stays.
				if (this.node.Tags.ContainsKey ("Style.Cell.FontName")) {
					string fontFileName = this.node.Tags ["Style.Cell.FontName"] + ".ttf";
					Typeface typeface = Typeface.CreateFromAsset (this.Activity.Assets, fontFileName);
					title.SetTypeface (typeface, TypefaceStyle.Normal);
					this.editTextDateDialog.SetTypeface (typeface, TypefaceStyle.Normal);
				}
			}
			catch (Exception e) {
			}
			this.pickerNode = this.node as Node.FormControls.DateTimePicker;

		}


		public override void UpdateContent (INode _node)
		{
			// Exceptions raised before the UI work is posted are swallowed.
			try{
				this.node = _node;

				this.pickerNode = this.node as Node.FormControls.DateTimePicker;


				FragmentViewTag tag = new FragmentViewTag (this.node, this.tagName);
				this.fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(tag);


				this.Activity.RunOnUiThread (() => {
					this.SetUpView ();
					this.SetUpDate();
				});
			} catch {
			}
		}

		/// <summary>
		/// There are three cases. A stored form value wins and is shown as dd/MM/yyyy. With no
		/// stored value and a node Value of DateTime.MinValue, the hint is shown and nothing is
		/// stored. Otherwise the node's Value is shown and stored in "u" form.
		/// </summary>
		public void SetUpDate(){
			if (this.pickerNode != null) {
				dateToSet = this.pickerNode.Value;
				bool showButton = false;
				if (dateToSet != DateTime.MinValue)
				{
					showButton = true;
					// This branch only makes the icon visible; it does not hide it.
					imgClearDate.Visibility=ViewStates.Visible;

				}

				if (this.app.FormValues.ContainsKey (this.pickerNode.ID)) {

					// Stored values are parsed back through ToUTCDateTime.
					dateToSet = this.app.FormValues [this.pickerNode.ID].ToUTCDateTime();
					editTextDateDialog.Text = dateToSet.ToString ("dd/MM/yyyy");

				}
				else if (showButton==false) {

					dateToSet = DateTime.Now;
					editTextDateDialog.Hint="click here";
				}
				else{

					editTextDateDialog.Text = dateToSet.ToString ("dd/MM/yyyy");
					this.app.FormValues [this.pickerNode.ID] = dateToSet.ToString ("u");


				}
			}
		}

		/// <summary>
		/// Reloads the date on every resume, so a value stored meanwhile in FormValues is shown.
		/// </summary>
		public override void OnResume ()
		{

			base.OnResume ();

			this.SetUpDate ();

		}
		public void OnDateSet (DatePicker view, int year, int monthOfYear, int dayOfMonth)
		{
			EditText editTextDateDialog = this.fragmentView.FindViewById<EditText> (Resource.Id.editTextDateDialog);
			if(dialog.saveUserSelection) {
				// DatePicker months are zero-based; monthOfYear 0 becomes January.
				this.dateToSet = new DateTime (year, monthOfYear + 1, dayOfMonth);
				// A date outside the node's range shows a toast and removes any stored value, but
				// the text field below still shows that date.
				if (this.dateToSet < this.pickerNode.MinValue) {
					Toast.MakeText (this.Activity, this.app.Localisation.GetStringWithKey ("DateInvalidFallsBeforeText") + " " + pickerNode.MinValue.ToShortDateString (), ToastLength.Short).Show ();
					// Remove date
					this.app.FormValues.Remove (this.pickerNode.ID);
				} else if (this.dateToSet > this.pickerNode.MaxValue) {
					Toast.MakeText (this.Activity, this.app.Localisation.GetStringWithKey ("DateInvalidFallsAfterText") + " " + pickerNode.MaxValue.ToShortDateString (), ToastLength.Short).Show ();
					// Remove date
					this.app.FormValues.Remove (this.pickerNode.ID);
				} else if (this.dateToSet >= this.pickerNode.MinValue && this.dateToSet <= this.pickerNode.MaxValue) {
					this.app.FormValues [this.pickerNode.ID] = dateToSet.ToString ("u");
				}

				// The field and the picker view are redrawn on the UI thread.
				this.Activity.RunOnUiThread (() => {
											editTextDateDialog.Text = this.dateToSet.ToString ("dd/MM/yyyy");
											editTextDateDialog.Invalidate ();
											view.Invalidate ();

				});
			}
		}

		/// <summary>
		/// Keeps the activity as ABS_Browser_Activity; the field is null if the activity is another
		/// type.
		/// </summary>
		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = _activity as ABS_Browser_Activity;
		}

		public override void OnActivityCreated (Android.OS.Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);

		}

	}
}
