using System;
using System.Collections.Generic;
using System.Linq;

using Android.Graphics;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Android.Util;

using Core.Controls;
using Jint;
using static Core.Utilities;
using ZXing;

using System.Globalization;
using System.Threading;

namespace Core
{
	public class NodeVoucherBarCodeFragment : Browser_Base_Fragment
	{	
		private CoreApplication app = null;

		public LinearLayout layoutRowBackground = null;
		public RelativeLayout layoutVoucherImageHost = null;
		public FrameLayout layoutExpired = null;

		public ImageView imgVoucherCode = null;
		public ImageView imgLoadingSpinner = null;

		private Node.Voucher voucherNode = null;
		private Node.Voucher.BarCode voucherBarCode = null;
		public DateTime voucherExpiry;

		public AutoResizeTextView txtExpiredAR = null;

		public CultureInfo cultureInfo = null;
		
		public NodeVoucherBarCodeFragment () : base ()
		{			
		}
		
		public static NodeVoucherBarCodeFragment newInstance (INode _node, string _tagName)
		{
			NodeVoucherBarCodeFragment fragment = new NodeVoucherBarCodeFragment ();
			fragment.node = _node;
			fragment.tagName = _tagName;
			return fragment;
		}
		
		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			this.activity = (ABS_Browser_Activity)_activity;
			// Brightness is raised on attach and restored only in OnDestroy.
			this.activity.IncreaseBrightness ();
		}
		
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


			if (app.LanguageSupport) {
				try {
					// The culture is built as language-locale. An unknown pair falls back to the
					// invariant culture. It is set on the current thread, so it also affects the
					// date formatting below.
					cultureInfo = new CultureInfo (app.Localisation.GetCurrentLanguage() + "-" + app.Localisation.CurrentLocale, false);
					System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
				} catch {
					cultureInfo = CultureInfo.InvariantCulture;
					System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
				}
			} else {
				cultureInfo = CultureInfo.InvariantCulture;
				System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
			}


			
			fragmentView = inflater.Inflate (Resource.Layout.browser_voucher_barcode_fragment, container, false) as LinearLayout;

			voucherNode = ((CoreApplication)activity.Application).NodeStore.NodeWithID (node.ParentID) as Node.Voucher;
			voucherBarCode = node as Node.Voucher.BarCode;

			BrowserViewHelper.CellStyle cs = new BrowserViewHelper.CellStyle (node);
			int codeSizePx = 0;
			int activityWidth = (int)activity.activityWidthPx;

			//barcodeSizedPhysically - assumption is that we have a known physical constraint
			//if present we should extract this and set our imageview to a set known physical size that never changes

			try {
				if (voucherBarCode.Tags != null && voucherBarCode.Tags.ContainsKey ("Style.Barcode.MaximumPhysicalDimension")) {
					string physicalConstraintString = voucherBarCode.Tags ["Style.Barcode.MaximumPhysicalDimension"];

					// The tag is expected to hold a number and a unit separated by one space, as
					// "1.5 in" or "30 mm". A single token throws on parts[1]. The catch below then
					// leaves codeSizePx at 0.
					string[] parts = physicalConstraintString.Split (' ');
					string value = parts [0];
					string units = parts [1];

					DisplayMetrics outMetrics = new DisplayMetrics ();
					IWindowManager windowManager = activity.WindowManager;
					windowManager.DefaultDisplay.GetMetrics (outMetrics);
					if (units == "in") {
						// Only the horizontal DPI is used, truncated to an int. With 320.5 dpi,
						// "1.5 in" gives (int)(1.5 * 320) = 480 px.
						int DPI = (int)outMetrics.Xdpi;
						// The number is read with a decimal point, whatever the thread culture set
						// above.
						codeSizePx = (int)(float.Parse (value, CultureInfo.InvariantCulture) * DPI);

					} else if (units == "mm") {
						// Pixels per millimetre come from the truncated X DPI times 0.0393 inches
						// per millimetre. With 320 dpi, that gives 12.576 px/mm, so "30 mm" gives
						// 377 px.
						float DPmm = (float)(((int)outMetrics.Xdpi) * 0.0393);
						codeSizePx = (int)(float.Parse (value, CultureInfo.InvariantCulture) * DPmm);
					}

					//trim is to screen if required
					if (codeSizePx > activityWidth) {
						codeSizePx = activityWidth;
					}

					//featured barcodes may override and ignore the style rules
					//so we need to handle this scenario until barcode rendering completely removed from cloud and put onto phone

					string[] cellPadding  = cs.strStyleCellPadding.Split (' ');
					int left = 0;
					int right = 0;
					// One or two padding values give the same left and right, both from the first
					// value. Three or more take left from the first and right from the third, so a
					// three-value string like "4 8 12" pads 4 on the left and 12 on the right.
					if (cellPadding.Count() == 2) {
						left = (int.Parse (cellPadding [0]));
						right = (int.Parse (cellPadding [0]));
					} else if(cellPadding.Count() == 1) {
						left = (int.Parse (cellPadding [0]));
						right = (int.Parse (cellPadding [0]));
					}else {
						left = (int.Parse (cellPadding [0]));
						right = (int.Parse (cellPadding [2]));
					}

					// The padding is rebuilt as "left 0 right 0", so top and bottom padding are
					// zero whenever a physical size is set.
					cs.strStyleCellPadding = left.ToString () + " 0 " + right.ToString() + " 0";
					BrowserViewHelper.SetContainerStyles (activity, cs, fragmentView, node.ID, 0);
				} else {
					//nothing present to override, perform calc and use style container settings for render default
					BrowserViewHelper.SetContainerStyles (activity, cs, fragmentView, node.ID, 0);

					Tuple<int,int,int,int> margins = BrowserViewHelper.HandsetSpacingSet (activity.activityWidthPx, 
						cs.strStyleCellMargin);
					Tuple<int,int,int,int> paddings = BrowserViewHelper.HandsetSpacingSet (activity.activityWidthPx, 
						cs.strStyleCellPadding);
					int totalHorizontalMarginSize = 0;
					int totalHorizontalPaddingSize = 0;
					if (margins != null) {
						totalHorizontalMarginSize = margins.Item1 + margins.Item3;
					}

					if (paddings != null) {
						totalHorizontalPaddingSize = paddings.Item1 + paddings.Item3;
					}

					// The width fallback is the activity width minus the left and right margin and
					// padding. With 1080 px, margins 20+20 and padding 10+10, the code gets 1020
					// px.
					codeSizePx = activityWidth - (totalHorizontalMarginSize + totalHorizontalPaddingSize);
				}
			} catch (Exception fe) {
			}

