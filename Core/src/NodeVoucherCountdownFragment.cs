/*
 * Shows a live countdown to a voucher's expiry inside a browser cell, with an optional large line
 * giving the expiry or activation time. OnCreateView restores the node and tag name from the saved
 * bundle when needed, sets the thread culture, inflates the long or short layout, styles labels
 * and digits, and looks up the voucher as the node's parent in the store. When the voucher is
 * found it draws the countdown once and starts a one-second timer. Each tick either hops to the UI
 * thread to redraw through UpdateCountdown or, once the expiry has passed, marks the activity's
 * voucher as expired. OnPause, OnResume and OnDestroyView stop, restart and dispose that timer,
 * and if no voucher is found or setup throws, an error dialog is shown instead.
 */
using System;

using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using Android.Graphics;
using Android.App;

using Android.Views.Animations;

using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Core.Controls;

namespace Core
{
    /// <summary>
    /// Fragment holding one voucher countdown cell; node and tagName come from newInstance or,
    /// after recreation, from the bundle written by OnSaveInstanceState.
    /// </summary>
    public class NodeVoucherCountdownFragment : Browser_Base_Fragment
    {
        public CoreApplication app;

        /// <summary>
        /// Voucher found as the parent of node in the node store; null when the parent is missing
        /// or is not a Node.Voucher, in which case no timer is created.
        /// </summary>
        public Node.Voucher nodeVoucher;
        /// <summary>
        /// Copied from nodeVoucher.Expiry and compared with DateTime.UtcNow on each tick, so it is
        /// handled as a UTC instant; ToLocalTime is applied only for display.
        /// </summary>
        public DateTime voucherExpiry;

        /// <summary>
        /// Fires every 1000 ms on a thread-pool thread rather than the UI thread, so its handler
        /// posts view work through RunOnUiThread. Stays null when no voucher is found, hence the
        /// null checks in the lifecycle methods.
        /// </summary>
        public System.Timers.Timer timerCountdown;

        /// <summary>
        /// The day label and day digits exist only in the long layout; in the short layout these
        /// fields stay null, and UpdateCountdown checks tvCountdownDays before each use.
        /// </summary>
        public TextView tvCountdownDaysLabel;
        public TextView tvCountdownHoursLabel;
        public TextView tvCountdownMinutesLabel;
        public TextView tvCountdownSecondsLabel;

        public TextView tvCountdownDays;
        public TextView tvCountdownHours;
        public TextView tvCountdownMinutes;
        public TextView tvCountdownSeconds;

        public ImageView spinnerOuter;

        /// <summary>
        /// Culture chosen in OnCreateView and also installed as the current thread culture, which
        /// the expiry and activation texts are formatted with.
        /// </summary>
        public CultureInfo cultureInfo;

