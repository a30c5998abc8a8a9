/*
 * Shows a form button that, when clicked, asks NavigationProcessor for a node for this control's
 * click and opens whatever node comes back. Three node tags, read in OnCreateView, shape the
 * click. ConfirmationMessage first asks the user to confirm. DisableOnClick disables the button
 * until OnResume finds its ID in ControlsToReEnableByClientAction. SlowRequestMessage shows a
 * progress message if the reply takes longer than three seconds. The path runs from the click
 * handler to Submit, then to a connectivity check, then to the request whose callback dismisses
 * the progress dialog and starts the next screen. A node tagged to have JavaScript is evaluated on
 * creation and again on later resumes.
 */
using System;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using static Core.Node;
using Android.Content;
using System.Threading;
using Android.Graphics;
using Android.Util;
using Newtonsoft.Json.Linq;
using System.Timers;
using static Core.Utilities;


namespace Core
{
	public class Browser_FormButton_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		/// <summary>
		/// When true, Submit closes the activity's navigation drawer before sending.
		/// </summary>
		bool isInDrawer;
		/// <summary>
		/// Set from the DisableOnClick tag. Submit then disables the button and unhooks its
		/// handler.
		/// </summary>
		bool disableOnClick = false;
		string strConfirmationMessage = string.Empty;
		string strSlowRequestMessage = string.Empty;
		AlertDialog.Builder dialogBuilder;
		/// <summary>
		/// Created anew for each submit that has a slow-request message; it is stopped by the reply
		/// callback and disposed in OnDestroy.
		/// </summary>
		public System.Timers.Timer timerSlowRequestMessage;
		[global::Android.Runtime.Register("btnFormControlButton")]public global::Android.Widget.Button btnFormControlButton;
		float parentWidthPx;

		public Browser_FormButton_Fragment ()
		{
		}


		/// <summary>
		/// Fields set here are not in the arguments bundle; OnCreateView restores the node and tag
		/// name from the saved state instead.
		/// </summary>
		public static Browser_FormButton_Fragment newInstance (INode _node, string _tagName, float _parentWidthPx = 0, bool _isInDrawer = false)
		{
			Browser_FormButton_Fragment fragment = new Browser_FormButton_Fragment ();
			fragment.node = _node;
			fragment.tagName = _tagName;
			fragment.parentWidthPx = _parentWidthPx;
			fragment.isInDrawer = _isInDrawer;
			return fragment;
		}

		/// <summary>
		/// The node JSON is saved only when present as a tag, so the node can be parsed back if the
		/// store no longer has it.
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

			// Only a tag value of exactly "1" triggers evaluation. The flag makes OnResume
			// evaluate the node again on later resumes.
			if (this.node.Tags != null && this.node.Tags.ContainsKey("Node.HasJavascript") && this.node.Tags["Node.HasJavascript"] == "1")
			{
				this.node = this.EvaluateNodeJavascript(this.app, this.node);
				this.hasEvaluatedJavascript = true;
			}

			this.fragmentView = inflater.Inflate (Resource.Layout.Browser_FormButton_Fragment_Cell, container, false);
			// The button is looked up before SetUpView because SetUpView styles it.
			this.btnFormControlButton = this.fragmentView.FindViewById (Resource.Id.btnFormControlButton) as Button;
			this.btnFormControlButton.Text = this.node.Name;
			this.SetUpView ();

			if (this.node.TagValueIsTrue ("DisableOnClick")) {
				this.disableOnClick = true;
			}
			if (this.node.HasTag ("ConfirmationMessage")) {
				this.strConfirmationMessage = this.node.GetTag ("ConfirmationMessage");
			}
			if (this.node.HasTag ("SlowRequestMessage")) {
				this.strSlowRequestMessage = this.node.GetTag ("SlowRequestMessage");
			}