			imgVoucherCode = fragmentView.FindViewById (Resource.Id.imgVoucherCode) as ImageView;
			imgVoucherCode.LayoutParameters.Width = codeSizePx;

			layoutVoucherImageHost = fragmentView.FindViewById (Resource.Id.layoutVoucherImageHost) as RelativeLayout;
			layoutExpired = fragmentView.FindViewById (Resource.Id.layoutExpired) as FrameLayout;

			txtExpiredAR = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.txtExpiredAR);

			string strForegroundColor = string.Empty;
			if (!string.IsNullOrEmpty (activity.styleBodyForegroundColor)) {
				strForegroundColor = activity.styleBodyForegroundColor;
			}
			if (!string.IsNullOrEmpty (cs.strStyleCellForegroundColor)) {
				strForegroundColor = cs.strStyleCellForegroundColor;
			}
			if (!string.IsNullOrEmpty (strForegroundColor)) {
				Color clrFont = Utilities.GetColorFromHexString (strForegroundColor);
				txtExpiredAR.SetTextColor (clrFont);
			}


			//set
			if (activity.voucherCodeRows == null) {
				activity.voucherCodeRows = new List<Tuple<INode,View,int>> ();
			}
			// Each fragment adds its own row, in place of one an earlier view of the same node
			// added. GetVoucherCode later looks a row up by node ID, so the size stored here is
			// the size used when the barcode is redrawn.
			activity.voucherCodeRows.RemoveAll (v => v.Item1.ID == voucherBarCode.ID);
			activity.voucherCodeRows.Add (new Tuple<INode, View, int> (voucherBarCode, fragmentView, codeSizePx));


			//image
			//must pre-fill all voucher code requests in the cache
			//so that we may draw in OnActivityCreated for all of them just in case the page to page
			//swipe does not fire off right away
			if (this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none) {
				// This first bitmap is keyed by the raw logic string, not by its result.
				// RunBarCodeLogicAndRender then stores a second bitmap under the evaluated value.
				Bitmap barcodeImageBitmap = Utilities.GenerateBarCodeBitmap (voucherBarCode, voucherBarCode.Logic, codeSizePx);
				activity.BitmapCache [voucherBarCode.Logic] = barcodeImageBitmap;
				if (barcodeImageBitmap != null) {
					imgVoucherCode.SetImageBitmap (barcodeImageBitmap);
					imgVoucherCode.LayoutParameters.Width = barcodeImageBitmap.Width;
					imgVoucherCode.LayoutParameters.Height = barcodeImageBitmap.Height;
					imgVoucherCode.Invalidate ();
				}
			}

			ConfigureExpiredTextView ();


			// Only a valid voucher (active, or none off a voucher page) gets its script run. An
			// expired voucher shows the expiry panel instead.
			if (this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none) {
				RunBarCodeLogicAndRender();
			} else if (this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired) {
				ShowExpiredView();
			}

			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			return fragmentView;
		}

		private void ConfigureExpiredTextView () {
			AutoResizeTextView txtExpired = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.txtExpired);
			txtExpired.Text = app.Localisation.GetStringWithKey ("Expired").ToUpperInvariant ();
			if (voucherNode != null) {
				voucherExpiry = voucherNode.Expiry;
				
				try {
					if (app.ShowVoucherLargeExpiry) {
						//test to see if Ticket.RoundExpiryDownToTime is present and if so show the date only and not the time
						//parameter will be the timezone to round down to, say 'Pacific/Auckland'
						bool doRoundDownVariation = false;

						//test to see if we need to do this rounding down of time shenanigans because the expiry occurs on the 00:00 hour
						if (app.ShowVoucherRoundDownExpiry) {
							string roundDownValue = string.Empty;
							if (voucherNode.Tags != null) {
								foreach (KeyValuePair<string, string> tag in voucherNode.GetAllTags()) {
									// The last tag with this key wins. Only a non-empty value
									// turns on the date-only text.
									if (tag.Key == "Ticket.RoundExpiryDownToTime") {
										roundDownValue = tag.Value;
									}
								}

								if (!string.IsNullOrEmpty (roundDownValue)) {
									doRoundDownVariation = true;
								}
							}
						}

						DateTime expiryDT = voucherExpiry.ToLocalTime ();
						if (doRoundDownVariation) {
							// The displayed date moves back one day only when the round-down
							// variation applies, so an expiry at 00:00 reads as the day before.
							if (app.VoucherRoundDownToPreviousDay) {
								expiryDT = expiryDT.AddDays (-1);
							}
							txtExpiredAR.Text = app.Localisation.GetStringWithKey ("Expired") + " " + expiryDT.ToString ("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
						} else {
							txtExpiredAR.Text = app.Localisation.GetStringWithKey ("Expired") + " " + expiryDT.ToString ("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey ("At") + " " + expiryDT.ToString ("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
						}
					}
				} catch (Exception e) {
					Utilities.ConsoleLog (e);
				}
			}
		}

		public void RunBarCodeLogicAndRender () {
			if (this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none) {	
				CoreApplication app = (CoreApplication)activity.Application;
				
				string strLogic = voucherBarCode.Logic;
				
				// The completion value of the barcode script becomes the encoded text. A script
				// that fails draws no code, so the error dialog below shows.
				Bitmap barcodeImageBitmap = null;
				try {
					string strLogicResult = app.jsEngine.Execute (strLogic).GetCompletionValue ().ToString ();
				
					barcodeImageBitmap = GetVoucherCode (activity, strLogicResult, voucherBarCode.ID);
					activity.BitmapCache [strLogicResult] = barcodeImageBitmap;
				} catch (Exception e) {
					Utilities.ConsoleLog (e);
				}
				
				if (barcodeImageBitmap != null) {
					imgVoucherCode.SetImageBitmap (barcodeImageBitmap);
					imgVoucherCode.LayoutParameters.Width = barcodeImageBitmap.Width;
					imgVoucherCode.LayoutParameters.Height = barcodeImageBitmap.Height;
					imgVoucherCode.Invalidate ();
				} else {
					AlertDialog.Builder AD = new AlertDialog.Builder (activity);
					AD.SetTitle (app.Localisation.GetStringWithKey ("Sorry"));
					AD.SetMessage (app.Localisation.GetStringWithKey ("ErrorCreatingVoucherCode"));
					AD.SetPositiveButton (app.Localisation.GetStringWithKey ("OK"), delegate(object btn, DialogClickEventArgs e) {
						((AlertDialog)btn).Dismiss ();
					});       
					AD.Show ();
				}				
			}
		}
		
		public static Bitmap GetVoucherCode (ABS_Browser_Activity _activity, string code, string nodeID)
		{
			// This needs a row added by OnCreateView for the same node ID. With no row, match is
			// null and the next line throws.
			Tuple<INode, View, int> match = _activity.voucherCodeRows.FirstOrDefault (v => v.Item1.ID == nodeID);
			
			Node.Voucher.BarCode barCode = match.Item1 as Node.Voucher.BarCode;
			LinearLayout viewLayout = (LinearLayout)match.Item2;
			
			int codeSizePx = match.Item3;
			
			return Utilities.GenerateBarCodeBitmap (barCode, code, codeSizePx);
		}
		
		public override void UpdateContent (INode _node)
		{			
			this.node = _node;
			voucherNode = ((CoreApplication)activity.Application).NodeStore.NodeWithID (node.ParentID) as Node.Voucher;
			voucherBarCode = node as Node.Voucher.BarCode;
			
			FragmentViewTag tag = new FragmentViewTag (node, tagName);
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (tag);
			
			activity.RunOnUiThread (() => {
				// UpdateContent only switches to the expired view. It never re-renders the
				// barcode.
				if (this.activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired) {
					ShowExpiredView();
				}
			});
		}

		public void ShowExpiredView () {
			layoutVoucherImageHost.Visibility = ViewStates.Gone;
			layoutExpired.Visibility = ViewStates.Visible;
			voucherExpiry = voucherNode.Expiry;
			DateTime expiryDT = voucherExpiry.ToLocalTime ();
			txtExpiredAR.Text = app.Localisation.GetStringWithKey ("Expired") + " " + expiryDT.ToString ("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey ("At") + " " + expiryDT.ToString ("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
		}
		
		public override void OnDestroyView ()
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
		
		public override void OnResume ()
		{
			base.OnResume ();
		}
		
		public override void OnDestroy ()
		{
			base.OnDestroy ();
			this.activity.RestoreBrightness ();
		}
	}
}
