/*
 * Shows a button that activates the voucher that is the parent of this fragment's node.
 * OnCreateView restores the node and tag name from the saved bundle when they are not set, then
 * inflates and styles the layout. OnActivityCreated then looks up the parent voucher and, when its
 * Lifetime is above zero, wires the button. A click either runs the voucher's own activation
 * script on a thread-pool thread through the shared jsEngine, or shows a confirm dialog that
 * activates the voucher or marks it expired. The keys written by OnSaveInstanceState are the ones
 * OnCreateView reads back.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Core.Controls;
using static Core.Utilities;

namespace Core
{
	public class NodeVoucherActivatorFragment : Browser_Base_Fragment
	{
		/// <summary>
		/// Set in OnCreateView and read by OnActivityCreated and the click handlers, so
		/// OnCreateView has to run first.
		/// </summary>
		public CoreApplication app = null;

		public Node.Voucher voucherNode = null;
		public Button btnActivateTicket = null;

		public Android.Media.MediaPlayer mp;
		
		/// <summary>
		/// A fragment built here has node and tagName still null, so OnCreateView reads both from
		/// the saved bundle.
		/// </summary>
		public NodeVoucherActivatorFragment () : base ()
		{

		}
		
		/// <summary>
		/// Setting node and tagName directly lets OnCreateView skip its bundle lookups.
		/// </summary>
		public static NodeVoucherActivatorFragment newInstance (INode _node, string _tagName)
		{
			NodeVoucherActivatorFragment fragment = new NodeVoucherActivatorFragment ();
			fragment.node = _node;
			fragment.tagName = _tagName;
			return fragment;
		}
		
		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ABS_Browser_Activity)_activity;
		}
		
		/// <summary>
		/// nodeJSON is saved only when the node carries that tag. It lets OnCreateView rebuild a
		/// node that the store no longer holds.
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

			if (node == null) {
				node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (node == null) {
					string nodeJSON = bundle.GetString ("nodeJSON");
					// A parse or factory failure leaves node null, and the view is then removed by
					// RemoveForMissingNode.
					try {
						Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse (nodeJSON);
						node = NodeFactory.GetNode (o);
					} catch {
					}
				}
			}
			if (tagName == null) {
				tagName = bundle.GetString ("tagName");
			}
			if (node == null)
				return RemoveForMissingNode ();
			
			fragmentView = inflater.Inflate (Resource.Layout.browser_activate_ticket_fragment, container, false);
			
			SetUpView ();
			
			// The tag is wrapped in a Java object so the view can hold the node and tag name.
			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag  = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			return fragmentView;
		}

		public override void OnActivityCreated (Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);
			// A cell removed for a missing node has no button to wire.
			if (node == null)
				return;

			// mp stays null when the sound is off or when creation throws.
			if (app.PlayVoucherActivationSound) {
				try {
					mp = Android.Media.MediaPlayer.Create (activity, Resource.Raw.cash_till_sound);
				} catch (System.Exception exc) {
					//swallow this exception!
				}
			}

			try {
				// The voucher is this node's parent. If that node is not a Voucher, the cast gives
				// null and the button is never wired. The same happens when Lifetime is zero or
				// below.
				voucherNode = ((CoreApplication)activity.Application).NodeStore.NodeWithID (node.ParentID) as Node.Voucher;
				if (voucherNode != null && voucherNode.Lifetime > 0) {
					// The button is looked up through the activity, not through fragmentView.
					btnActivateTicket = activity.FindViewById<Button>(Resource.Id.btnActivateNow);
					btnActivateTicket.Text = app.Localisation.GetStringWithKey("ActivateNow");

					btnActivateTicket.Click += delegate {

						// A voucher with a non-blank Ticket.ActivationLogic tag takes the script
						// path. Any other voucher gets the standard check and dialog.
						if (voucherNode != null && voucherNode.HasTag("Ticket.ActivationLogic") && !string.IsNullOrWhiteSpace(voucherNode.Tags["Ticket.ActivationLogic"])) {
							string strActivationLogic = voucherNode.Tags["Ticket.ActivationLogic"];
							
							// The host functions are bound again before each run. If jsEngine is
							// null, the Execute call on the worker throws, and the catch there
							// shows the toast.
							if (app.jsEngine != null) {
								try {
									app.jsEngine.SetValue("confirmVoucherActivation", new Func<bool>(CoreApplication.ConfirmVoucherActivation));
									app.jsEngine.SetValue("scanBarcode", new Func<string, string>(CoreApplication.ScanBarcode));
									app.jsEngine.SetValue("getNodeInternal", new Func<string, string>(CoreApplication.GetNode));
									app.jsEngine.SetValue("saveNodeInternal", new Func<string, bool>(CoreApplication.SaveNode));
									app.jsEngine.SetValue("activateVoucher", new Func<string, bool>(CoreApplication.ActivateVoucher));
								} catch (Exception e) {
									Utilities.ConsoleLog(e.ToString());
								}
							}
							
							// The script runs off the UI thread, so its error toast is posted back
							// with RunOnUiThread.
							System.Threading.ThreadPool.QueueUserWorkItem(_ => {
								try {
									app.jsEngine.Execute(strActivationLogic);
								} catch (Exception e) {
									Utilities.ConsoleLog("Error running ticket activation logic: "+e.Message);
									activity.RunOnUiThread(() => {
										activity.ShowToast("Error: "+e.Message);
									});
								}   
							});

						} else {
							//fire off standard check
							Tuple<string, string, string, bool> resultSet = Utilities.ActivateVoucherCheck(activity, voucherNode);

							// Item4 decides whether the dialog offers a confirm button. Without
							// one, the negative button reads OK and only dismisses.
							bool hasConfirmButton = resultSet.Item4;
							string dialogTitle = resultSet.Item1;
							string dialogMessage = resultSet.Item2;
							string activationType = resultSet.Item3;
							string cancelButtonText;
							if (hasConfirmButton) {
								cancelButtonText = app.Localisation.GetStringWithKey ("Cancel");
							} else {
								cancelButtonText = app.Localisation.GetStringWithKey ("OK");
							}

							AlertDialog.Builder AD = new AlertDialog.Builder (activity);
							AD.SetTitle (dialogTitle);
							AD.SetMessage (dialogMessage);
							if (hasConfirmButton) {
								AD.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), delegate(object dialog, DialogClickEventArgs de) {
									bool timedOut = false;
									// With no Ticket.Timeout tag, dtTimeout stays the default
									// value and timedOut stays false, so activation goes ahead.
									DateTime dtTimeout = new DateTime ();
									if (voucherNode.Tags.ContainsKey ("Ticket.Timeout")) {
										// A timeout an hour in the past makes dtTimeout earlier
										// than UtcNow, which sets timedOut and takes the expired
										// branch.
										dtTimeout = voucherNode.Tags ["Ticket.Timeout"].ToUTCDateTime ().ToUniversalTime();
										if (dtTimeout < DateTime.UtcNow) {
											timedOut = true;
										}
									}

									if (!timedOut) {
										// The status is set before activation and before the list
										// update is requested.
										activity.voucherStatus = ABS_Browser_Activity.VoucherStatus.active;
										Utilities.ActivateClientTicket (activity, voucherNode, new Dictionary<string, string> (), false);	
										activity.UpdateListFragment ();
										if (app.PlayVoucherActivationSound) {
											try {
												// Stop and Prepare run only when the sound is already
												// playing, so it starts again. If mp is null, Start
												// throws and the catch swallows it.
												if (mp != null && mp.IsPlaying) {
													mp.Stop ();
													mp.Prepare ();
												}
												mp.Start ();
											} catch (Exception exc) {
												//swallow this exception!
											}
										}
									} else {
										// The timeout becomes the voucher's expiry. The store is
										// updated at once, and the cache save runs in the
										// background without being awaited.
										voucherNode.Expiry = dtTimeout;
										((CoreApplication)activity.Application).NodeStore.Update (voucherNode);
                        				System.Threading.Tasks.Task.Run(async () => {
                                            await ((CoreApplication)activity.Application).NodeStore.SaveToCache();
                                        });
										activity.voucherStatus = ABS_Browser_Activity.VoucherStatus.expired;
										activity.UpdateListFragment ();

										((AlertDialog)dialog).Dismiss ();
										// The confirm dialog is dismissed first, then a second
										// dialog reports the expiry.
										AlertDialog.Builder ADTimeout = new AlertDialog.Builder (activity);
										ADTimeout.SetTitle (app.Localisation.GetStringWithKey ("Sorry"));
										ADTimeout.SetMessage (app.Localisation.GetStringWithKey ("VoucherHasExpired"));
										// Pressing OK on the expiry notice closes the whole
										// activity, not just the dialog.
										ADTimeout.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), delegate(object btnTimeoutClose, DialogClickEventArgs dce) {
											//Kill this activity
											activity.Finish ();    
										});
										ADTimeout.Show ();
									}
								});  
							}
							AD.SetNegativeButton (cancelButtonText, delegate(object btn, DialogClickEventArgs de) {
								((AlertDialog)btn).Dismiss ();
							});       
							AD.Show ();           

						}
						
					};
				}
			} catch (Exception e) {
				// Any exception while looking up the voucher or wiring the button ends up here.
				// The user can close the activity or dismiss the dialog.
				Utilities.ConsoleLog(e.ToString());
				AlertDialog.Builder AD = new AlertDialog.Builder (activity);
				AD.SetTitle (app.Localisation.GetStringWithKey ("Sorry"));
				AD.SetMessage (app.Localisation.GetStringWithKey ("VoucherActivatorError"));
				// Setting ResetTicketsOnResume before Finish marks the ticket views for a reset
				// when they resume.
				AD.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), delegate(object btn, DialogClickEventArgs de) {
					//trigger gui refesh for back to tab view scenarios
					app.ResetTicketsOnResume = true;
					activity.Finish ();    
				});
				AD.SetNegativeButton(app.Localisation.GetStringWithKey ("Close"), delegate(object btn, DialogClickEventArgs de) {
					((AlertDialog)btn).Dismiss ();
				});
				AD.Show ();
			}  
		}

		public void SetUpView ()
		{
			BrowserViewHelper.CellStyle cs = new BrowserViewHelper.CellStyle (node);
			// The fragment's container takes the node's cell style.
			BrowserViewHelper.SetContainerStyles (activity, cs, fragmentView, node.ID, 0);
		}
		
		/// <summary>
		/// Swaps in a new node, finds its parent voucher again and refreshes the view tag. The
		/// click handler reads voucherNode when it runs, so it uses the new voucher, but the button
		/// is not wired again.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
			this.node = _node;
			voucherNode = ((CoreApplication)activity.Application).NodeStore.NodeWithID (node.ParentID) as Node.Voucher;
			
			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag  = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			// Restyling is posted to the UI thread because it changes views.
			activity.RunOnUiThread(() => {
				SetUpView();
			});
		}
		
		public override void OnDestroyView ()
		{
			base.OnDestroyView ();
			// The player made in OnActivityCreated goes with the view.
			if (mp != null)
				mp.Release ();
		}
		
		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu (menu, view, menuInfo);
		}
		
		public override void OnPause ()
		{
			base.OnPause ();
		}
		
		public override void OnResume ()
		{
			base.OnResume ();
		}
	}
}