			// A named handler, unlike a lambda, can be detached in Submit and OnDestroy and
			// re-attached in OnResume.
			btnFormControlButton.Click += this.btnFormControlButton_Click;	 
			this.CheckPinning();
			FragmentViewTag tag = new FragmentViewTag (this.node, this.tagName);
			this.fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(tag);
			return this.fragmentView;
		}



		public override void OnDestroy ()
		{
			base.OnDestroy ();
			// A cell removed for a missing node has no button.
			if (this.btnFormControlButton != null)
				this.btnFormControlButton.Click -= this.btnFormControlButton_Click;
			// Stopping and disposing the timer prevents the slow-request message from firing after
			// the fragment is destroyed.
			if (this.timerSlowRequestMessage != null) {
				this.timerSlowRequestMessage.Stop ();
				this.timerSlowRequestMessage.Dispose ();
			}
		}

		void btnFormControlButton_Click (object sender, EventArgs e)
		{

			CoreApplication app = (CoreApplication)this.Activity.Application;

			// An empty confirmation message submits at once; otherwise only OK submits.
			if (!string.IsNullOrEmpty (this.strConfirmationMessage)) {
				dialogBuilder = new AlertDialog.Builder (this.Activity);
				dialogBuilder.SetTitle (app.Localisation.GetStringWithKey( "AreYouSure"));
				dialogBuilder.SetMessage (this.strConfirmationMessage);
				dialogBuilder.SetPositiveButton (app.Localisation.GetStringWithKey("OK"), delegate(object btnConfirm, DialogClickEventArgs de) {
					this.Submit ();
				});
				dialogBuilder.SetNegativeButton (app.Localisation.GetStringWithKey("Cancel"), delegate(object btn, DialogClickEventArgs de) {
					(btn as AlertDialog).Dismiss ();
				});
				dialogBuilder.Show ();
			} else {
				this.Submit ();
			}
		}

		public void Submit ()
		{
			// The button is disabled and the request sent only when the device reports Connected.
			// Connecting and disconnected states just show a toast.
			if (Utilities.DeviceIsConnected (this.Activity) == Utilities.DeviceConnectionStatus.Connected) {
				if (this.disableOnClick) {
					// Besides disabling the button, the handler is removed so the button cannot
					// submit again. OnResume re-adds it when the control is listed for
					// re-enabling.
					this.btnFormControlButton.Enabled = false;
					this.btnFormControlButton.Click -= btnFormControlButton_Click;
				}
				if (!string.IsNullOrEmpty (this.strSlowRequestMessage)) {
					// After 3000 ms the slow-request text is shown in the activity's progress
					// dialog; the timer stops itself after firing once. An earlier submit's timer
					// is let go first.
					if (this.timerSlowRequestMessage != null)
						this.timerSlowRequestMessage.Dispose ();
					this.timerSlowRequestMessage = new System.Timers.Timer ();
					this.timerSlowRequestMessage.Interval = 3000;
					this.timerSlowRequestMessage.Enabled = true;
					this.timerSlowRequestMessage.Start ();
					// Elapsed is raised on a timer thread, so the progress dialog is touched only
					// through RunOnUiThread.
					this.timerSlowRequestMessage.Elapsed += (object tsender, ElapsedEventArgs te) => {


						if (this.activity != null) {
							this.Activity.RunOnUiThread (() => {
								this.activity.pd.SetMessage (this.strSlowRequestMessage);
								if (!this.activity.pd.IsShowing) {
									this.activity.pd.Show ();
								}
							});
						}
						this.timerSlowRequestMessage.Stop ();
					};
				}


				if (this.isInDrawer) {
					// Closing the drawer is best effort, and any exception is swallowed.
					try {
						if (this.activity.mainDrawerLayout != null && this.activity.mainDrawerLayout.IsDrawerOpen (this.activity.drawerList))
							this.activity.mainDrawerLayout.CloseDrawer (this.activity.drawerList);
					} catch (System.Exception e) {
					}
				}
				// These two values identify the request as a control click and name the clicked
				// control's node.
				Dictionary<string,string> additionalRequestResponseValues = new Dictionary<string, string> {
					{ "InitType", "HandleControlClickEvent" },
					{ "ControlNodeID", this.node.ID }
				};
				NavigationProcessor.GetNodeForNavAction (additionalRequestResponseValues, 
					this.activity,
					(INode node) => {
						// The reply is in: the slow-request message is not shown, or goes.
						if (this.timerSlowRequestMessage != null)
							this.timerSlowRequestMessage.Stop ();
						// The progress dialog is dismissed even when no node comes back.
						this.activity.RunOnUiThread (() => this.activity.pd.Dismiss ());
						if (node != null) {
							this.Activity.RunOnUiThread (() => {
								// Link nodes go through StartNavigationIntent. Any other node
								// opens a new ABS_Browser_Activity with its ID in the "NodeID"
								// extra.
								if (node is Link) {
									NavigationProcessor.StartNavigationIntent (node, this.activity);
								} else {
									Intent articleActivityIntent = new Intent ();
									articleActivityIntent.SetClass (this.Activity, typeof(ABS_Browser_Activity));
									articleActivityIntent.PutExtra ("NodeID", node.ID);
									this.activity.StartActivity (articleActivityIntent);
								}
							});
						}
					});
			} else if (Utilities.DeviceIsConnected (this.Activity) == Utilities.DeviceConnectionStatus.Connecting) {
				Toast.MakeText (this.Activity, this.app.Localisation.GetStringWithKey ("NetworkConnecting"), ToastLength.Short).Show ();
			} else {
				// Alert user
				Toast.MakeText (this.Activity, this.app.Localisation.GetStringWithKey ("NetworkNotConnected"), ToastLength.Short).Show ();
			}
		}


		/// <summary>
		/// Applies the container styles, then the button's font size and text colour. A cell
		/// foreground colour overrides the body colour.
		/// </summary>
		public void SetUpView ()
		{




			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (this.node);

			BrowserViewHelper.SetContainerStyles(this.Activity as ABS_Browser_Activity, cellStyle,this.fragmentView,node.ID, this.parentWidthPx);



			// Formcontrol style override
			if(!string.IsNullOrEmpty(cellStyle.strStyleCellFontSize))
				this.btnFormControlButton.SetTextSize (ComplexUnitType.Sp, BrowserViewHelper.GetFontSizeInSp (cellStyle.strStyleCellFontSize));

			string foregroundColour = string.Empty;
			if (!string.IsNullOrEmpty(((ABS_Browser_Activity)this.Activity).styleBodyForegroundColor))
				foregroundColour = ((ABS_Browser_Activity)this.Activity).styleBodyForegroundColor;
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
				foregroundColour = cellStyle.strStyleCellForegroundColor;
			if(!string.IsNullOrEmpty(foregroundColour)){
				Color color = Utilities.GetColorFromHexString(foregroundColour);
				this.btnFormControlButton.SetTextColor(color);
			}
		
		}

		/// <summary>
		/// Replaces the node and view tag, then restyles on the UI thread.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			this.node = _node;


			FragmentViewTag tag = new FragmentViewTag (this.node, this.tagName);
			this.fragmentView.Tag = new JavaLangObjectWrapper<FragmentViewTag>(tag);

			this.Activity.RunOnUiThread (() => {
				this.SetUpView ();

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

		public override void OnResume ()
		{
			base.OnResume ();
			try {
				// A button disabled by a click is re-enabled only once its ID is listed in
				// ControlsToReEnableByClientAction. The ID is then removed so the handler is not
				// added twice.
				if (disableOnClick) {
					CoreApplication MyApp = (CoreApplication)this.Activity.Application;
					if (MyApp.ControlsToReEnableByClientAction.Contains (this.node.ID)) {
						this.btnFormControlButton.Enabled = true;
						this.btnFormControlButton.Click += this.btnFormControlButton_Click;
						MyApp.ControlsToReEnableByClientAction.Remove (this.node.ID);
					}
				}

				// fragmentIsActive is false on the first resume because it is set only after this
				// block, so re-evaluation happens only on later resumes. It uses the store's
				// current copy of the node.
				if (this.hasEvaluatedJavascript && this.fragmentIsActive)
				{
					INode nodeToUpdate = this.app.NodeStore.NodeWithID(this.node.ID);

					this.node = this.EvaluateNodeJavascript(this.app, nodeToUpdate);
					this.UpdateContent(this.node);
				}
			} catch {
			}
			// Set even when the block above throws, because its exceptions are swallowed.
			this.fragmentIsActive = true;
		}
	}
}
