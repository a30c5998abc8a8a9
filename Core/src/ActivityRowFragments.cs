/*
 * Lays out a screen of fragment cells in rows. OnCreate reads the screen size and loads the root
 * node's direct children in sort order. PopulateRowLayouts groups them into rows by their
 * percentage width tags. OnCreate then adds one horizontal container per row to the scroll content
 * and adds one Node_Dynamic_Fragment per cell into its row's container, all in a single
 * transaction. The row keys carry each cell's node ID and pixel width, and they are the only data
 * passed from grouping to fragment creation. The remaining members serve ICoreActivity: metrics,
 * caches, and progress and session calls.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

using static Core.Utilities;

namespace Core
{
    [Activity(Label = "ActivityRowFragments")]

    public class ActivityRowFragments : Android.Support.V7.App.ActionBarActivity, ICoreActivity
    {
        /// <summary>
        /// Bitmaps keyed by string, handed out through BitmapCache so callers share one map for
        /// this activity.
        /// </summary>
        private IDictionary<string,Bitmap> _dictBitmapCache = new Dictionary<string, Bitmap>();
        /// <summary>
        /// One entry per row, in display order; the key is the row's cell spec and the value is its
        /// container view, filled by PopulateRowLayouts and read twice in OnCreate.
        /// </summary>
        public List<KeyValuePair<string,LinearLayout>> listRowLayouts = new List<KeyValuePair<string, LinearLayout>>();
        /// <summary>
        /// Stays empty unless the root node has a Style.Body.ForegroundColor tag, which is read at
        /// the end of OnCreate.
        /// </summary>
        public string styleBodyForegroundColor = string.Empty;
        private IDictionary<string,Typeface> _dictTypefaceCache = new Dictionary<string, Typeface>();
		
		public ActivityRowFragments()	{
        }
        public System.Collections.Generic.IDictionary<string,Typeface> TypefaceCache	{
            get {
                return this._dictTypefaceCache;
            }
        }
        private CoreApplication app;
        public INode nodeRoot;
        public System.Collections.Generic.IEnumerable<INode> listNodes;
        public System.Collections.Generic.IEnumerable<INode> listChildren;
        private ScrollView scrollView;
        private LinearLayout layoutHost;

        protected override void OnCreate(Bundle bundle)
        {

			// The theme is set before base.OnCreate and SetContentView so the inflated layout
			// picks it up.
			SetTheme(Resource.Style.ThemeView);
            
            //We must call the base
            base.OnCreate(bundle);
			
            //---------------------------------------
			//Do our stuff
			app = (CoreApplication)Application;
            // This must run before PopulateRowLayouts, which turns percentages into pixels from
            // activityWidthPx; without it every cell, full-width ones included, would be 0 px
            // wide.
            GetMetrics();

            //---------------------------------------
			//Get our node and set our path
			string nodeID = Intent.GetStringExtra("NodeID");

            nodeRoot = app.NodeStore.NodeWithID(nodeID);
            listNodes =  app.NodeStore.Children(nodeID);
            // Keeps only direct children of the root, ordered by SortOrder then Name, and drops
            // repeated IDs so a node gets one cell; e.g. SortOrder 2 "B", 1 "C", 1 "A" gives A, C,
            // B.
            listChildren = ((listNodes.Where(n => n.ParentID == nodeRoot.ID).OrderBy(node => node.SortOrder).ThenBy(node => node.Name)).ToList()).DistinctBy(n => n.ID);

            //--------------------------------------
			//Load our layout
            SetContentView(Resource.Layout.row_fragments);
									
            scrollView = FindViewById<ScrollView>(Resource.Id.scrollView1);
            layoutHost = FindViewById<LinearLayout>(Resource.Id.layoutContent);

            PopulateRowLayouts();
            // Containers are attached to layoutHost before the transaction below, because the
            // fragment manager finds each container by its view ID in the activity's view
            // hierarchy.
            if (listRowLayouts.Count > 0)
            {
                listRowLayouts.ForEach(rowItem =>
                    {
                        layoutHost.AddView(rowItem.Value);
                    });
            }

						

            // All cells go into one transaction; cells sharing a row are added to the same
            // horizontal container in key order, so they appear left to right. Commit schedules
            // the work, so the fragments attach later, not when Commit returns.
            Android.Support.V4.App.FragmentTransaction fragmentTransaction = SupportFragmentManager.BeginTransaction();
            listRowLayouts.ForEach(rowItem =>
                {
                    // Row keys hold "ID~pixels" entries joined by '|', as built in
                    // PopulateRowLayouts; the second field is the cell's width.
                    string[] arrCells = rowItem.Key.Split(new char[]{ '|' });
                    for (int i = 0; i < arrCells.Count(); ++i)
                    {
                        string[] arrCellFields = arrCells[i].Split(new char[] { '~' });
                        // Node IDs must not contain '|' or '~', or the splits above would yield
                        // the wrong fields.
                        INode node = NodeStore.NodeWithID(arrCellFields[0]);
                        // Full-width rows write activityWidthPx, a float set from an integer pixel
                        // count, so it prints as a whole number and parses here.
                        int width = Int32.Parse(arrCellFields[1]);
                        Node_Dynamic_Fragment fragment = Node_Dynamic_Fragment.newInstance(node, node.ID, width, false);
                        fragmentTransaction.Add(rowItem.Value.Id, fragment);                        
                    }

                });	
			fragmentTransaction.Commit();

            //set up our progress
            pd = new ProgressDialog(this);


			//Set our style and variables
			if (nodeRoot.Tags.ContainsKey("Style.Body.ForegroundColor")) {
				styleBodyForegroundColor = nodeRoot.Tags ["Style.Body.ForegroundColor"];
			}

        }


        /// <summary>
        /// Groups children into rows whose percentage widths sum to exactly 100. A node with no
        /// width tag, or tagged exactly "100%", gets a full-width row of its own. Example: widths
        /// 30%, 70% make one row; on a 1080 px screen the cells are 324 and 756 px. A row short of,
        /// or past, 100 is closed by the next node without a width or by the end of the list.
        /// </summary>
        public void PopulateRowLayouts()
        {
            // rowNumber only feeds the toast below; totalWidth is the percent sum of the pending
            // row, rowOfNodes its key so far and rowOfNodesText the names of its cells.
            int rowNumber = 0;
            int totalWidth = 0;
            string rowOfNodes = string.Empty;
            string rowOfNodesText = string.Empty;
            foreach (INode node in listChildren)
            {
                // The comparison with "100%" is exact, so a value such as "100 %" goes to the
                // parsing branch instead of the full-width one.
                if (node.Tags != null && node.Tags.ContainsKey("Style.Cell.Width") && node.Tags["Style.Cell.Width"] != "100%")
                {                    
                    int nWidth = 0;
                    string stWidth = node.Tags["Style.Cell.Width"];
                    // The last character, the percent sign, is cut off before parsing; if parsing
                    // fails, or the tag value is empty, nWidth stays 0.
                    if (stWidth.Length > 0 && Int32.TryParse(stWidth.Remove(stWidth.Length - 1), out nWidth))
                    {
                        //do nothing for now
                    }

                    // A value that parses to 100 without being exactly "100%", such as "100 %"
                    // (TryParse accepts the trailing space), passes both branches by and gets no
                    // cell at all.
                    if (nWidth != 100)
                    {
                        // A failed parse adds 0, so that node joins the pending row as a 0 px cell
                        // without moving the total. Example on 1080 px: 50%, 60%, then an untagged
                        // node; the total goes 50, 110 and never hits 100, so the untagged node
                        // first closes "A~540|B~648" as one row, then gets its own.
                        totalWidth += nWidth;
                        // Only an exact total of 100 closes a row; totals that pass 100 keep
                        // adding to the same pending row, which a node without a width, or the end
                        // of the list, closes.
                        if (totalWidth == 100)
                        {
                            //add a new row with just this one in it
                            int pixelWidth = (int)Math.Round(nWidth * (activityWidthPx / 100f), 0);
                            // The closing cell gets no trailing '|', so this key needs no trim,
                            // unlike pending rows closed further down.
                            rowOfNodes += node.ID + "~" + pixelWidth;
                            rowOfNodesText += node.Name + "|";

                            LinearLayout layout = CreateRowLayout(rowOfNodes, rowOfNodesText);
                            listRowLayouts.Add(new KeyValuePair<string, LinearLayout>(rowOfNodes, layout));

                            rowOfNodes = string.Empty;
                            rowOfNodesText = string.Empty;
                            totalWidth = 0;
                            rowNumber++;
                        }
                        else
                        {
                            int pixelWidth = (int)Math.Round(nWidth * (activityWidthPx / 100f), 0);
                            rowOfNodes += node.ID + "~" + pixelWidth + "|";
                            rowOfNodesText += node.Name + "|";

                        }
                    }

                }
                else
                {
                    // A partly filled row before this node is closed first, as a row of its own.
                    if (rowOfNodes != string.Empty)
                    {
                        // TrimEnd drops the '|' left by the last pending cell, so the fields that
                        // OnCreate splits stay well formed.
                        listRowLayouts.Add(new KeyValuePair<string, LinearLayout>(rowOfNodes.TrimEnd('|'), CreateRowLayout(rowOfNodes.TrimEnd('|'), rowOfNodesText)));
                        rowNumber++;
                    }
                    // The running total resets so the next tagged node starts a fresh row.
                    totalWidth = 0;
                    // A full-width cell takes the whole screen width in pixels.
                    rowOfNodes = node.ID + "~" + activityWidthPx;
                    rowOfNodesText = node.Name;

                    LinearLayout layout = CreateRowLayout(rowOfNodes, rowOfNodesText);
                    listRowLayouts.Add(new KeyValuePair<string, LinearLayout>(rowOfNodes, layout));

                    rowOfNodes = string.Empty;
                    rowOfNodesText = string.Empty;
                    rowNumber++;
                }
            }
            // A row still partly filled at the end of the list is closed too.
            if (rowOfNodes != string.Empty)
            {
                listRowLayouts.Add(new KeyValuePair<string, LinearLayout>(rowOfNodes.TrimEnd('|'), CreateRowLayout(rowOfNodes.TrimEnd('|'), rowOfNodesText)));
                rowNumber++;
            }

            // Called from OnCreate, which is already on the UI thread, so RunOnUiThread shows the
            // toast at once.
            RunOnUiThread(() =>
                {
                    // rowNumber counts up once per closed row.
                    Toast.MakeText(this, "row count: " + rowNumber, ToastLength.Long).Show();
                }
            );


        }

        /// <summary>
        /// Each row container gets a fresh view ID from View.GenerateViewId so the transaction in
        /// OnCreate can target it; its width fills the parent and its height wraps the cells.
        /// </summary>
        public LinearLayout CreateRowLayout(string rowID, string rowText)
        {
            LinearLayout newLayout = new LinearLayout(this);
            newLayout.Id = View.GenerateViewId();

            LinearLayout.LayoutParams param = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            newLayout.LayoutParameters = param;

            return newLayout;
        }

        /// <summary>
        /// Builds a fixed-width, full-height box that shows the node ID on a random background;
        /// Color.ParseColor throws if the string is not a colour format it accepts.
        /// </summary>
        public LinearLayout CreateChildLayout(string nodeID, int width)
        {
            LinearLayout newLayout = new LinearLayout(this);
            LinearLayout.LayoutParams param = new LinearLayout.LayoutParams(width, LinearLayout.LayoutParams.MatchParent);
            newLayout.LayoutParameters = param;

            string colorStr = Utilities.RandomHexString();
            newLayout.SetBackgroundColor(Android.Graphics.Color.ParseColor(colorStr));

            TextView tv = new TextView(this);
            tv.Text = nodeID.ToString();
            LinearLayout.LayoutParams paramTV = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
            tv.LayoutParameters = paramTV;

            newLayout.AddView(tv);
            return newLayout;
        }



        /// <summary>
        /// Reads through app, so it only works once OnCreate has set app.
        /// </summary>
        public NodeStore NodeStore
        {
            get
            {
                return app.NodeStore;
            }
        }

        public IDictionary<string,Bitmap> BitmapCache
        {
            get
            {
                return _dictBitmapCache;
            }
        }

        public bool activityCreated
        {
            get;
            set;
        }

        public bool activityRemovableItemRefreshCheckout;

        public string activityRefTrackingID
        {
            get;
            set;
        }

        public bool activityHideDividers;
        public bool activityIsPaused
        {
            get;
            set;
        }
        public void ShowToast(string title)
        {

        }
        public void ShowDialog(string title, string msg, bool finish = false)
        {

        }
        /// <summary>
        /// Fills in the title with the localised "PleaseWait" string and forwards to the two-string
        /// overload; the bool overload below does the same for the three-argument one.
        /// </summary>
        public void ShowProgress(string Message)
        {
            ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"));
        }
        public void ShowProgress(string Message, bool IsCancelable)
        {
            ShowProgress(Message, app.Localisation.GetStringWithKey("PleaseWait"), IsCancelable);
        }
        public void ShowProgress(string Message, string Title)
        {


        }
        public void ShowProgress(string Message, string Title, bool IsCancelable)
        {

        }
        public void ShowProgressWithTitle(string Message, string Title)
        {

        }
        public void HideProgress()
        {

        }
        public string GetString(int ResId)
        {
            return string.Empty;
        }
        public void FinishActivity()
        {
            this.Finish();
        }

        #region Call Backs

        /// <summary>
        /// Created in OnCreate.
        /// </summary>
        public Android.App.ProgressDialog pd;

        #endregion

        #region Metrics
		/// <summary>
		/// Pixel sizes come from the default display and density from the resources; dp values are
		/// pixels divided by density, e.g. 1080 px at density 3.0 gives 360 dp wide.
		/// </summary>
		public void GetMetrics()
        {
            //Get some metrics about the device
            Android.Views.Display display = WindowManager.DefaultDisplay;
            Android.Util.DisplayMetrics displayMetrics = new Android.Util.DisplayMetrics();
            display.GetMetrics(displayMetrics);

            activityDensity = Resources.DisplayMetrics.Density;
            activityHeightDp = displayMetrics.HeightPixels / activityDensity;
            activityHeightPx = displayMetrics.HeightPixels;
            activityWidthDp = displayMetrics.WidthPixels / activityDensity;
            activityWidthPx = displayMetrics.WidthPixels;
        }

        /// <summary>
        /// Zero until GetMetrics runs.
        /// </summary>
        public float activityWidthPx
        {
            get;
            set;
        }

        public float activityDensity
        {
            get;
            set;
        }

        public float activityWidthDp
        {
            get;
            set;        
        }

        public float activityHeightDp
        {
            get;
            set;        
        }
        
        public float activityHeightPx
        {
            get;
            set;
        }

        #endregion

        #region Session Mgmt
        public void SessionReset()
        {
            
        }

        #region Voucher Mgmt
        public void SessionResetVouchers()
        {

        }
        public void SessionExpireVouchers(string voucherIDs)
        {

        }
        #endregion

        public void ShowSessionReset(bool emptySessionResetDisplayMsg)
        {
            
        }

        public void ShowBlockingDialog(string msg)
        {

        }

        public void ShowBlockWarningDialog(string msg)
        {

        }
        public void HideBlockingDialog()
        {

        }
        public void RefreshView()
        {

        }

        #endregion
    }
}
