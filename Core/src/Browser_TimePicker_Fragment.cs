/*
 * Shows a form time field for a date-time picker node: a title, an edit text that opens a
 * TimePickerDialogFragment, and an icon that clears the value. The chosen time is kept in
 * timeToSet and written to app.FormValues under the picker's ID as a "u" formatted string.
 * OnCreateView wires the events after SetUpView has found the views. OnResume then calls
 * SetUpTime, which fills the text from the stored value, the node's value or a hint. Each text
 * change runs OnTimeSet, which parses hours and minutes, checks the node's bounds and then stores
 * or removes the value.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AlertDialog = Android.App.AlertDialog;
using Android.Support.V7.App;
using Newtonsoft.Json.Linq;
using static Core.Node;
using Android.Text;

namespace Core
{
    public class Browser_TimePicker_Fragment : Browser_Base_Fragment
    {
		public CoreApplication app;

		public FormControls.DateTimePicker pickerNode;
		/// <summary>
		/// timeToSet seeds the dialog on each open and is replaced by SetUpTime, OnTimeSet and the
		/// clear icon.
		/// </summary>
		public DateTime timeToSet;
        public TimePickerDialogFragment dialog;
        public ImageView imgClearTime;
        public TextView title;

        public EditText editTextTimeDialog;

        /// <summary>
        /// Passed to SetContainerStyles; it stays 0 when newInstance gets no width.
        /// </summary>
        private float parentWidthPx;

        // A factory method used to construct instances
        public static Browser_TimePicker_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0)
        {
            // These values live only in fields; after recreation OnCreateView reads node and
            // tagName back from the bundle, and parentWidthPx is 0.
            Browser_TimePicker_Fragment fragment = new Browser_TimePicker_Fragment();
            fragment.node = _node;
            fragment.tagName = _tagName;
            fragment.parentWidthPx = _parentWidthPx;
            return fragment;
        }

		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			// The nodeJSON tag, when present, lets OnCreateView rebuild a node the store no longer
			// holds.
			savedInstanceState.PutString("nodeID", node.ID);
			savedInstanceState.PutString("tagName", tagName);
			if (node.HasTags() && node.Tags.ContainsKey("nodeJSON"))
			{
				savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);			
			}
			base.OnSaveInstanceState (savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater,ViewGroup container ,Bundle bundle)
		{
			app = (CoreApplication)this.Activity.Application;

			//If node variable is null (eg. when returning to a node from the backstack) - retrieve it from the nodestore via the ID held in the bundle.
			if (this.node == null) 
			{
				// The store is tried by saved ID first, then the saved JSON; a missing or
				// unparsable JSON string is swallowed and leaves node null.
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
			if (tagName == null) {
				tagName = bundle.GetString ("tagName");
			}
			if (this.node == null)
				return RemoveForMissingNode ();

			fragmentView = inflater.Inflate(Resource.Layout.browser_timepicker, container,false);
			// SetUpView must run before the handlers below, since it is what finds
			// editTextTimeDialog and imgClearTime.
			SetUpView ();
			editTextTimeDialog.Click += delegate(object sender, EventArgs args) {
				// A new dialog is built on each tap from the edit text and the current timeToSet.
				dialog = new TimePickerDialogFragment(editTextTimeDialog, timeToSet);
				dialog.Show(FragmentManager, string.Empty);
			};

            imgClearTime.Click += delegate (object sender, EventArgs args)
            {
                // Emptying the text raises AfterTextChanged, and OnTimeSet returns at once for an
                // empty string, so the stored value is removed explicitly here.
                editTextTimeDialog.Text = string.Empty;
                editTextTimeDialog.Hint = app.Localisation.GetStringWithKey("ClickHere").ToLowerInvariant();
				app.FormValues.Remove (pickerNode.ID);
                timeToSet = DateTime.Now;
            };

			CheckPinning ();

			FragmentViewTag fragmentViewTag = new FragmentViewTag (this.node, tagName);
			this.fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragmentViewTag);

            // Attached last, so any later text change, including the one SetUpTime makes, passes
            // through OnTimeSet.
            editTextTimeDialog.AfterTextChanged += delegate (object sender, Android.Text.AfterTextChangedEventArgs e)
            {
                OnTimeSet(editTextTimeDialog.Text);
            };
            return fragmentView;
        }

        public void SetUpView()
        {
            pickerNode = this.node as FormControls.DateTimePicker;

            Utilities.ConsoleLog(pickerNode.MinValue);
            Utilities.ConsoleLog(pickerNode.MaxValue);
            Utilities.ConsoleLog(pickerNode.Value);

            // SetUpView can run again from UpdateContent, so the views are looked up afresh each
            // time.
            title = fragmentView.FindViewById<TextView>(Resource.Id.text_browsertimedialog_content);
            editTextTimeDialog = fragmentView.FindViewById<EditText>(Resource.Id.editTextTimeDialog);
            imgClearTime = fragmentView.FindViewById<ImageView>(Resource.Id.imgClearTime);

            title.Text = this.node.Name;

            BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle(this.node);
            BrowserViewHelper.SetContainerStyles(activity, cellStyle, this.fragmentView, this.node.ID, parentWidthPx);

            // set text colour
            string strForeColor = string.Empty;

            // The cell's foreground colour wins over the activity's body colour and is applied to
            // both the title and the edit text.
            if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
            {
                strForeColor = activity.styleBodyForegroundColor;
            }

            if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
            {
                strForeColor = cellStyle.strStyleCellForegroundColor;
            }

            if (!string.IsNullOrEmpty(strForeColor))
            {
                Android.Graphics.Color colorForeground = Utilities.GetColorFromHexString(strForeColor);
                title.SetTextColor(colorForeground);
                editTextTimeDialog.SetTextColor(colorForeground);

            }
            // finish setting text colour

            if (!string.IsNullOrEmpty(cellStyle.strStyleCellFontSize))
            {
                title.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp(cellStyle.strStyleCellFontSize));
                editTextTimeDialog.SetTextSize(Android.Util.ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp(cellStyle.strStyleCellFontSize));
            }
            
            try
            {
                // The tag names an asset without its extension, ".ttf" is added, and any failure
                // leaves the default typeface on both views.
                if (this.node.Tags.ContainsKey("Style.Cell.FontName"))
                {
                    string fontName = this.node.Tags["Style.Cell.FontName"] + ".ttf";
                    Android.Graphics.Typeface tf = Android.Graphics.Typeface.CreateFromAsset(activity.Assets, fontName);
                    title.SetTypeface(tf, Android.Graphics.TypefaceStyle.Normal);
                    editTextTimeDialog.SetTypeface(tf, Android.Graphics.TypefaceStyle.Normal);
                }
            }
            catch (Exception) { }
        }

		public override void UpdateContent (INode node)
		{
			this.node = node;
			pickerNode = this.node as FormControls.DateTimePicker;
			FragmentViewTag fragmentViewTag = new FragmentViewTag (this.node, tagName);
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragmentViewTag);
			// The view setup and the time are both redone on the UI thread for the new node.
			Activity.RunOnUiThread(()=>{
				SetUpView();
				SetUpTime();
			});
		}

		public void SetUpTime(){
			// A time already in the form values, such as one the user picked, comes before the
			// node's own.
			timeToSet = app.FormValues.ContainsKey (pickerNode.ID) ? app.FormValues [pickerNode.ID].ToUTCDateTime () : pickerNode.Value;
			bool hasTime = false;
			// DateTime.MinValue means no time has been set yet. In that case the clock falls back
			// to now and only a hint is shown.
			if (timeToSet != DateTime.MinValue) {
				hasTime = true;
				// The clear icon is only shown here, never hidden.
				imgClearTime.Visibility = ViewStates.Visible;
			}
			if (!hasTime) {
				timeToSet = DateTime.Now;
				editTextTimeDialog.Hint = app.Localisation.GetStringWithKey("ClickHere").ToLowerInvariant();
			} else {
				// Once OnCreateView has attached AfterTextChanged, this assignment runs OnTimeSet
				// first, which replaces timeToSet with the parsed hours and minutes on 1 January
				// of year 1 before the next line stores it.
				editTextTimeDialog.Text = timeToSet.ToString ("HH:mm");

				app.FormValues [pickerNode.ID] = timeToSet.ToString ("u");
			}
		}
		public override void OnResume ()
		{
			base.OnResume ();
			// The time is applied on each resume, after the views exist, so the text and the
			// stored value match again. A cell removed for a missing node has nothing to set.
			if (this.node != null)
				SetUpTime ();
		}
		public  void OnTimeSet(string timeSet)
		{
			if (string.IsNullOrEmpty (timeSet)) {
				return;
			}
			// The text is read as hours:minutes, so "14:30" gives 14:30 on 1 January of year 1;
			// text without a colon or with non-numeric parts makes the parse throw.
			string[] timeParts = timeSet.Split (':');
			int hours = int.Parse (timeParts [0]);
			int minutes = int.Parse (timeParts [1]);
			timeToSet =  new DateTime(1,1,1,hours,minutes,0);
			// DateTime.MinValue bounds mean no limit; the comparison uses the whole bound, date
			// included, so only a bound dated 1 January of year 1 compares on time of day alone.
			if (pickerNode.MinValue != DateTime.MinValue && timeToSet < pickerNode.MinValue) {
				Toast.MakeText (activity, (app.Localisation.GetStringWithKey ("DateInvalidFallsBeforeText") + " " + pickerNode.MinValue.ToShortTimeString ()), ToastLength.Short).Show ();
				// On a rejected time the toast names the bound, the stored value is dropped and
				// the text is left as typed.
				app.FormValues.Remove (pickerNode.ID);
				return;
			}
			if (pickerNode.MaxValue != DateTime.MinValue && timeToSet > pickerNode.MaxValue) {
				Toast.MakeText (activity, (app.Localisation.GetStringWithKey ("DateInvalidFallsAfterText") + " " + pickerNode.MaxValue.ToShortTimeString ()), ToastLength.Short).Show ();
				app.FormValues.Remove (pickerNode.ID);
				return;
			}


			// "u" writes a string such as "0001-01-01 14:30:00Z", the string SetUpTime later
			// passes to ToUTCDateTime.
			app.FormValues [pickerNode.ID] = timeToSet.ToString ("u");
        }
		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			// The cast throws if the fragment is attached to any other activity type; the
			// activity's Assets and body colour are read in SetUpView.
			activity = (ABS_Browser_Activity) _activity;
		}
		public override void OnActivityCreated (Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);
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
    }
}
