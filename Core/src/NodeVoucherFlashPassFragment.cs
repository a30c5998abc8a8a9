/*
 * Shows a flash pass voucher as an Android fragment. It recovers its node after the fragment is
 * recreated, sets the thread culture and inflates the pass layout. When the activity's voucher
 * status is active or none, it shows an animated banner and a watermark word produced by
 * Utilities.GenerateWatermark from the current UTC time and the pass's UpdateResolution and Seed;
 * a timer can alternate that word with the local clock. An optional Base64 photo is decoded on a
 * pool thread and opens ImageActivity when tapped. Any other status marks the activity expired and
 * shows the expiry text built by ConfigureExpiredTextView, and the lifecycle overrides stop,
 * restart and dispose the timer and recycle the photo.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Core.Controls;
using System.Timers;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Threading;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using static Core.Utilities;
using System.Text;
using System.Linq;
using Newtonsoft.Json;

// Base64
using Android.Util;

namespace Core
{
	public class NodeVoucherFlashPassFragment : Browser_Base_Fragment
	{

		public CoreApplication app;

		// View
		public Node.Voucher nodeVoucher; // If it exists
		/// <summary>
		/// The current node cast to a flash pass; it is null when the node is some other type, and
		/// OnCreateView then shows the rendering error dialog.
		/// </summary>
		public Node.Voucher.FlashPass nodeFlashPass;
		public FrameLayout frameLayoutVoucher;
		public FrameLayout layoutAnimated;
		public FrameLayout layoutExpired;
		/// <summary>
		/// True while the word is on screen; the timer callback flips it on the UI thread so that
		/// each tick shows the other text view.
		/// </summary>
		private bool wordShowing = true;
		/// <summary>
		/// Created only for a pass shown as valid with VoucherAlternateClockInterval above zero;
		/// otherwise it stays null, which OnPause, OnResume and OnDestroyView check for.
		/// </summary>
		public System.Timers.Timer timerWordTimeToggle;
		/// <summary>
		/// Copied from the parent voucher in ConfigureExpiredTextView; it keeps its default value
		/// when there is no parent voucher.
		/// </summary>
		public DateTime voucherExpiry;
		public AutoResizeTextView txtExpiredAR;

		public ImageView imgAnimatedBrowserTicket;
		/// <summary>
		/// The full-size decoded photo, kept so OnScaleUpClicked can pass it on and OnDestroyView
		/// can recycle it; it is null until decoding finishes.
		/// </summary>
		public Bitmap bitmapFromBase64;

		/// <summary>
		/// Also made the current thread culture, so the CurrentCulture formatting in
		/// ConfigureExpiredTextView uses it.
		/// </summary>
		public CultureInfo cultureInfo;

		public NodeVoucherFlashPassFragment()
		{
			
		}

		/// <summary>
		/// Keeps its default value when PassType matches none of the names mapped in OnCreateView.
		/// </summary>
		public FlashType flashType { get; set; }

		/// <summary>
		/// node and tagName set here are the values OnSaveInstanceState stores for recreation.
		/// </summary>
		public static NodeVoucherFlashPassFragment newInstance(INode _node, string _tagName)
		{
			return new NodeVoucherFlashPassFragment { node = _node, tagName = _tagName };
		}

		public override void OnAttach(Activity _activity)
		{
			base.OnAttach(_activity);
			// The host must be an ABS_Browser_Activity, or this cast throws.
			activity = (ABS_Browser_Activity)_activity;
		}

		public override void OnSaveInstanceState(Android.OS.Bundle savedInstanceState)
		{
			// Save important stuff
			savedInstanceState.PutString("nodeID", node.ID);
			savedInstanceState.PutString("tagName", tagName);
			// The node's JSON is stored only when the node carries it, so that OnCreateView can
			// rebuild a node the store no longer holds.
			if (node.HasTags() && node.Tags.ContainsKey("nodeJSON"))
			{
				savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);
			}
			base.OnSaveInstanceState(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle bundle)
		{
			// app must be set before node recovery, because recovery reads app.NodeStore.
			app = (CoreApplication)activity.Application;

			// Android is aggressive at GCing, so node is frequently null when we get here. BUT, we stored all the info we need to retrieve it...
			if (node == null)
			{
				// Recovery order: first the node store by ID, then the saved JSON; a parse failure
				// is swallowed, so node stays null and the check below removes the fragment.
				node = app.NodeStore.NodeWithID(bundle.GetString("nodeID"));
				if (node == null) // Hmm, its not in the store, let's rebuild it from JSON
				{
					string nodeJSON = bundle.GetString("nodeJSON");
					try
					{
						JObject jObject = JObject.Parse(nodeJSON);
						node = NodeFactory.GetNode(jObject);
					}
					catch
					{
					}
				}
			}
			if (tagName == null)
			{
				tagName = bundle.GetString("tagName");
			}
			// Returns RemoveForMissingNode's view instead of the pass; nothing below runs.
			if (node == null)
				return RemoveForMissingNode ();
			// Language
			if (app.LanguageSupport)
			{
				try
				{
					// The culture name joins the language and the locale with a hyphen, e.g. "en"
					// and "GB" give "en-GB"; a name .NET does not know throws, and the catch falls
					// back to the invariant culture.
					cultureInfo = new CultureInfo(app.Localisation.GetCurrentLanguage() + "-" + app.Localisation.CurrentLocale, false);
					Thread.CurrentThread.CurrentCulture = cultureInfo;
				}
				catch
				{
					cultureInfo = CultureInfo.InvariantCulture;
					Thread.CurrentThread.CurrentCulture = cultureInfo;
				}

			}
			else
			{
				cultureInfo = CultureInfo.InvariantCulture;
				Thread.CurrentThread.CurrentCulture = cultureInfo;
			}

			// Details
			nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;
			// nodeVoucher is the parent found by ParentID, or null when the parent is not a
			// voucher; ConfigureExpiredTextView needs it, so both lookups come before that call.
			nodeFlashPass = node as Node.Voucher.FlashPass;

			// SetUpView finds its views inside fragmentView, and ConfigureExpiredTextView writes
			// to txtExpiredAR found by SetUpView, so this order is required.
			fragmentView = inflater.Inflate(Resource.Layout.element_voucher_flash_pass, container, false);
			SetUpView();
			ConfigureExpiredTextView();

			if (nodeFlashPass != null)
			{

                if (!string.IsNullOrEmpty(nodeFlashPass.PassType))
                {
                    // Maps the PassType text to FlashType. An unknown name leaves flashType as it
                    // was and still renders, but none of the banner branches below then sets an
                    // image.
                    switch (nodeFlashPass.PassType)
                    {
                        case "Basic":
                            flashType = FlashType.Basic;
                            break;
                        case "TwoTone":
                            flashType = FlashType.TwoTone;
                            break;
                        case "TwoTone_Gen2":
                            flashType = FlashType.TwoTone_Gen2;
                            break;
						case "MidelixNumeric":
							flashType = FlashType.MidelixNumeric;
							break;
						case "TwoTone_Numeric":
							flashType = FlashType.TwoTone_Numeric;
							break;
						default:
                            break;
                    }

                    // Only the valid statuses, active and none, show the animated pass. Any other
                    // status is turned into expired below.
                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active
                    || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
                    {
                        
                        // Invisible rather than Gone keeps the expired layout's space in the
                        // frame.
                        layoutAnimated.Visibility = ViewStates.Visible;
                        layoutExpired.Visibility = ViewStates.Invisible;

                        // Generate the word
                        Tuple<string, string> watermarkDetails = Utilities.GenerateWatermark(activity, DateTime.UtcNow, nodeFlashPass.UpdateResolution, nodeFlashPass.Seed, flashType);
                        // Item1 is the text shown; Item2 is used as a hex colour suffix for Basic
                        // passes and as a palette name for the two-tone passes.
                        string watermarkWord = watermarkDetails.Item1;
                        string colorsString = watermarkDetails.Item2;

						AutoResizeTextView textTicketCode = fragmentView.FindViewById(Resource.Id.text_ticket_code) as AutoResizeTextView;
						AutoResizeTextView textTicketTime = fragmentView.FindViewById(Resource.Id.text_ticket_time) as AutoResizeTextView;

						// Start off with word
						textTicketCode.Text = watermarkWord;

						// Alternate between the word and the clock
						if (app.VoucherAlternateClockInterval > 0)
						{
							timerWordTimeToggle = new System.Timers.Timer();
							// The setting is in seconds and Interval is in milliseconds, e.g. 5
							// becomes 5000.
							timerWordTimeToggle.Interval = app.VoucherAlternateClockInterval * 1000;
							timerWordTimeToggle.Enabled = true;
							timerWordTimeToggle.Start();
							timerWordTimeToggle.Elapsed += (tsender, te) =>
							{
								// Elapsed runs on a pool thread, so the time is formatted there as
								// 24-hour "HH:mm" and every view change is posted to the UI
								// thread.
								DateTime now = DateTime.Now;
								string strTime = now.ToString("HH:mm", CultureInfo.CurrentCulture);
								base.Activity.RunOnUiThread(() =>
								{

									if (wordShowing)
									{
										textTicketTime.Text = strTime;
										textTicketTime.Visibility = ViewStates.Visible;
										textTicketCode.Visibility = ViewStates.Gone;
										wordShowing = false;
									}
									else
									{
										// The word captured when the view was built is shown
										// again; it is not regenerated on each tick.
										textTicketCode.Text = watermarkWord;
										textTicketTime.Visibility = ViewStates.Gone;
										textTicketCode.Visibility = ViewStates.Visible;
										wordShowing = true;
									}
									textTicketCode.RequestLayout();
									textTicketCode.Invalidate();
								});
							};
						}

						if (flashType == FlashType.Basic)
						{
							// Animated GIF
							imgAnimatedBrowserTicket = fragmentView.FindViewById(Resource.Id.img_animated_browser_ticket) as ImageView;
							imgAnimatedBrowserTicket.SetImageResource (Resource.Drawable.banner_white_animated);

							// Add some transparency
							textTicketCode.SetBackgroundColor(Utilities.GetColorFromHexString("#7F" + colorsString));
							textTicketTime.SetBackgroundColor(Utilities.GetColorFromHexString("#7F" + colorsString));
						}
						else if (flashType == FlashType.TwoTone || flashType == FlashType.TwoTone_Gen2 || flashType == FlashType.TwoTone_Numeric) {
							imgAnimatedBrowserTicket = fragmentView.FindViewById(Resource.Id.img_animated_browser_ticket) as ImageView;
							// A colour name not listed sets no image, so the drawable is not an
							// animation and starting it below does nothing.
							switch(colorsString){
							case "brownblue":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_brownblue_animated);
								break;
							case "orangegreen":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_orangegreen_animated);
								break;

							case "redgray":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_redgray_animated);
								break;

							case "yellowpurple":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_yellowpurple_animated);
								break;
							}
						}else if (flashType == FlashType.MidelixNumeric){
							imgAnimatedBrowserTicket = fragmentView.FindViewById(Resource.Id.img_animated_browser_ticket) as ImageView;
							// Unlike the two-tone passes, this type takes its palette from the app
							// setting, not from the generated colours.
							switch(app.NumericFlashPassColor){
							case "brownblue":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_brownblue_animated);
								break;
							case "orangegreen":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_orangegreen_animated);
								break;

							case "redgray":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_redgray_animated);
								break;

							case "yellowpurple":
								imgAnimatedBrowserTicket.SetImageResource(Resource.Drawable.banner_yellowpurple_animated);
								break;
							}
						}

						// Start animation explicitly
						try
						{
							if (imgAnimatedBrowserTicket != null)
							{
								// If the drawable is not an AnimationDrawable the cast throws; the
								// empty catch leaves the banner still.
								AnimationDrawable bannerAnimation = (AnimationDrawable)imgAnimatedBrowserTicket.Drawable;
								if (bannerAnimation != null)
								{
									bannerAnimation.Start ();
								}
							}
						}
						catch (Exception)
						{
						}

						// Set Fonts
							Typeface ticketTypeface = Typeface.CreateFromAsset(this.Activity.Assets,"HelveticaWorld-Regular-AZNumeric.ttf");
							textTicketCode.SetTypeface(ticketTypeface, TypefaceStyle.Bold);
							textTicketTime.SetTypeface(ticketTypeface, TypefaceStyle.Bold);

                        // Is there anything in node.Tags that matches a specific known Ticket_CustomerField ID? Ie. Photo ID
                        if (nodeFlashPass.Tags != null && nodeFlashPass.Tags.ContainsKey("Ticket_PhotoID"))
                        {
                            TouchHighlightImageButton imgPhotoID = fragmentView.FindViewById(Resource.Id.img_browser_ticket_photo_id) as TouchHighlightImageButton;
                            try
                            {
                                // Load the image scale sizes
                                int imgViewWidthPx = (int)(85f * Resources.DisplayMetrics.Density);
                                int imgViewHeightPx = (int)(93f * Resources.DisplayMetrics.Density);

                                // Decoding the Base64 JPEG on a pool thread keeps it off the UI
                                // thread; the result is posted back to imgPhotoID.
                                ThreadPool.QueueUserWorkItem(o => DecodeBase64JpgToBitmapAsync(imgPhotoID, nodeFlashPass.Tags["Ticket_PhotoID"], imgViewWidthPx, imgViewHeightPx));

                                // Set padding on View and fonts, so they all don't clash into each
                                int paddingPx = (int)(85f * Resources.DisplayMetrics.Density);

                                textTicketCode.SetPadding(paddingPx, 0, 0, 0);
                                textTicketCode.SetTextSize(ComplexUnitType.Dip, 60);
                                textTicketTime.SetPadding(paddingPx, 0, 0, 0);
                                textTicketTime.SetTextSize(ComplexUnitType.Dip, 60);

                                // Attempt to a scale up from the point where the user clicked on the voucher
								imgPhotoID.Click += OnScaleUpClicked;

                            }
                            catch (Exception)
                            {

                            }
                        }

						try
						{
							// http://developer.android.com/reference/android/view/ViewTreeObserver.OnGlobalLayoutListener.html
							if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
							{
								// gll is declared before it is assigned so the lambda can refer to
								// it and remove itself after its first run.
								GlobalLayoutListener gll = null;

								gll = new GlobalLayoutListener (() => {

									// Centres the text vertically once the frame is measured, e.g.
									// a 300 px frame and 100 px text give a 100 px top margin;
									// both text views then share the same LayoutParams object.
									int topMargin = (frameLayoutVoucher.MeasuredHeight - textTicketCode.MeasuredHeight) / 2;
									FrameLayout.LayoutParams layoutParams = (FrameLayout.LayoutParams) textTicketCode.LayoutParameters;
									layoutParams.SetMargins(layoutParams.LeftMargin,topMargin,layoutParams.RightMargin,layoutParams.BottomMargin);
									textTicketCode.LayoutParameters = layoutParams;
									textTicketTime.LayoutParameters = layoutParams;

									textTicketCode.ViewTreeObserver.RemoveGlobalOnLayoutListener (gll);

								});
								textTicketCode.ViewTreeObserver.AddOnGlobalLayoutListener (gll);
							}
						}
						catch {}
            		}
                    else
                    {
                        // The expired status is written back to the activity, so UpdateContent and
                        // other readers of voucherStatus see it.
                        activity.voucherStatus= ABS_Browser_Activity.VoucherStatus.expired;
						base.Activity.RunOnUiThread(() =>
						{

							layoutAnimated.Visibility = ViewStates.Gone;
							layoutExpired.Visibility = ViewStates.Visible;
							txtExpiredAR.Visibility = ViewStates.Visible;

						});
                    }


                }
                else
                {
                    Utilities.ConsoleLog("NodeVoucherFlashPass: nodeFlashPass.PassType is null");
                    // The error dialog is shown, but the view is still tagged and returned below.
                    ShowTicketRenderingError();
                }

			}
			else
			{
				Utilities.ConsoleLog("NodeVoucherFlashPass: nodeFlashPass is null");
				ShowTicketRenderingError();
			}

			// Tag the view
			FragmentViewTag fragmentViewTag = new FragmentViewTag(node, tagName);
			// View.Tag takes a Java object, so the tag is placed in a wrapper.
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragmentViewTag);

			// Return the view
			return fragmentView;
		}


		/// <summary>
		/// Runs from a pool work item; the whole body is inside try, so a bad string or image
		/// leaves the photo button as it is, with no error raised.
		/// </summary>
		public async void DecodeBase64JpgToBitmapAsync(TouchHighlightImageButton imgPhotoID, string encodedImage, int imgViewWidthPx, int imgViewHeightPx)
		{
			try
			{
				// Convert the string version to a byte
				byte[] decodedBytes = Android.Util.Base64.Decode(encodedImage, Base64Flags.Default);

				// BitmapFactory returns null for bytes it cannot decode, and the null check then
				// skips showing the photo.
				bitmapFromBase64 = await BitmapFactory.DecodeByteArrayAsync(decodedBytes, 0, decodedBytes.Length);
				if (bitmapFromBase64 != null)
				{
					// Only a scaled copy is shown; the full-size bitmap stays in the field for the
					// enlarged view.
					Bitmap scaledIconBitmap = Bitmap.CreateScaledBitmap(bitmapFromBase64, imgViewWidthPx, imgViewHeightPx, true);

					activity.RunOnUiThread(() =>
					{
						imgPhotoID.SetImageBitmap(scaledIconBitmap);
						imgPhotoID.SetScaleType(ImageView.ScaleType.CenterInside);
						imgPhotoID.Visibility = ViewStates.Visible;
					});
				}
			}
			catch (Exception)
			{
			}

		}

		void OnScaleUpClicked(object sender, EventArgs e)
		{

			Intent intent = new Intent(activity, typeof(ImageActivity));
			intent.PutExtra("bitmap", bitmapFromBase64);
			intent.PutExtra("activity-width-px", activity.activityWidthPx);
			
			// MakeScaleUpAnimation needs API 16; it grows the new activity out of the tapped
			// view's bounds, and older versions start it without the animation.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 16)
			{
				View view = (View)sender;
				var options = ActivityOptions.MakeScaleUpAnimation(view, 0, 0, view.Width, view.Height);
				activity.StartActivity(intent, options.ToBundle());
			}
			else
			{
				activity.StartActivity(intent);
			}
			
		}

		public void SetUpView()
		{
			// Container styling comes from the node's cell style before any child views are looked
			// up.
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle (node);
			BrowserViewHelper.SetContainerStyles (activity, cellStyle, fragmentView, node.ID);

			frameLayoutVoucher = fragmentView.FindViewById<FrameLayout> (Resource.Id.linear_voucher_wrapper);
			layoutAnimated = fragmentView.FindViewById<FrameLayout> (Resource.Id.layout_animated);
			layoutExpired = fragmentView.FindViewById<FrameLayout> (Resource.Id.layout_expired);
			txtExpiredAR = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.text_expired_ar);
			TextView txtExpired = fragmentView.FindViewById<AutoResizeTextView> (Resource.Id.text_expired);
			// The plain expired label is always the localised "Expired" in upper case.
			txtExpired.Text = app.Localisation.GetStringWithKey ("Expired").ToUpperInvariant ();

			// Foreground colour precedence: the activity body colour first, then the cell style's
			// colour replaces it; when neither is set, the layout's colour is kept.
			string strFgColor = string.Empty;
			// Node.Color has the final say on this one
			if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
			{
				strFgColor = activity.styleBodyForegroundColor;
			}
			if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
			{
				strFgColor = cellStyle.strStyleCellForegroundColor;
			}
			if (!string.IsNullOrEmpty(strFgColor))
			{
				Color fgColor = Utilities.GetColorFromHexString(strFgColor);
				txtExpiredAR.SetTextColor (fgColor);
			}

		}

		private void ConfigureExpiredTextView()
		{
			// With no parent voucher, txtExpiredAR keeps the text from the layout.
			if (nodeVoucher != null)
			{
				// Attempt to construct the node's Expiry
				voucherExpiry = nodeVoucher.Expiry;

				try
				{
					if (app.ShowVoucherLargeExpiry)
					{
						// Dates are rounded down only when the app setting is on and the voucher
						// has a non-empty "Ticket.RoundExpiryDownToTime" tag; the tag's value is
						// checked only for being empty.
						bool roundExpiryDown = false;

						if (app.ShowVoucherRoundDownExpiry)
						{
							// Once we get past the "RoundExpiryDownToTime", then use the "round down" date for the expiry date, but don't show the time
							string roundDownTime = string.Empty;
							if (nodeVoucher.Tags != null)
							{
								// The loop reads every tag, so if the key occurs more than once
								// the last match wins.
								foreach (var item in nodeVoucher.GetAllTags())
								{
									if (item.Key == "Ticket.RoundExpiryDownToTime")
									{
										roundDownTime = item.Value;
									}
								}
								if (!string.IsNullOrEmpty(roundDownTime))
								{
									roundExpiryDown = true;
								}
							}
						}

						DateTime localExpiry = voucherExpiry.ToLocalTime();

						// So we can shuffle the expiry "back" a day for some AM<>PM shows
						if (roundExpiryDown)
						{
							if (app.VoucherRoundDownToPreviousDay)
							{
								// Moves the shown date back one day, e.g. an expiry at 01:30 local
								// time on a Monday shows Sunday's date, and no time is shown.
								localExpiry = localExpiry.AddDays(-1.0);
							}
							txtExpiredAR.Text = app.Localisation.GetStringWithKey ("Expired") + " " + localExpiry.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture);
						}
						else
						{
							// EXPIRED Sun 30 Oct 2016 at 18:00
							txtExpiredAR.Text = app.Localisation.GetStringWithKey ("Expired") + " " + localExpiry.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture) + " " 
								+ app.Localisation.GetStringWithKey("At") + " " + localExpiry.ToString("HH:mm", CultureInfo.CurrentCulture);
						}


					}
				}
				catch (System.Exception e)
				{
					// A failure while formatting is logged, and the text view keeps whatever it
					// held before.
					Utilities.ConsoleLog(e);
				}
			}
		}

		public void ShowTicketRenderingError()
		{
			AlertDialog.Builder builder = new AlertDialog.Builder(activity);
			builder.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
			builder.SetMessage(app.Localisation.GetStringWithKey("VoucherActivatorError"));
			builder.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (btn, de) =>
			{
                // OK asks for the tickets to be reset on resume and closes the activity; Close
                // only dismisses the dialog and leaves this fragment in place.
                app.ResetTicketsOnResume = true;
                activity.Finish();
			});
			builder.SetNegativeButton(app.Localisation.GetStringWithKey("Close"), (btn, de) =>
			{
				((AlertDialog)btn).Dismiss();
			});
			builder.Show();
		}

		public override void OnActivityCreated(Android.OS.Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
		}

		/// <summary>
		/// When clicked away from voucher fragment
		/// </summary>
		public override void OnDestroyView()
		{
			if (timerWordTimeToggle != null)
			{
				// Stops and disposes the timer so its callback no longer touches views that are
				// being destroyed.
				timerWordTimeToggle.Stop();
				timerWordTimeToggle.Dispose();
			}
			if (bitmapFromBase64 != null)
			{
				if (!bitmapFromBase64.IsRecycled)
				{
					// Frees the decoded photo's pixel memory; the scaled copy on the button is not
					// recycled here.
					bitmapFromBase64.Recycle();
				}
			}
			base.OnDestroyView();

		}

		public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu(menu, view, menuInfo);
		}

		/// <summary>
		/// Pause the timer when backgrounded. It cycles the words
		/// </summary>
		public override void OnPause()
		{
			// Stops the clock toggle while the fragment is in the background; the toggle state in
			// wordShowing is kept.
			if (timerWordTimeToggle != null && timerWordTimeToggle.Enabled)
			{
				timerWordTimeToggle.Stop();
			}
			base.OnPause();
		}

		/// <summary>
		/// Resume the timer when foregrounded. It cycles the words
		/// </summary>
		public override void OnResume()
		{
			// Starts the timer again only if it is stopped, i.e. after OnPause.
			if (timerWordTimeToggle != null && !timerWordTimeToggle.Enabled)
			{
				timerWordTimeToggle.Start();
			}
			base.OnResume();
		}

		public override void UpdateContent(INode _node)
		{
			// Only the node, tag and expired state are updated here; the watermark word, banner
			// and timer from OnCreateView are not rebuilt.
			node = _node;
			nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;
			nodeFlashPass = node as Node.Voucher.FlashPass;

			// Tag the view
			FragmentViewTag fragmentViewTag = new FragmentViewTag(node, tagName);
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(fragmentViewTag);

			// Update the Ticket
			activity.RunOnUiThread(() =>
			{
				// SetUpView is run again so the colours from the new node's cell style are
				// applied.
				SetUpView();

				// Use the status to determine current view
				if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired)
				{
					layoutAnimated.Visibility = ViewStates.Gone;
					layoutExpired.Visibility = ViewStates.Visible;

					// Something malicious happened i.e clock tamepring
					if (nodeVoucher != null && (nodeVoucher.ForceExpired || app.VouchersTimeTampered.Contains(nodeVoucher.ID)))
					{
						txtExpiredAR.Text = app.Localisation.GetStringWithKey("ExpiredDueToClockTampering");
					}

					txtExpiredAR.Visibility = ViewStates.Visible;

				}
			});
		}

	}
}
