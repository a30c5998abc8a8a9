/*
 * Shows a form text field whose typed text, after an optional case-insensitive regex check,
 * becomes the field's form value; it can also act as a search box that refreshes the activity's
 * page. OnCreateView restores the node and runs SetUpView to look up, style and fill the views,
 * then attaches the text-change handler, so text set during creation triggers no handler. When the
 * node has both auto-complete and postback tags, each edit restarts a timer. When the timer fires,
 * nodes are fetched from the postback URI and, if they belong to this activity, replace its root
 * and children. OnPause, OnResume and OnDestroy stop, restart and dispose that timer.
 */
using System;
using System.Linq;
using Java.Lang;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Util;
using static Core.Node.FormControls;
using Android.Runtime;
using System.Timers;
using System.ComponentModel;

namespace Core
{
	public class Browser_FormTextBox_Fragment : Browser_Base_Fragment
	{
		public TextView textTitle;
		public EditText editText;
		public ProgressBar progressBar;

		public CoreApplication app;
		public TextBox nodeTextBox;

		/// <summary>
		/// True only when both the auto-complete and postback tags are present; it also stops
		/// UpdateContent from rebuilding the view.
		/// </summary>
		bool isAutoComplete;
		/// <summary>
		/// Seconds between the last edit and the fetch.
		/// </summary>
		int autoCompleteDelay;
		System.Timers.Timer timerAutoComplete;

		/// <summary>
		/// Blocks a second fetch while one is in flight; cleared on every completion path below.
		/// </summary>
		bool isGettingResults;
		// Set when a pause stopped a running countdown, which the next resume starts again.
		bool isAutoCompletePaused;

		float parentWidthPx;