        /// <summary>
        /// Factory for a fresh fragment; the values set here take priority over the saved bundle,
        /// which OnCreateView reads only for those still null.
        /// </summary>
        public static NodeVoucherCountdownFragment newInstance (INode _node, string _tagName)
        {
            return new NodeVoucherCountdownFragment { 
                node = _node, 
                tagName = _tagName 
            };
        }

        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);
            // Kept as the browser activity type so OnCreateView and the timer can reach its
            // styles, voucherStatus and UpdateListFragment.
            this.activity = (ABS_Browser_Activity)_activity;
        }

        public override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            // The keys written here are the ones OnCreateView reads back when the fragment is
            // recreated without a node.
            savedInstanceState.PutString("nodeID", node.ID);
            savedInstanceState.PutString("tagName", tagName);

            // The node's JSON is saved only if it was kept as the nodeJSON tag; without it,
            // restoring relies on the store lookup alone.
            if (node.HasTags())
            {
                if (node.Tags.ContainsKey("nodeJSON"))
                {
                    savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);
                }
            }

            base.OnSaveInstanceState(savedInstanceState);

        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            app = (CoreApplication)activity.Application;

            // A fragment recreated by the system has no node, so it is restored from the saved
            // bundle. The store lookup is tried first, with the saved JSON as fallback. If the
            // parse fails, node stays null and the cell removes itself.
            if (node == null)
            {
                node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
                if (node == null)
                {
                    var nodeJSON = bundle.GetString ("nodeJSON");
                    try
                    {
                        var json = JObject.Parse(nodeJSON);
                        node = NodeFactory.GetNode (json);
                    }
                    catch
                    {
                    }
                }
            }
            // tagName is restored separately from the node, so a fragment that already has a node
            // but no tagName still takes it from the bundle.
            if (tagName == null)
            {
                tagName = bundle.GetString ("tagName");
            }
            if (node == null)
                return RemoveForMissingNode ();

            // Builds a culture name from language and locale, so language "fr" and locale "FR"
            // give "fr-FR". An unknown name throws, and every failure, like disabled language
            // support, falls back to the invariant culture.
            if (app.LanguageSupport) 
            {
                try 
                {
                    cultureInfo = new CultureInfo (app.Localisation.GetCurrentLanguage() + "-" + app.Localisation.CurrentLocale, false);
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

            // The countdown belongs to the parent voucher, not to this cell's own node; the cast
            // yields null if the parent is another node type.
            nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;

            // The short layout has no day views, so only the long layout looks them up and labels
            // them.
            if (app.ShowVoucherCountdownShort)
            {
                fragmentView = inflater.Inflate (Resource.Layout.NodeVoucherCountdown2, container, false);
            }
            else
            {
                fragmentView = inflater.Inflate (Resource.Layout.NodeVoucherCountdown, container, false);

                tvCountdownDaysLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownDaysLabel);
                tvCountdownDaysLabel.Text = app.Localisation.GetStringWithKey("Days");
                tvCountdownDays = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownDays);
            }

            spinnerOuter = fragmentView.FindViewById<ImageView> (Resource.Id.spinnerOuter);
            // The spinner turns a full circle about its own centre every 700 ms, at constant speed
            // and without end.
            var spinnerAnimation = new RotateAnimation (0.0f, 360.0f, Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f);
            spinnerAnimation.Interpolator = new LinearInterpolator ();
            spinnerAnimation.RepeatCount = Animation.Infinite;
            spinnerAnimation.Duration = 700;
            spinnerOuter.StartAnimation (spinnerAnimation);
            spinnerOuter.SetScaleType (ImageView.ScaleType.Center);
            spinnerOuter.SetAdjustViewBounds (true);

            tvCountdownHoursLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownHoursLabel);
            tvCountdownHoursLabel.Text = app.Localisation.GetStringWithKey("Hours");
            tvCountdownMinutesLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownMinutesLabel);
            tvCountdownMinutesLabel.Text = app.Localisation.GetStringWithKey("Minutes");
            tvCountdownSecondsLabel = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownSecondsLabel);
            tvCountdownSecondsLabel.Text = app.Localisation.GetStringWithKey("Seconds");

            tvCountdownHours= fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownHours);
            tvCountdownMinutes = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownMinutes);
            tvCountdownSeconds = fragmentView.FindViewById<TextView>(Resource.Id.tvCountdownSeconds);

            AutoResizeTextView arttvCountdownExpiry = fragmentView.FindViewById<AutoResizeTextView>(Resource.Id.tvCountdownExpiry);

            // Applies container styling first; the node style built here also supplies the cell
            // foreground colour used below.
            BrowserViewHelper.CellStyle nodeStyle = new BrowserViewHelper.CellStyle(node);
            BrowserViewHelper.SetContainerStyles(activity, nodeStyle, fragmentView, node.ID, 0.0f);

            // In case we have any final styles
            string customCellForegroundColor = string.Empty;
            // Foreground colour precedence: the node's own cell colour overrides the activity body
            // colour. When both are empty, the theme picks primary for Light and primaryDark
            // otherwise.
            if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
            {
                customCellForegroundColor = activity.styleBodyForegroundColor;
            }
            if (!string.IsNullOrEmpty(nodeStyle.strStyleCellForegroundColor))
            {
                customCellForegroundColor = nodeStyle.strStyleCellForegroundColor;
            }

            Color normalisedTextColor = Resources.GetColor(Resource.Color.primary);
            if (!string.IsNullOrEmpty(customCellForegroundColor))
            {
                normalisedTextColor = Utilities.GetColorFromHexString(customCellForegroundColor);
            }
            else
            {
                if (app.DefaultTheme == CoreApplication.DefaultTemplateTheme.Light)
                {
                    normalisedTextColor = Resources.GetColor(Resource.Color.primary);
                }
                else
                {
                    normalisedTextColor = Resources.GetColor(Resource.Color.primaryDark);
                }
            }

            string digitsFontName = string.Empty;
            string labelFontName = string.Empty;
            // Font names come from node tags with .ttf appended, so a tag value of Roboto-Bold
            // loads the asset Roboto-Bold.ttf. Missing or empty tags fall back to that same font
            // for both digits and labels.
            if (node.HasTags())
            {
                if (node.Tags.ContainsKey("Style.Cell.FontName"))
                {
                    digitsFontName = node.Tags["Style.Cell.FontName"] + ".ttf";
                }
                if (node.Tags.ContainsKey("Style.Cell.Subtitle.FontName"))
                {
                    labelFontName = node.Tags["Style.Cell.Subtitle.FontName"] + ".ttf";
                }
            }
            if (string.IsNullOrEmpty(digitsFontName))
            {
                digitsFontName = "Roboto-Bold.ttf";
            }
            if (string.IsNullOrEmpty(labelFontName))
            {
                labelFontName = "Roboto-Bold.ttf";
            }

            // Both typefaces are loaded from the app assets, so each name must match an asset
            // file.
            Typeface digitsFontTypeface = Typeface.CreateFromAsset(Activity.Assets, digitsFontName);
            Typeface labelFontTypeface = Typeface.CreateFromAsset(Activity.Assets, labelFontName);

            // Day views are styled only when the long layout was inflated, matching where they
            // were found.
            if (!app.ShowVoucherCountdownShort) 
            {
                tvCountdownDaysLabel.SetTextColor (normalisedTextColor);
                tvCountdownDays.SetTextColor (normalisedTextColor);

                tvCountdownDaysLabel.SetTypeface(labelFontTypeface, TypefaceStyle.Normal);
                tvCountdownDays.SetTypeface(digitsFontTypeface, TypefaceStyle.Normal);
            }

            tvCountdownHoursLabel.SetTextColor (normalisedTextColor);
            tvCountdownMinutesLabel.SetTextColor (normalisedTextColor);
            tvCountdownSecondsLabel.SetTextColor (normalisedTextColor);
            tvCountdownHours.SetTextColor (normalisedTextColor);
            tvCountdownMinutes.SetTextColor (normalisedTextColor);
            tvCountdownSeconds.SetTextColor (normalisedTextColor);

            tvCountdownHoursLabel.SetTypeface(labelFontTypeface, TypefaceStyle.Normal);
            tvCountdownMinutesLabel.SetTypeface(labelFontTypeface, TypefaceStyle.Normal);
            tvCountdownSecondsLabel.SetTypeface(labelFontTypeface, TypefaceStyle.Normal);
            tvCountdownHours.SetTypeface(digitsFontTypeface, TypefaceStyle.Normal);
            tvCountdownMinutes.SetTypeface(digitsFontTypeface, TypefaceStyle.Normal);
            tvCountdownSeconds.SetTypeface(digitsFontTypeface, TypefaceStyle.Normal);
            arttvCountdownExpiry.SetTypeface(digitsFontTypeface, TypefaceStyle.Normal);
            arttvCountdownExpiry.SetTextColor(normalisedTextColor);

            // The spinner is tinted with the same colour as the text so the whole cell matches.
            spinnerOuter.SetColorFilter(normalisedTextColor);

            // Voucher specific tasks

            try
            {
                if (nodeVoucher != null)
                {
                    voucherExpiry = nodeVoucher.Expiry;

                    // Show the expired time
                    try
                    {
                        // The large line is filled only when the app enables it; any exception
                        // here is logged and the countdown still starts.
                        if (app.ShowVoucherLargeExpiry)
                        {
                            bool roundExpiryDown = false;
                            // Rounding down is switched on only when the app allows it and the
                            // voucher carries a non-empty Ticket.RoundExpiryDownToTime tag; the
                            // tag's value is not used beyond that test.
                            if (app.ShowVoucherRoundDownExpiry)
                            {
                                string roundDownValue = string.Empty;
                                if (nodeVoucher.Tags != null)
                                {
                                    var ticketTags = nodeVoucher.GetAllTags();
                                    foreach (KeyValuePair<String, string> tag in ticketTags)
                                    {
                                        if (tag.Key == "Ticket.RoundExpiryDownToTime")
                                        {
                                            roundDownValue = tag.Value;
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(roundDownValue))
                                    {
                                        roundExpiryDown = true;
                                    }
                                }
                            }

                            // By default the line shows the expiry; when the app asks for
                            // activation time it shows when the ticket was activated instead.
                            if (!app.VoucherShowActivationTime)
                            {
                                // Expiry
                                DateTime localTime = voucherExpiry.ToLocalTime();
                                // A rounded expiry shows the date alone, and with
                                // VoucherRoundDownToPreviousDay one day earlier, so an expiry at
                                // the local midnight that starts a Tuesday is shown as the Monday.
                                if (roundExpiryDown)
                                {
                                    if (app.VoucherRoundDownToPreviousDay)
                                    {
                                        localTime = localTime.AddDays(-1);
                                    }
                                    arttvCountdownExpiry.Text = app.Localisation.GetStringWithKey("ExpiresOn") + " " + localTime.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
                                }
                                else
                                {
                                    // Without rounding, the date is followed by the localised At
                                    // word and a 24-hour time.
                                    arttvCountdownExpiry.Text = app.Localisation.GetStringWithKey("ExpiresOn") + " " + localTime.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey("At") + " " + localTime.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                                }
                            }
                            else
                            {
                                // Ticket.Activated
                                DateTime localTime = new DateTime();
                                // Activation time comes from the Activated property, then from the
                                // Ticket.Activated tag. If neither is present, localTime keeps its
                                // default value, which equals DateTime.MinValue. In that case the
                                // text is left unset while the view is still made visible.
                                if (nodeVoucher.Activated != DateTime.MinValue)
                                {
                                    localTime = nodeVoucher.Activated.ToLocalTime();
                                }
                                else
                                {
                                    if (nodeVoucher.Tags != null)
                                    {
                                        if (nodeVoucher.Tags.ContainsKey("Ticket.Activated"))
                                        {
                                            localTime = nodeVoucher.Tags["Ticket.Activated"].ToUTCDateTime().ToLocalTime();
                                        }
                                    }
                                }
                                if (localTime != DateTime.MinValue)
                                {
                                    arttvCountdownExpiry.Text = app.Localisation.GetStringWithKey("ActivatedOn") + " " + localTime.ToString("ddd d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) + " " + app.Localisation.GetStringWithKey("At") + " " + localTime.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                                }
                            }

                            arttvCountdownExpiry.Visibility = ViewStates.Visible;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utilities.ConsoleLog(ex);
                    }

                    // Show the countdown
                    UpdateCountdown ();

                    // The first draw above fills the digits at once; the timer then redraws them
                    // every second.
                    timerCountdown = new System.Timers.Timer ();
                    timerCountdown.Interval = 1000;
                    timerCountdown.Enabled = true;
                    timerCountdown.Start ();
                    // Each tick checks the expiry on the timer's thread. While time remains it
                    // redraws on the UI thread. Once the expiry has passed, it marks the
                    // activity's voucher status as expired and asks the activity to refresh its
                    // list on the UI thread, and it does so again on every later tick.
                    timerCountdown.Elapsed += (object tsender, System.Timers.ElapsedEventArgs te) => {

                        if (voucherExpiry > DateTime.UtcNow)
                        {
                            Activity.RunOnUiThread (() => {
                                UpdateCountdown ();
                            });
                        }
                        else
                        {
                            activity.voucherStatus = ABS_Browser_Activity.VoucherStatus.expired;
                            Activity.RunOnUiThread (() => {
                                activity.UpdateListFragment();
                            });
                        }

                    };
                }
                else
                {
                    // For some reason the shared node store failed to get the Node.Voucher so show an error about possible data loss
                    Utilities.ConsoleLog("NodeVoucherCountdown: nodeVoucher is null");
                    // Also shown when any step of the voucher setup throws; its OK button closes
                    // the whole activity.
                    ShowTicketRenderingError();
                }
            }
            catch (Exception ex)
            {
                Utilities.ConsoleLog("NodeVoucherCountdown: OnCreateView catch: " + ex.ToString());
                ShowTicketRenderingError();
            }
            // View.Tag takes a Java object, so the node and tag name are wrapped before being
            // attached; UpdateContent replaces this tag when the node changes.
            FragmentViewTag fragmentViewTag = new FragmentViewTag(node, tagName);
            fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (fragmentViewTag);
            return fragmentView;
        }

        /// <summary>
        /// Splits the remaining time into days, hours, minutes and seconds and writes them to the
        /// digit views. Runs on the UI thread, once from OnCreateView and then once per timer tick.
        /// </summary>
        public void UpdateCountdown()
        {
            // After expiry the countdown stays at zero. For example, 1 day 2 h 3 min 4 s left shows
            // Days=1, Hours=2, Minutes=3, Seconds=4. Hours never exceeds 23 because the whole days
            // sit in Days.
            TimeSpan ts = voucherExpiry.Subtract (DateTime.UtcNow);
            if (ts < TimeSpan.Zero)
                ts = TimeSpan.Zero;
            Utilities.ConsoleLog(ts.Days + " " + ts.Hours + " " + ts.Minutes + " " + ts.Seconds);
            // the days element tvCountdownDays doesnt exist in the short style
            // leading zero values are shown as empty

            if (ts.Days == 0)
            {
                if (tvCountdownDays != null)
                {
                    tvCountdownDays.Text = string.Empty;
                }
            }
            else
            {
                if (tvCountdownDays != null)
                {
                    tvCountdownDays.Text = ts.Days.ToString ();
                }
            }
            if (tvCountdownDays != null)
            {
                tvCountdownDays.Invalidate();
            }

            // Hours are blanked only when both days and hours are zero. So 0 days, 0 h, 5 min and
            // 7 s read empty, empty, 5, 7, while 1 day and 0 h shows Hours as 0.
            if (ts.Days == 0)
            {
                if (ts.Hours == 0)
                {
                    tvCountdownHours.Text = string.Empty;
                }
                else
                {
                    tvCountdownHours.Text = ts.Hours.ToString();
                }
            }
            else
            {
                tvCountdownHours.Text = ts.Hours.ToString();
            }

            tvCountdownHours.Invalidate();

            // Minutes follow the same rule one level down, so 0 days, 3 h and 0 min shows Minutes
            // as 0 because a larger unit is non-zero.
            if (ts.Days == 0 && ts.Hours == 0)
            {
                if (ts.Minutes == 0)
                {
                    tvCountdownMinutes.Text = string.Empty;
                }
                else
                {
                    tvCountdownMinutes.Text = ts.Minutes.ToString();
                }
            }
            else
            {
                tvCountdownMinutes.Text = ts.Minutes.ToString ();
            }

            tvCountdownMinutes.Invalidate ();
            // Seconds are always written, so after expiry this view shows 0.
            tvCountdownSeconds.Text = ts.Seconds.ToString ();
            tvCountdownSeconds.Invalidate ();
        }


        /// <summary>
        /// Swaps in a new node and re-reads its parent voucher, then refreshes the view tag;
        /// voucherExpiry and the timer keep the values set in OnCreateView.
        /// </summary>
        public override void UpdateContent (INode _node)
        {
            node = _node;
            nodeVoucher = ((CoreApplication)activity.Application).NodeStore.NodeWithID(node.ParentID) as Node.Voucher;
            FragmentViewTag fragmentViewTag = new FragmentViewTag(node, tagName);
            fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag> (fragmentViewTag);
            activity.RunOnUiThread (() => {
            });
        }

        public override void OnActivityCreated (Bundle savedInstanceState)
        {
            base.OnActivityCreated (savedInstanceState);
        }

        /// <summary>
        /// Stops and disposes the timer together with the view, so ticks end with the views they
        /// update.
        /// </summary>
        public override void OnDestroyView ()
        {
            if (timerCountdown != null)
            {
                timerCountdown.Stop ();
                timerCountdown.Dispose ();
            }

            base.OnDestroyView ();
        }

        public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu (menu, view, menuInfo);
        }

        /// <summary>
        /// Stop sets Enabled to false, which is what OnResume checks before restarting the timer;
        /// ticks therefore pause while the fragment is paused.
        /// </summary>
        public override void OnPause()
        {
            if (timerCountdown != null)
            {
                if (timerCountdown.Enabled == true)
                {
                    timerCountdown.Stop ();
                }
            }
            base.OnPause();
        }

        public override void OnResume()
        {
            if (timerCountdown != null)
            {
                if (timerCountdown.Enabled == false)
                {
                    timerCountdown.Start ();
                }
            }
            base.OnResume();
        }


        /// <summary>
        /// OK sets ResetTicketsOnResume and finishes the activity; Close only dismisses the dialog
        /// and leaves the cell as it is.
        /// </summary>
        public void ShowTicketRenderingError()
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);
            builder.SetTitle(app.Localisation.GetStringWithKey("Sorry"));
            builder.SetMessage(app.Localisation.GetStringWithKey("VoucherActivatorError"));
            builder.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), delegate(System.Object btn, DialogClickEventArgs de)
                {
                    app.ResetTicketsOnResume = true;
                    activity.Finish();
                });
            builder.SetNegativeButton(app.Localisation.GetStringWithKey("Close"), delegate(object btn, DialogClickEventArgs e) { ((Dialog)btn).Dismiss();});
            builder.Show();
            return;
        }
    }
}