		public Browser_FormTextBox_Fragment ()
		{
		}
		public static Browser_FormTextBox_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0f)
		{
			return new Browser_FormTextBox_Fragment {
				node = _node,
				tagName = _tagName,
				parentWidthPx = _parentWidthPx
			};
		}
		/// <summary>
		/// Stores the node ID, tag name and any node JSON that OnCreateView reads back when the
		/// fragment is recreated.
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
				node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (node == null) { // handle recreation from serialised node
					var strNodeJSON = bundle.GetString ("nodeJSON");
					try {
						var joNodeJSON = Newtonsoft.Json.Linq.JObject.Parse (strNodeJSON);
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
			fragmentView = inflater.Inflate (Resource.Layout.FormTextBox, container, false);

			nodeTextBox = node as TextBox;

			try {
				SetUpView();
			} catch {
			}
				
			if (node.Tags != null && node.Tags.ContainsKey("Style.Cell.AutoCompleteParentID") && node.Tags.ContainsKey("Style.Cell.PostbackUri")){ 
				isAutoComplete = true;
				// Focus is taken so that typed text passes the HasFocus check in the change
				// handler and gets stored.
				editText.RequestFocus();
				if (node.Tags.ContainsKey("Style.Cell.RetainFocus")){ // force keyboad to show upon declaration
					InputMethodManager inputMethodManager = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
					inputMethodManager.ShowSoftInput(editText, ShowFlags.Implicit);
				}
				// A missing or non-integer delay falls back to 1 second; a delay of 3 gives an
				// interval of 3000 ms.
				if (!node.Tags.ContainsKey("Style.Cell.AutoCompleteDelay") || !Int32.TryParse (node.Tags["Style.Cell.AutoCompleteDelay"], out autoCompleteDelay)) {
					autoCompleteDelay = 1;
				}
				string strPostbackUri = node.Tags["Style.Cell.PostbackUri"];

				activity.activityUpdatingDisabled = true;

				timerAutoComplete = new System.Timers.Timer();
				timerAutoComplete.Interval = autoCompleteDelay * 1000;
				// System.Timers.Timer raises Elapsed on a thread-pool thread, so every view change
				// below goes through RunOnUiThread. Disabling the timer first makes each countdown
				// fire only once.
				timerAutoComplete.Elapsed += (tsender, te) => {
					timerAutoComplete.Enabled = false;
					if (!isGettingResults){
						isGettingResults = true;

						activity.RunOnUiThread(() => { progressBar.Visibility = ViewStates.Visible; });
						// The fetch takes a result callback and an error callback, and each one
						// ends the fetch state.
						NodeFactory.FetchNodesWithPartUri(activity, strPostbackUri, async (results) => {
							try {
								if (results != null && results.Count() > 0) {
									// Results are applied only when the first node is this
									// activity's own page; otherwise they are dropped and the
									// fetch state is reset below.
									if (activity.ActivityBrowserID == results.First().ID) {
										// Single throws unless exactly one node has no parent; the
										// catch below then resets the progress bar and flags.
										activity.nodeRoot = results.Where (n => string.IsNullOrWhiteSpace(n.ParentID)).Single();
										// Children of the root are ordered by SortOrder, then
										// Name, keeping one node per ID.
										activity.listChildren = results.Where (n => n.ParentID == activity.nodeRoot.ID)
											.OrderBy (n => n.SortOrder)
											.ThenBy (n => n.Name)
											.ToList ().DistinctBy (n => n.ID);
										// Awaited, so the store holds the results before the UI
										// update below is queued.
										await app.NodeStore.Add (results, false, false, false, true);
										activity.RunOnUiThread (() => {
											progressBar.Visibility = ViewStates.Invisible;
											activity.SetActivityProperties (activity.nodeRoot);
											// find list fragment by tag, reload data if found
											CoreListFragment frgList = (CoreListFragment)activity.SupportFragmentManager.FindFragmentByTag ("list");
											if (frgList != null) {
												frgList.UpdateViewData ();
											}
										});
									}
								}

								// The progress bar goes whatever came back, and on a failure.
								activity.RunOnUiThread(() => { progressBar.Visibility = ViewStates.Invisible; });
								isGettingResults = false;
								// The Elapsed handler has already disabled the timer; Stop here
								// also cancels any countdown started by typing during the fetch.
								timerAutoComplete.Stop();

							}catch {
								activity.RunOnUiThread(() => { progressBar.Visibility = ViewStates.Invisible; });
								isGettingResults = false;
								timerAutoComplete.Stop();
							}
						}, (ex) => {
							// Error callback of the fetch: the same reset as above, so a later
							// edit can start a new fetch.
							activity.RunOnUiThread(() => { progressBar.Visibility = ViewStates.Invisible; });
							isGettingResults = false;
							timerAutoComplete.Stop();
						});
					}
				};
			}

			// Runs on every text change, including changes made in code once it is attached.
			editText.AfterTextChanged += (sender, e) => {
				// Only edits made while the field has focus update the form value; text set in
				// code without focus leaves it as it is.
				if (editText.HasFocus) {
					if (!string.IsNullOrEmpty (nodeTextBox.ValidationRegex)) {
						System.Text.RegularExpressions.Regex RegEx = new System.Text.RegularExpressions.Regex (nodeTextBox.ValidationRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
						// IsMatch succeeds when the pattern matches anywhere in the text unless
						// the pattern is anchored. A failing value is stored as an empty string:
						// pattern ^\d+$ with "12a" tints the field red and stores "".
						if (RegEx.IsMatch (editText.Text)) {
							app.FormValues [nodeTextBox.ID] = editText.Text;
							editText.Background.SetColorFilter (null);
						} else {
							editText.Background.SetColorFilter (Android.Graphics.Color.Red, PorterDuff.Mode.SrcAtop);
							app.FormValues [nodeTextBox.ID] = string.Empty;
						}
						// Empty text is not shown as an error, though the stored value stays
						// empty.
						if (editText.Text.Length == 0) {
							editText.Background.SetColorFilter (null);
						}
					} else {
						app.FormValues [nodeTextBox.ID] = editText.Text;
					}
				}
				// Each edit restarts the countdown, so with a 1 second delay, keys typed 0.5 s
				// apart give a single fetch 1 s after the last one. This runs whether or not the
				// field has focus.
				if (isAutoComplete) {
					timerAutoComplete.Stop();
					timerAutoComplete.Start();
				}
			};

			CheckPinning ();

			var tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			return fragmentView;
		}
		/// <summary>
		/// Called from OnCreateView and again from UpdateContent; it looks up the views in the same
		/// fragmentView and reapplies style, text, input type and cursor.
		/// </summary>
		public void SetUpView(){
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle(node);
			BrowserViewHelper.SetContainerStyles(activity, cellStyle, fragmentView, node.ID, parentWidthPx);
		
			textTitle = fragmentView.FindViewById (Resource.Id.textTitle) as TextView;
			editText = fragmentView.FindViewById (Resource.Id.editText) as EditText;
			progressBar = fragmentView.FindViewById (Resource.Id.progressValidator) as ProgressBar;

			textTitle.Text = node.Name;
			string foregroundColour = string.Empty;
			if (!string.IsNullOrEmpty (activity.styleBodyForegroundColor)) {
				foregroundColour = activity.styleBodyForegroundColor;
			}
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor)){
				foregroundColour = cellStyle.strStyleCellForegroundColor;
			}
			// Only "1" hides the label; the node's name then becomes the hint, and a hint colour
			// that can't be parsed is ignored.
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellHideLabel) && cellStyle.strStyleCellHideLabel == "1"){
				textTitle.Visibility = ViewStates.Gone;
				editText.Hint = node.Name; // if label is hidden, use as hint text
				if (node.HasTags() && node.Tags.ContainsKey("Style.Cell.HintTextColor")){ // specifically for hint-text in form inputs
					try {
						editText.SetHintTextColor (Color.ParseColor(node.Tags["Style.Cell.HintTextColor"]));
					} catch {
					}
				}
			}
			if (!string.IsNullOrEmpty(foregroundColour)){
				Color color = Utilities.GetColorFromHexString(foregroundColour);
				textTitle.SetTextColor(color);
				editText.SetTextColor(color);
			}
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellFontSize)){
				textTitle.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp(cellStyle.strStyleCellFontSize));
				editText.SetTextSize(ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp(cellStyle.strStyleCellFontSize));
			}
			try {
				// Any non-empty value removes the field's background.
				if (!string.IsNullOrEmpty(cellStyle.strStyleCellHideNativeWidgets)){
					editText.SetBackgroundDrawable(null);
				}
			} catch (System.Exception) {
			}
			try {
				if (node.Tags.ContainsKey("Style.Cell.FontName")){
					var strFontFileName = node.Tags["Style.Cell.FontName"] + ".ttf";
					var font = Typeface.CreateFromAsset(activity.Assets, strFontFileName);
					textTitle.SetTypeface(font,  TypefaceStyle.Normal);
					editText.SetTypeface(font,  TypefaceStyle.Normal);
				}
			} catch (System.Exception) {
			}
		
			// populate edittext with form value (used if returning back from details fragments)
			PopulateEditText();

			if (nodeTextBox.ReadOnly) {
				editText.Enabled = false;
			} else {
				editText.Enabled = true;
			}

			// Only a count above one switches to multi-line; otherwise the layout's own setting
			// stays.
			if (nodeTextBox.Lines > 1){
				editText.SetLines (nodeTextBox.Lines);
				editText.SetSingleLine(false);
			}
			// An unknown type leaves the input type unchanged; only a null type forces plain text.
			if (nodeTextBox.StringType != null) {
				switch (nodeTextBox.StringType) {
				case "Text":
					editText.InputType = Android.Text.InputTypes.ClassText;
					break;
				case "Numeric":
					editText.InputType = Android.Text.InputTypes.ClassNumber;
					break;
				case "Email":
					editText.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress;
					break;
				case "Uppercase":
					editText.Text = editText.Text.ToUpper (); // change any existing text to uppercase first
					editText.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapCharacters;
					break;
				default:
					break;
				}
			} else {
				editText.InputType = Android.Text.InputTypes.ClassText;
			}
			if (nodeTextBox.Password) {
				editText.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;
				// Each InputType assignment replaces the previous one, so the last holds the text
				// class, the variation and no suggestions. Masking comes from the transformation
				// method.
				editText.InputType = Android.Text.InputTypes.TextVariationVisiblePassword;
				editText.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword | Android.Text.InputTypes.TextFlagNoSuggestions;
			} else {
				editText.TransformationMethod = null;
			}

			// when setting the position of the cursor, use the length of the text.
			int pos = editText.Text.Length;

			// Set the cursor position focally.
			editText.SetSelection(pos, pos);
		}
		/// <summary>
		/// With auto-complete on, the view is not rebuilt: SetUpView would set the text, which
		/// would restart the timer and replace what is being typed. In that case only the node and
		/// tag change.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			try{
				node = _node;
				nodeTextBox = node as TextBox;

				var tag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);

				if (!isAutoComplete) {
					activity.RunOnUiThread(() => {
						SetUpView (); 
					});
				}

			}catch {
			}
		}
		/// <summary>
		/// Prefers a non-blank form value, then the node's own Value. With no form value and Value
		/// "abc", it shows "abc" and stores it; a blank result stores nothing.
		/// </summary>
		public void PopulateEditText()
		{
			var strExistingContent = app.FormValues.ContainsKey (nodeTextBox.ID) ? app.FormValues [nodeTextBox.ID] : string.Empty;
			if (!string.IsNullOrWhiteSpace(strExistingContent)){
				editText.Text = strExistingContent;
			}else if (!string.IsNullOrEmpty(nodeTextBox.Value)){
				editText.Text = nodeTextBox.Value;
			}
			if (!string.IsNullOrWhiteSpace(editText.Text)) {
				app.FormValues [nodeTextBox.ID] = editText.Text;
			}
		}
		/// <summary>
		/// Unlike PopulateEditText, this never falls back to the node's default. It only writes
		/// back a non-empty form value, so invalid text (stored as "") stays unsent.
		/// </summary>
		public void PopulateEditTextOnResume()
		{
			var strExistingContent = app.FormValues.ContainsKey (nodeTextBox.ID) ? app.FormValues [nodeTextBox.ID] : string.Empty;
			if (!string.IsNullOrWhiteSpace(strExistingContent)){
				editText.Text = strExistingContent;
			}
			if (app.FormValues.ContainsKey (nodeTextBox.ID) && !string.IsNullOrWhiteSpace (strExistingContent)) {
				app.FormValues [nodeTextBox.ID] = editText.Text;
			}
		}
		public override void OnAttach (Android.App.Activity _activity)
		{
			base.OnAttach (_activity);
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
				PopulateEditTextOnResume ();
			// Restarts only a countdown that OnPause stopped, and it starts again from the full
			// interval.
			if (timerAutoComplete != null && isAutoCompletePaused) {
				isAutoCompletePaused = false;
				timerAutoComplete.Start ();
			}
		}
		public override void OnPause ()
		{
			base.OnPause ();
			// Enabled is true only while a countdown is running, because the Elapsed handler
			// disables the timer when it fires.
			if (timerAutoComplete != null && timerAutoComplete.Enabled) {
				timerAutoComplete.Stop ();
				isAutoCompletePaused = true;
			}
		}
		public override void OnDestroy ()
		{
			base.OnDestroy ();
			// The timer is null when auto-complete is off.
			if (timerAutoComplete != null) {
				timerAutoComplete.Stop ();
				timerAutoComplete.Dispose ();
			}
		}
	}
}
