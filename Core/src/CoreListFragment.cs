/*
 * Builds one page of native content from the activity's root node and its children, hosting each
 * cell as a child fragment in a flow layout inside an endless scroll view. Children are filtered
 * by voucher status, tags and script results, groups and iterators are expanded into concrete
 * nodes, each node is mapped to a fragment type, and runs of partial-width cells are wrapped in
 * row fragments. The node list, fragment list, row grouping, paging breaks and collapse lists are
 * shared fields that scroll paging, UpdateViewData and RefreshIterators later diff against. The
 * footer holds pinned-bottom cells and a bucket bar refreshed on resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;

using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Locations;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;

using Android.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Card.IO;
using PushSharp.Client;

namespace Core
{
	/// <summary>
	/// Implements the scroll listener so OnScrollChanged receives scroll events from the
	/// EndlessScrollView registered in OnCreateView. The host activity must be an
	/// ABS_Browser_Activity, since OnAttach casts to it.
	/// </summary>
	public class CoreListFragment : Android.Support.V4.App.Fragment, EndlessScrollView.ScrollViewListener
	{
        /// <summary>
        /// Marks one node as a member of a collapse set. ProcessCollapseSets fills NodeID, SetID
        /// and Type. The show and hide passes find the node's fragment by NodeID and read the set's
        /// open state from the activity by SetID.
        /// </summary>
        public class CollapseItem
        {
            public string NodeID { get; set; }
            public string SetID { get; set; }
            public string Type { get; set; }
            public bool DefaultVisibility { get; set; }
            public bool InvertState { get; set; }
        }

		/// <summary>
		/// Assigned in OnCreateView, so methods that read it, including the bucket bar setup in
		/// OnActivityCreated, depend on the view having been created first.
		/// </summary>
		public CoreApplication app;

		/// <summary>
		/// Assigned in OnAttach. It supplies the root node, its children, the voucher status and
		/// the per-set collapse state that the list building reads.
		/// </summary>
		public ABS_Browser_Activity activity;
		public View listFragmentView;
        /// <summary>
        /// Completes the tag "Browser_FormImagePicker_Fragment-" + ID under which OnActivityResult
        /// looks up the picker fragment, so it has to hold the picker node's ID when an image
        /// result arrives. While it is empty, the lookup only matches a fragment tagged with the
        /// bare prefix.
        /// </summary>
        public String activeFormImagePickerFragmentID = String.Empty;

        /// <summary>
        /// Header fragments built from the root node itself (price, add-to-bucket button,
        /// description), refreshed with the current root in UpdateViewData.
        /// </summary>
        public List<Browser_Base_Fragment> listParentNodeDataViews;
        /// <summary>
        /// Flattened, display-ordered nodes the cells are built from, including group children and
        /// nodes generated by iterators. Paging, refresh diffs and collapse processing all look
        /// nodes up in it by ID.
        /// </summary>
        public List<INode> listChildNodeData;
        /// <summary>
        /// Nodes tagged Style.Cell.PinToBottom, replaced by ProcessNodesToPinToBottom on each full
        /// population.
        /// </summary>
        public List<INode> listChildNodeDataToPinToBottom;
        /// <summary>
        /// Nodes tagged Style.Cell.PinToTop, replaced by ProcessNodesToPinToTop on each full
        /// population.
        /// </summary>
        public List<INode> listChildNodeDataToPinToTop;
        /// <summary>
        /// Every cell fragment created so far, including row fragments and the members they host.
        /// Row members sit in this list but are never added to the flow layout directly.
        /// </summary>
        public List<Browser_Base_Fragment> listChildNodeDataViews;

        /// <summary>
        /// Rebuilt by ProcessCollapseSets. Nodes in this list are shown while their set's state is
        /// true, and nodes in listDefaultHiddenItems are shown while it is false, so toggling a set
        /// swaps the two groups.
        /// </summary>
        List<CollapseItem> listDefaultVisibleItems = new List<CollapseItem>();
        List<CollapseItem> listDefaultHiddenItems = new List<CollapseItem>();

        /// <summary>
        /// Only stopped and disposed in OnDestroy here; a null timer is skipped there.
        /// </summary>
        public System.Timers.Timer dtTicketCountDownTimer = null;
			
        /// <summary>
        /// Found in OnCreateView from the inflated list layout. The flow layout's ID is the
        /// container every cell fragment is added to.
        /// </summary>
        public EndlessScrollView scrollView;
		public FlowLayout flowLayoutView;
		/// <summary>
		/// The activity's pinned-to-bottom layout, shared by pinned-bottom cells and the bucket
		/// bar, so showing or hiding the bucket bar shows or hides both.
		/// </summary>
		public LinearLayout layoutFooter;
		/// <summary>
		/// Assigned only when at least one node is pinned to the top; it stays null otherwise.
		/// </summary>
		public LinearLayout layoutPinToTopRow;

		public RelativeLayout layoutBucketBar;
		public RelativeLayout layoutDisabledBucketBar;

		/// <summary>
		/// Each of the two buttons has its click handler removed in OnDestroy when it was assigned.
		/// </summary>
		public Button btnBucket;
		public Button btnBucketDisabledInfo;

        /// <summary>
        /// Replaced on every ProcessAdjacentViewsIntoRows call, so it describes only the most
        /// recent batch. FragmentIsRowChildItem checks against it right after grouping to keep row
        /// members out of the direct adds.
        /// </summary>
        public List<RowAdjacentView> listRowAdjacentViews;

        /// <summary>
        /// Running suffix for nodes generated by ProcessVoucherIterators. It starts at 1, grows by
        /// one per template copy and is not reset in this class, so copies made on a refresh get
        /// IDs different from the ones removed.
        /// </summary>
        public int vIndex = 1;
        /// <summary>
        /// Each entry pairs a paging break node's ID with its position among the children that
        /// passed the filters in PopulateListChildNodeData. Paging looks the break up again by ID
        /// in listChildNodeData rather than using that position.
        /// </summary>
        List<KeyValuePair<String, int>> listPagingBreaks = new List<KeyValuePair<String, int>>();

        /// <summary>
        /// Flow layout child count when paging last fired. Scrolling to the end pages again only
        /// after the layout has gained children beyond this count.
        /// </summary>
        public int ScrolledCurrentFlowLayoutCount;
        /// <summary>
        /// Index into listPagingBreaks of the break whose following nodes are paged in next.
        /// </summary>
        public int CurrentPageNumber;

		public CoreListFragment() : base()
		{
		}

		/// <summary>
		/// Runs before OnCreateView, so the activity reference is ready when OnCreateView reads its
		/// Application. A host of any other type makes the cast throw InvalidCastException.
		/// </summary>
		public override void OnAttach(Activity _activity)
		{
			base.OnAttach(_activity);
			this.activity = (ABS_Browser_Activity)_activity;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		/// <summary>
		/// Inflates the list layout and keeps the scroll and flow views. The content itself is
		/// added later in OnActivityCreated, once the activity has been created.
		/// </summary>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;

			listFragmentView = inflater.Inflate(Resource.Layout.Layout_Browser_List, container, false);

			scrollView = listFragmentView.FindViewById<EndlessScrollView>(Resource.Id.Layout_DetailsNode_ListView_Node_ScrollView);
			flowLayoutView = listFragmentView.FindViewById<FlowLayout>(Resource.Id.Layout_DetailsNode_ListView_Node_FlowLayout);

			// Registers this fragment so OnScrollChanged drives swipe-refresh enabling and
			// end-of-list paging.
			scrollView.setOnScrollViewListener(this);

			return listFragmentView;
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);

            // Content is built only on a fresh creation. With a saved state, the child fragment
            // manager restores the child fragments itself.
            if (savedInstanceState == null)
            {
                PopulateListsAndAddFragments();
            }

			activity.activityCreated = true;

            if (!activity.activityUpdatingDisabled)
            {
                CheckNodeCacheExpires();
            }

			// Set up persistent bucket bar if specified in bucket node
			if (!app.HideBuiltInBucketBar && activity.activityHasBucket)
			{
				SetUpBucketBar();

				// With HideBucketWhenEmpty, the footer is shown only when the root's bucket exists
				// and holds something. A bucket missing from app.Buckets hides the footer.
				if (app.HideBucketWhenEmpty)
				{
					var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);

					if (bucket != null && bucket.Count() > 0)
						ShowBucketBar();
					else
						HideBucketBar();
				}
				else
					ShowBucketBar();
			}
		}

        /// <summary>
        /// Replaces the parent, node and fragment lists with empty ones. The pin lists are not
        /// touched here because ProcessNodesToPinToTop and ProcessNodesToPinToBottom replace them.
        /// </summary>
        public void InitialiseDataLists()
        {
            this.listParentNodeDataViews = new List<Browser_Base_Fragment>();
            this.listChildNodeData = new List<INode>();
            this.listChildNodeDataViews = new List<Browser_Base_Fragment>();
        }

        /// <summary>
        /// Builds the whole page in a fixed order: header fragments, collapse state seeding, child
        /// node flattening, pin detection, fragments for the first page, row grouping, pin flags,
        /// collapse visibility, and one commit. Each step reads what the earlier ones left in the
        /// shared lists. For example, the pins must be known before the loop below flags fragments,
        /// and the rows must exist before row members are skipped.
        /// </summary>
        public void PopulateListsAndAddFragments()
        {
            this.InitialiseDataLists();

            // One transaction carries every add, show and hide, so the page appears in a single
            // commit.
            var transaction = ChildFragmentManager.BeginTransaction();

            this.listParentNodeDataViews = this.ReturnParentNodeDataViews(activity.nodeRoot);

            // Header fragments are queued before any child cell, so they come first in the flow
            // layout. Each is added under its tag name so it can be found by tag later.
            this.listParentNodeDataViews.ForEach(childFragment => transaction.Add(this.flowLayoutView.Id, childFragment, childFragment.tagName));

            // Seeds the activity's collapse state before the show and hide passes below read a
            // state for each set.
            this.ChildNodeFirstPass();
            this.PopulateListChildNodeData();
            this.ProcessNodesToPinToTop();
            this.ProcessNodesToPinToBottom();

            // ReturnChildNodeDataViews stops at the first paging break, so only the first page
            // gets fragments now. Later pages are created by PageNextNodes as the user scrolls.
            this.listChildNodeDataViews = this.ReturnChildNodeDataViews(this.listChildNodeData);

            // Row fragments are appended after the cells, and listRowAdjacentViews now names the
            // cells each row hosts.
            this.listChildNodeDataViews = this.ProcessAdjacentViewsIntoRows(this.listChildNodeDataViews);

            // Shared across all fragments in the loop. With two or more pinned nodes, only the
            // first fragment whose ID contains a pinned ID is flagged. With pins "A" and "B" and
            // fragments "A" then "B", "A" is flagged and the flag then blocks "B". With exactly
            // one pinned node, an exact ID match is needed instead.
            bool isPinnedToTop = false;
            bool isPinnedToBottom = false;

            this.listChildNodeDataViews.ForEach(childFragment =>
                {
                    // Cells hosted by a row fragment are skipped here; the row fragment added for
                    // their row shows them instead.
                    bool isRowChildItem = FragmentIsRowChildItem(this.listRowAdjacentViews, childFragment);

                    if (!isRowChildItem)
                    {
                        if (this.listChildNodeDataToPinToTop.Count > 0)
                        {
                            this.listChildNodeDataToPinToTop.ForEach(nodeToPin =>
                                {
                                    String id = childFragment.node.ID;

                                    if (this.listChildNodeDataToPinToTop.Count == 1)
                                    {
                                        if (id == nodeToPin.ID)
                                        {
                                            childFragment.isPinnedToTop = true;
                                        }
                                    }
                                    else if (id.Contains(nodeToPin.ID))
                                    {
                                        if (!isPinnedToTop)
                                        {
                                            childFragment.isPinnedToTop = true;
                                        }

                                        isPinnedToTop = true;
                                    }
                                });
                        }

                        if (this.listChildNodeDataToPinToBottom.Count > 0)
                        {
                            this.listChildNodeDataToPinToBottom.ForEach(nodeToPin =>
                                {
                                    String id = childFragment.node.ID;

                                    if (this.listChildNodeDataToPinToBottom.Count == 1)
                                    {
                                        if (id == nodeToPin.ID)
                                        {
                                            childFragment.isPinnedToBottom = true;
                                        }
                                    }
                                    else if (id.Contains(nodeToPin.ID))
                                    {
                                        if (!isPinnedToBottom)
                                        {
                                            childFragment.isPinnedToBottom = true;
                                        }

                                        isPinnedToBottom = true;
                                    }
                                });
                        }

                        // Added under the fragment's tag name, which lookups by tag, such as the
                        // one in OnActivityResult, depend on.
                        transaction.Add(this.flowLayoutView.Id, childFragment, childFragment.tagName);
                    }
                });
            
            // Classifies every flattened node, including those beyond the first page.
            this.ProcessCollapseSets(this.listChildNodeData);

            // A default-visible item is shown while its set is open and hidden while it is closed.
            // The set state comes from ChildNodeFirstPass or from earlier toggles kept on the
            // activity. For set "S" stored as false, its "child" nodes tagged DefaultState are
            // hidden and its untagged "child" nodes are shown.
            foreach (CollapseItem defaultVisibleItem in this.listDefaultVisibleItems)
            {
                var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == defaultVisibleItem.NodeID);
                // A node after a paging break has no fragment yet.
                if (frag == null)
                    continue;

                if (activity.collapseGroupState[defaultVisibleItem.SetID])
                {
                    transaction.Show(frag);
                }
                else
                {
                    transaction.Hide(frag);
                }
            }

            foreach (CollapseItem defaultHiddenItem in this.listDefaultHiddenItems)
            {
                var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == defaultHiddenItem.NodeID);
                if (frag == null)
                    continue;

                if (!activity.collapseGroupState[defaultHiddenItem.SetID])
                {
                    transaction.Show(frag);
                }
                else
                {
                    transaction.Hide(frag);
                }
            }

            // CommitAllowingStateLoss lets the commit run even after the activity has saved its
            // state. In that case the change can be lost on restore.
            transaction.CommitAllowingStateLoss();
        }

        /// <summary>
        /// Sorts tagged nodes into the two lists by collapse type. A "hybrid" node goes to the
        /// hidden list when it carries InvertState and to the visible list otherwise. A "child"
        /// node goes to the visible list when it carries DefaultState and to the hidden list
        /// otherwise. Only the tag's presence counts here, so DefaultState "0" still lands in the
        /// visible list, while ChildNodeFirstPass uses the value for the set's starting state.
        /// Nodes of any other type are left out.
        /// </summary>
        public void ProcessCollapseSets(List<INode> _listChildNodeData)
        {
            // Both lists are cleared first, so repeated calls from RefreshIterators do not build
            // up duplicates.
            this.listDefaultVisibleItems.Clear();
            this.listDefaultHiddenItems.Clear();

            foreach (INode childNode in _listChildNodeData)
            {
                if (childNode.Type == "Node.Link")
                {
                    Console.WriteLine(childNode.ID);
                }

                // Nodes without tags cannot belong to a collapse set.
                if (!childNode.HasTags())
                {
                    continue;
                }

                if (childNode.HasTag("Style.Cell.Collapse.SetID") && childNode.HasTag("Style.Cell.Collapse.Type") && childNode.HasTag("Style.Cell.Collapse.Type"))
                {
                    if (childNode.Tags["Style.Cell.Collapse.Type"] == "hybrid")
                    {
                        if (childNode.HasTag("Style.Cell.Collapse.InvertState"))
                        {
                            CollapseItem defaultHiddenItem = new CollapseItem()
                            {
                                NodeID = childNode.ID,
                                SetID = childNode.Tags["Style.Cell.Collapse.SetID"],
                                Type = childNode.Tags["Style.Cell.Collapse.Type"]
                            };

                            this.listDefaultHiddenItems.Add(defaultHiddenItem);
                        }
                        else
                        {
                            CollapseItem defaultVisibleItem = new CollapseItem()
                            {
                                NodeID = childNode.ID,
                                SetID = childNode.Tags["Style.Cell.Collapse.SetID"],
                                Type = childNode.Tags["Style.Cell.Collapse.Type"]
                            };

                            this.listDefaultVisibleItems.Add(defaultVisibleItem);
                        }
                    }
                    else if (childNode.Tags["Style.Cell.Collapse.Type"] == "child")
                    {
                        if (childNode.HasTag("Style.Cell.Collapse.DefaultState"))
                        {
                            CollapseItem defaultVisibleItem = new CollapseItem()
                            {
                                NodeID = childNode.ID,
                                SetID = childNode.Tags["Style.Cell.Collapse.SetID"],
                                Type = childNode.Tags["Style.Cell.Collapse.Type"]
                            };

                            this.listDefaultVisibleItems.Add(defaultVisibleItem);
                        }
                        else
                        {
                            CollapseItem defaultHiddenItem = new CollapseItem()
                            {
                                NodeID = childNode.ID,
                                SetID = childNode.Tags["Style.Cell.Collapse.SetID"],
                                Type = childNode.Tags["Style.Cell.Collapse.Type"]
                            };

                            this.listDefaultHiddenItems.Add(defaultHiddenItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a set: its default-visible fragments are shown and its default-hidden ones hidden,
        /// in one animated transaction. Items without a fragment, such as nodes on pages not loaded
        /// yet, are skipped. The activity's collapse state is not changed here, so a later rebuild
        /// reads whatever state the activity holds.
        /// </summary>
        public void ShowDefaultVisibleItems(String setID)
        {
            var transaction = ChildFragmentManager.BeginTransaction();

            transaction.SetCustomAnimations(Resource.Animation.trans_right_in, Resource.Animation.trans_right_out);

            foreach (CollapseItem item in this.listDefaultVisibleItems)
            {
                if (item.SetID == setID)
                {
                    var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == item.NodeID);

                    if (frag != null)
                    {
                        transaction.Show(frag);
                    }
                }
            }

            foreach (CollapseItem item in this.listDefaultHiddenItems)
            {
                if (item.SetID == setID)
                {
                    var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == item.NodeID);

                    if (frag != null)
                    {
                        transaction.Hide(frag);
                    }
                }
            }

            transaction.CommitAllowingStateLoss();
        }

        /// <summary>
        /// Closes a set, the mirror of ShowDefaultVisibleItems: default-visible fragments are
        /// hidden and default-hidden ones are shown. It uses the same animation and skips fragments
        /// that do not exist in the same way.
        /// </summary>
        public void HideDefaultVisibleItems(String setID)
        {
            var transaction = ChildFragmentManager.BeginTransaction();

            transaction.SetCustomAnimations(Resource.Animation.trans_right_in, Resource.Animation.trans_right_out);

            foreach (CollapseItem item in this.listDefaultVisibleItems)
            {
                if (item.SetID == setID)
                {
                    var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == item.NodeID);

                    if (frag != null)
                    {
                        transaction.Hide(frag);
                    }
                }
            }

            foreach (CollapseItem item in this.listDefaultHiddenItems)
            {
                if (item.SetID == setID)
                {
                    var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == item.NodeID);

                    if (frag != null)
                    {
                        transaction.Show(frag);
                    }
                }
            }

            transaction.CommitAllowingStateLoss();
        }

        /// <summary>
        /// Collects nodes that carry the Style.Cell.PinToTop tag, whatever its value. It reveals
        /// the activity's pinned-to-top layout only when there is at least one.
        /// OnMeasuredPinToTopHeight moves a cell's view into that layout.
        /// </summary>
        public void ProcessNodesToPinToTop()
        {
            this.listChildNodeDataToPinToTop = new List<INode>();

            this.listChildNodeData.ForEach(childNode => 
            {
                // Nodes without tags are skipped rather than failing on the key lookup.
                if ((childNode.Tags != null) && (childNode.Tags.ContainsKey("Style.Cell.PinToTop")))
                {
                    this.listChildNodeDataToPinToTop.Add(childNode);
                }
            });

            if (this.listChildNodeDataToPinToTop.Count > 0)
            {
                this.layoutPinToTopRow = activity.FindViewById<LinearLayout>(Resource.Id.Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToTop);
                this.layoutPinToTopRow.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Moves a pinned cell's view out of the flow layout into the pinned-to-top row and sizes
        /// that row to the given height at full width. The view is detached from its current parent
        /// first, because an Android view can have only one parent. The new layout parameters are
        /// applied on the UI thread, and the row is asked to lay out again.
        /// </summary>
        public void OnMeasuredPinToTopHeight(int height, Browser_Base_Fragment fragToPin)
        {
            try
            {
                var parent = fragToPin.fragmentView.Parent as ViewGroup;

                if (parent != null && fragToPin != null)
                {
                    parent.RemoveView(fragToPin.fragmentView);
                    this.layoutPinToTopRow.AddView(fragToPin.fragmentView);

                    activity.RunOnUiThread(() =>
                    {
                        // RelativeLayout parameters with a MatchParent width and the given height
                        // in pixels; for example, a height of 180 makes the row exactly 180 pixels
                        // tall.
                        RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, height);

                        this.layoutPinToTopRow.LayoutParameters = layoutParams;
                        this.layoutPinToTopRow.RequestLayout();
                    });
                }
            }
            catch
            {
                activity.RunOnUiThread(() =>
                    {
                        Toast.MakeText(activity, "Pinned to top height: " + height, ToastLength.Short).Show();
                    });
            }
        }

        /// <summary>
        /// Works like ProcessNodesToPinToTop but for Style.Cell.PinToBottom. The layout it reveals
        /// is the same footer the bucket bar uses, so pinned-bottom cells and the bucket bar share
        /// it.
        /// </summary>
        public void ProcessNodesToPinToBottom()
        {
            this.listChildNodeDataToPinToBottom = new List<INode>();

            this.listChildNodeData.ForEach(childNode =>
            {
                if ((childNode.Tags != null) && (childNode.Tags.ContainsKey("Style.Cell.PinToBottom")))
                {
                    this.listChildNodeDataToPinToBottom.Add(childNode);
                }
            });

            if (this.listChildNodeDataToPinToBottom.Count > 0)
            {
                this.layoutFooter = activity.FindViewById<LinearLayout>(Resource.Id.Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToBottom);

                this.layoutFooter.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Moves a pinned cell's view into the footer and sizes the footer to the given height at
        /// full width, aligned to the bottom of its RelativeLayout parent. A view with no parent is
        /// left where it is, and any exception is ignored.
        /// </summary>
        public void OnMeasuredPinToBottomHeight(int height, Browser_Base_Fragment fragToPin)
        {
            try
            {	
                var parent = fragToPin.fragmentView.Parent as ViewGroup;

                if (parent != null)
                {
                    parent.RemoveView(fragToPin.fragmentView);

                    this.layoutFooter.AddView(fragToPin.fragmentView);

                    activity.RunOnUiThread(() =>
                        {
                            RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, height);

                            layoutParams.AddRule(LayoutRules.AlignParentBottom);

                            this.layoutFooter.LayoutParameters = layoutParams;
                            this.layoutFooter.RequestLayout();
                        });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear scan of the latest row grouping for the fragment's node ID. A null grouping means
        /// no row has been built, so nothing counts as a row member.
        /// </summary>
        private static Boolean FragmentIsRowChildItem(List<RowAdjacentView> listRowAdjacentView, Browser_Base_Fragment fragment)
        {
            if (listRowAdjacentView != null)
            {
                for (int i = 0; i < listRowAdjacentView.Count; i++)
                {
                    if (listRowAdjacentView[i].NodeID == fragment.node.ID)
                    {
                        return true;
                    }
                }

                return false;
            }
            else
            {
                return false;
            }
        }
	
		public void CheckNodeCacheExpires()
		{
			if (activity.nodeRoot.CacheExpires != DateTime.MinValue)
			{
				if (DateTime.UtcNow.CompareTo(activity.nodeRoot.CacheExpires) == 1)
				{
					if (!activity.nodeRoot.ID.Contains("_"))
					{
					}
				}
			}
		}

		/// <summary>
		/// Brings the bucket bar up to date each time the page resumes. When the root's bucket is
		/// not yet known, a bucket is created from the root's Bucket.Name and Bucket.ID tags and
		/// added to app.Buckets, so the count check below always has a bucket to read.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();

            if (!this.app.HideBuiltInBucketBar && this.activity.activityHasBucket)
            {
				var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);

                if (bucket == null)
                {
                    String ID = activity.nodeRoot.Tags["Bucket.ID"];
                    String Name = activity.nodeRoot.Tags["Bucket.Name"];

                    Bucket newBucket = new Bucket(Name, ID);
                    app.Buckets.Add(newBucket);
                    bucket = newBucket;
                }

                this.RefreshBucketBar();

				if (this.app.HideBucketWhenEmpty)
				{
					if (bucket.Count() > 0)
						this.ShowBucketBar();
					else
						this.HideBucketBar();
				}
				else
					this.ShowBucketBar();
            }
		}

		public override void OnPause()
		{
			base.OnPause();
		}

		/// <summary>
		/// Stops the timer and unhooks the bucket button handlers, so the buttons, which were found
		/// through the activity, stop calling into this fragment.
		/// </summary>
		public override void OnDestroy()
		{
			base.OnDestroy();

            if (this.dtTicketCountDownTimer != null)
            {
                this.dtTicketCountDownTimer.Stop();
                this.dtTicketCountDownTimer.Dispose();
            }

			if (this.btnBucketDisabledInfo != null)
				this.btnBucketDisabledInfo.Click -= btnBucketDisabledInfo_Click;

			if (this.btnBucket != null)
				this.btnBucket.Click -= btnBucket_Click;
		}

        /// <summary>
        /// Seeds the activity's open state for each collapse set from the first child that carries
        /// the Type, SetID and DefaultState tags. Sets already in collapseGroupState are left
        /// alone, so a state changed by the user survives rebuilds. DefaultState "1" opens the set;
        /// any other value, such as "0" or "true", closes it.
        /// </summary>
        public void ChildNodeFirstPass()
        {
            foreach (INode childNode in this.activity.listChildren)
            {
                if ((childNode.Tags != null) && (childNode.Tags.ContainsKey("Style.Cell.Collapse.Type")) && (childNode.Tags.ContainsKey("Style.Cell.Collapse.SetID")) && (childNode.Tags.ContainsKey("Style.Cell.Collapse.DefaultState")) && (!this.activity.collapseGroupState.ContainsKey(childNode.Tags["Style.Cell.Collapse.SetID"])))
                {
                    bool defaultState = false;

                    if (childNode.Tags["Style.Cell.Collapse.DefaultState"] == "1")
                    {
                        defaultState = true;
                    }

                    this.activity.collapseGroupState[childNode.Tags["Style.Cell.Collapse.SetID"]] = defaultState;
                }
            }
        }

		/// <summary>
		/// Appends the visible children of the root to listChildNodeData in order; its callers
		/// clear the list first. QueryResult nodes and nodes hidden by voucher rules are dropped
		/// first, drawer nodes are never added, groups and iterators are expanded into their
		/// children or generated copies, and paging breaks are recorded along the way. At the end
		/// it records on the activity whether a flash pass node reached the list.
		/// </summary>
		public void PopulateListChildNodeData()
		{
            int index = 0;
            // A refresh records the breaks again, so earlier ones are dropped first.
            this.listPagingBreaks.Clear();

			foreach (INode childNode in this.activity.listChildren)
			{
                // Query results never appear as cells, and they are not counted in the break index
                // either.
                if (childNode is Node.QueryResult)
                {
                    continue;       
                }

                bool bHideNodeBasedOnVoucherIndicators = false;

                // The voucher hiding rules, including the script conditions, apply only on voucher
                // pages. On any other page these tags have no effect here.
                if (activity.activityIsVoucher)
                {
                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available && childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideWhenVoucherAvailable"))
                    {
                        bHideNodeBasedOnVoucherIndicators = true;      
                    }

                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active && childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideWhenVoucherActive"))
                    {
                        bHideNodeBasedOnVoucherIndicators = true;      
                    }

                    if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired && childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideWhenVoucherExpired"))
                    {
                        bHideNodeBasedOnVoucherIndicators = true;
                    }

                    // The tag holds script that the app's engine runs. The node is hidden only
                    // when the completion value's text equals "True" exactly; any other result
                    // keeps it.
                    if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideIfTrue"))
                    {
                        String jsToExecute = childNode.Tags["Style.Cell.HideIfTrue"];
                        String result = app.jsEngine.Execute(jsToExecute).GetCompletionValue().ToString();

                        if (result == "True")
                        {
                            bHideNodeBasedOnVoucherIndicators = true;
                        }
                    }

                    // Mirror of HideIfTrue: the node is hidden only when the result's text equals
                    // "False" exactly.
                    if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideIfFalse"))
                    {
                        String jsToExecute = childNode.Tags["Style.Cell.HideIfFalse"];
                        String result = app.jsEngine.Execute(jsToExecute).GetCompletionValue().ToString();

                        if (result == "False")
                        {
                            bHideNodeBasedOnVoucherIndicators = true;
                        }
                    }
                }

                // A hidden node is skipped before the paging check, so a break tag on it is not
                // recorded and the index does not advance.
                if (bHideNodeBasedOnVoucherIndicators)
                {
                    continue;
                }
						
				// Drawer nodes stay out of the list; UpdateViewData hands them to the navigation
				// drawer instead. Their paging break tag, if any, is still recorded below.
				if (!childNode.Tags.ContainsKey("Style.Page.Drawer")) 
				{
					// Parent group node IS also a child of the parent node
					if (childNode.Type == "Node.Group") 
					{
						if (childNode.CommonChildType != null) 
						{
							// Get group child nodes
							var childGroupNodes = ((CoreApplication)activity.Application).NodeStore.Children(childNode.ID).OrderBy(node => node.SortOrder).ThenBy(node => node.Name).ToList();

							bool childGroupNodeIsCollapsed = false;

							if (childNode.CommonChildType.StartsWith("Node.Media.Image"))
							{
								childGroupNodes.ForEach(childGroupNode => 
                                    {
                                        if (!childGroupNodeIsCollapsed)
                                            this.listChildNodeData.Add(childGroupNode);
                                    });
							} 
							else if (childNode.CommonChildType.StartsWith("Node.Orderable")) 
							{
                                this.listChildNodeData.Add(childNode);

								foreach (Node childGroupNode in childGroupNodes)
								{
									if (childGroupNode is Node.Orderable.Option)
									{
										if (!childGroupNodeIsCollapsed)
											this.listChildNodeData.Add(childGroupNode);
									} 
									else if (childGroupNode is Node.Orderable)
									{
										if (!childGroupNodeIsCollapsed)
											this.listChildNodeData.Add(childGroupNode);
									}
								}
							} 
							else if (childNode is Node.Data.Dictionary) 
							{
                                this.listChildNodeData.Add(childNode);
							} 
							else if (childNode is Node.Data.Dictionary.KeyValuePair) 
							{
                                this.listChildNodeData.Add(childNode);
							} 
							else 
							{
								this.listChildNodeData.Add(childNode);

								// Add parent group node children
								childGroupNodes.ForEach(childGroupNode => 
                                    {
                                        if (!childGroupNodeIsCollapsed)
                                            this.listChildNodeData.Add(childGroupNode);
                                    });
							}
						}
					} 
                    else if (childNode is Node.Voucher.Activator) 
                    {
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available)
						{
                            this.listChildNodeData.Add(childNode);
						}
					} 
                    else if (childNode is Node.Voucher.BarCode) 
                    {
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
						{
                            this.listChildNodeData.Add(childNode);
						}
					} 
                    else if (childNode is Node.Voucher.Countdown) 
                    {
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
						{
                            this.listChildNodeData.Add(childNode);
						}
					} 
                    else if (childNode is Node.Voucher.FlashPass) 
                    {
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
						{
                            this.listChildNodeData.Add(childNode);
						}
					} 
                    else if (childNode is Node.Iterator) 
                    {
						var iterator = (Node.Iterator)childNode;
						// Get iterator child nodes
						var childIteratorNodes = app.NodeStore.Children(childNode.ID).OrderBy(node => node.SortOrder).ToList();

                        switch (iterator.IteratorType)
                        {
                            case IteratorType.ActiveVouchers:
                            case IteratorType.AvailableVouchers:
                            case IteratorType.ExpiredVouchers:
                                this.listChildNodeData.AddRange(ProcessVoucherIterators(iterator, childIteratorNodes));
                                break;
                            case IteratorType.NoVouchers:
                                if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0 && app.ListExpiredVouchers.Count == 0)
                                {
                                    this.listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                                }
                                break;
                            case IteratorType.NoActiveVouchers:
                                this.listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                                break;
                            case IteratorType.NoAvailableVouchers:
                                this.listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                                break;
                            case IteratorType.NoActiveOrAvailableVouchers:
                                if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0)
                                {
                                    this.listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                                }
                                break;
                            case IteratorType.NoExpiredVouchers:
                                if (app.ListExpiredVouchers.Count == 0)
                                {
                                    this.listChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                                }
                                break;
                            case IteratorType.SecureWalletItems:
                                childIteratorNodes.ForEach(childIterator => 
                                    {
                                        PopulateIteratorsWalletItems(childIterator);
                                    });
                                break;
                            case IteratorType.NoSecureWalletItems:
                                // Cards are de-duplicated by their stored JSON text, keeping the
                                // first card of each identical group. The templates are added only
                                // when no card remains.
                                List<SecureWalletItem> walletItems = this.app.SecureWalletItemRepository.GetAllWalletItems("CreditDebitCard").GroupBy(x => x.JSON).Select(x => x.First()).ToList();

                                if (walletItems.Count == 0)
                                {
                                    childIteratorNodes.ForEach(childIterator => 
                                        {
                                            PopulateNoIteratorsWalletItems(childIterator);
                                        });
                                }
                                break;
                            case IteratorType.TicketTransferAvailable:
                                childIteratorNodes.ForEach(childIterator => 
                                    {
                                        PopulateTicketTransferAvailable(childIterator);
                                    });
                                break;
                            case IteratorType.NoTicketTransferAvailable:
                                childIteratorNodes.ForEach(childIterator => 
                                    {
                                        PopulateNoTicketTransferAvailable(childIterator);
                                    });
                                break;
                        }
					} 
                    else if (childNode is Node.FormControls.ContextItem) 
                    {
						// Don't add node to task
						// This activity is used as a callback for scanning product codes
					} 
                    else 
                    {
                        this.listChildNodeData.Add(childNode);
					}
				}

                // The break is recorded with the running index, a position among the children that
                // passed the filters. This is not a position in listChildNodeData, which can
                // differ once groups and iterators expand.
                if (childNode.Tags != null)
                {
                    if (childNode.Tags.ContainsKey("Navigation.Paging.Break"))
                    {
                        System.Console.WriteLine(childNode.Tags["Navigation.Paging.Break"]);

                        this.listPagingBreaks.Add(new KeyValuePair<String, int>(childNode.ID, index));
                    }
                }

                index++;
			}

            // Decided by the Type string of the nodes actually listed, so a flash pass removed by
            // the voucher rules does not count.
            activity.activityHasFlashPass = this.listChildNodeData.Exists(n => n.Type == "Node.Voucher.FlashPass");
		}

        /// <summary>
        /// Regenerates iterator output without rebuilding the page. Every fragment whose node
        /// carries both IteratorParentSortOrder and IteratorChildIndex is removed along with its
        /// node. The voucher iterators among the root's children are then run again, and their new
        /// nodes are appended as fresh fragments and rows. Wallet and ticket transfer iterators are
        /// not rerun here. Because vIndex keeps counting, three copies first made as "|1" to "|3"
        /// come back as "|4" to "|6".
        /// </summary>
        public void RefreshIterators()
        {
            System.Console.WriteLine(this.listChildNodeDataViews.Count);
            System.Console.WriteLine(this.listChildNodeData.Count);

            List<Browser_Base_Fragment> listIteratorsToRemove = new List<Browser_Base_Fragment>();

            this.listChildNodeDataViews.ForEach(dv =>
                {
                    if (dv.node.HasTags() && dv.node.Tags.ContainsKey("IteratorParentSortOrder") && dv.node.Tags.ContainsKey("IteratorChildIndex"))
                    {
                        listIteratorsToRemove.Add(dv);
                    }
                });

            // Removals go in their own transaction, which is committed before the new fragments
            // are built.
            var transactionRemove = ChildFragmentManager.BeginTransaction();

            listIteratorsToRemove.ForEach(frag => 
                {
                    transactionRemove.Remove(frag);
                    transactionRemove.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
                });

            transactionRemove.CommitAllowingStateLoss();

            // Fragments and nodes are dropped by ID, so both lists lose every entry that shares a
            // removed ID.
            listIteratorsToRemove.ForEach(dv => 
                {
                    if (dv != null)
                    {
                        this.listChildNodeDataViews.RemoveAll(frag => frag.node.ID == dv.node.ID);
                        this.listChildNodeData.RemoveAll(node => node.ID == dv.node.ID);
                    }
                });

            List<INode> listNewChildNodeData = new List<INode>();

            foreach (INode childNode in this.activity.listChildren)
            {
                if (childNode is Node.Iterator)
                {
                    var iterator = (Node.Iterator)childNode;
                    // Get iterator child nodes
                    var childIteratorNodes = app.NodeStore.Children(childNode.ID).OrderBy(node => node.SortOrder).ToList();

                    switch (iterator.IteratorType)
                    {
                        case IteratorType.ActiveVouchers:
                        case IteratorType.AvailableVouchers:
                        case IteratorType.ExpiredVouchers:
                            listNewChildNodeData.AddRange(ProcessVoucherIterators(iterator, childIteratorNodes));
                            break;
                        case IteratorType.NoVouchers:
                            if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0 && app.ListExpiredVouchers.Count == 0)
                            {
                                listNewChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                            }
                            break;
                        case IteratorType.NoActiveVouchers:
                            listNewChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                            break;
                        case IteratorType.NoAvailableVouchers:
                            listNewChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                            break;
                        case IteratorType.NoActiveOrAvailableVouchers:
                            if (app.ListActiveVouchers.Count == 0 && app.ListAvailableVouchers.Count == 0)
                            {
                                listNewChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                            }
                            break;
                        case IteratorType.NoExpiredVouchers:
                            if (app.ListExpiredVouchers.Count == 0)
                            {
                                listNewChildNodeData.AddRange(ProcessNoIteratorsVouchers(iterator, childIteratorNodes));
                            }
                            break;
                    }
                }
            }

            // Appended at the end, so regenerated nodes follow the rest of the list wherever their
            // iterator sits.
            this.listChildNodeData.AddRange(listNewChildNodeData);

            List<Browser_Base_Fragment> childFragments = this.ReturnChildNodeDataViews(listNewChildNodeData);

            // Rows are grouped within the new batch only, and listRowAdjacentViews is replaced
            // with that batch's grouping.
            childFragments = this.ProcessAdjacentViewsIntoRows(childFragments);

            this.listChildNodeDataViews.AddRange(childFragments);

            var transactionAdd = ChildFragmentManager.BeginTransaction();

            childFragments.ForEach(frag => 
                {
                    bool isRowChildItem = FragmentIsRowChildItem(this.listRowAdjacentViews, frag);

                    if (!isRowChildItem)
                    {
                        transactionAdd.Add(this.flowLayoutView.Id, frag, frag.tagName);
                        transactionAdd.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
                    }
                });

            // Collapse sets are rebuilt over the whole list so the new fragments pick up their
            // iterator's set. ChildNodeFirstPass is not run here, so each set's state comes from
            // what the activity already stores.
            this.ProcessCollapseSets(this.listChildNodeData);

            foreach (CollapseItem defaultVisibleItem in this.listDefaultVisibleItems)
            {
                var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == defaultVisibleItem.NodeID);
                // A node after a paging break has no fragment yet.
                if (frag == null)
                    continue;

                if (activity.collapseGroupState[defaultVisibleItem.SetID])
                {
                    transactionAdd.Show(frag);
                }
                else
                {
                    transactionAdd.Hide(frag);
                }
            }

            foreach (CollapseItem defaultHiddenItem in this.listDefaultHiddenItems)
            {
                var frag = this.listChildNodeDataViews.FirstOrDefault(f => f.node.ID == defaultHiddenItem.NodeID);
                if (frag == null)
                    continue;

                if (!activity.collapseGroupState[defaultHiddenItem.SetID])
                {
                    transactionAdd.Show(frag);
                }
                else
                {
                    transactionAdd.Hide(frag);
                }
            }

            transactionAdd.CommitAllowingStateLoss();
        }

        /// <summary>
        /// Turns one voucher iterator into concrete nodes. For each voucher of the iterator's
        /// state, a "voucher" object is defined in the script engine, and every template child is
        /// copied, given an iterator ID and tagged with the voucher's JSON. The script runs before
        /// that voucher's copies are made, so the engine holds that voucher while they are created.
        /// The method also flags the activity as having iterated nodes to refresh.
        /// </summary>
        public List<INode> ProcessVoucherIterators(Node.Iterator iterator, List<INode> listChildTemplateContent)
        {
            List<INode> listIteratedVouchers = new List<INode>();

            activity.activityHasIteratedNodesToRefresh = true;

            String status = String.Empty;
            String jsCode = String.Empty;

            var nodeStore = ((CoreApplication)activity.Application).NodeStore;
            var collectionTickets = nodeStore.Tickets();
            // The app's voucher lists are rebuilt from the node store's tickets before they are
            // read, so the lists used below reflect the current store.
            Voucher.PopulateVoucherDataLists(collectionTickets, nodeStore, this.app);

            switch (iterator.IteratorType)
            {
                case IteratorType.ActiveVouchers:

                    status = "active";

                    int maxIteratedActiveVouchers = 0;
                    bool maxActiveVouchersIsSet = false;

                    // Iteration.MaxCount caps how many vouchers are used. A value that does not
                    // parse means no cap, "0" yields no vouchers, and a negative number never
                    // matches the index, so it caps nothing. With "2", five active vouchers and
                    // three templates, six nodes come out.
                    if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount"))
                    {
                        if (Int32.TryParse(iterator.Tags["Iteration.MaxCount"], out maxIteratedActiveVouchers))
                        {
                            maxActiveVouchersIsSet = true;
                        }
                    }

                    int indexActiveVoucher = 0;

                    foreach (Node.Voucher voucher in app.ListActiveVouchers)
                    {
                        if (maxActiveVouchersIsSet && indexActiveVoucher == maxIteratedActiveVouchers)
                        {
                            break;
                        }

                        DateTime voucherExpiryLocalTime = voucher.Expiry.ToLocalTime();
                        DateTime voucherActivatedLocalTime = voucher.Activated.ToLocalTime();
                        DateTime voucherTimeStampLocalTime = voucher.TimeStamp.ToLocalTime();

                        // Name and ID go through JsonConvert.ToString, which quotes and escapes
                        // them as string literals. The node itself is embedded as compact JSON,
                        // which the script reads as an object literal.
                        jsCode = "var voucher = { ";
                        jsCode += "node : " + voucher.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";
                        jsCode += "name : " + JsonConvert.ToString(voucher.Name) + ", ";
                        jsCode += "id : " + JsonConvert.ToString(voucher.ID) + ", ";
                        jsCode += "state : \"" + status + "\", ";
                        // Each date is passed as the milliseconds from 1 January 1970 to the
                        // voucher's local-time value and used as the argument of new Date.
                        jsCode += "expiry : new Date(" + voucherExpiryLocalTime.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
                        jsCode += "activated : new Date(" + voucherActivatedLocalTime.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
                        jsCode += "purchased : new Date(" + voucherTimeStampLocalTime.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
                        jsCode += "lifetime : " + voucher.Lifetime;
                        jsCode += " }";

                        app.jsEngine.Execute(jsCode);

                        listChildTemplateContent.ForEach(templateNode => 
                            {
                                var formattedChildTemplateNode = Utilities.CopyWithExecutableProperties(this.app, templateNode);

                                formattedChildTemplateNode = this.FormatIteratorGeneratedNode(iterator, formattedChildTemplateNode, vIndex);

                                // Every copy of every template made for this voucher carries the
                                // voucher's full JSON in the nodeJSON tag.
                                formattedChildTemplateNode.Tags["nodeJSON"] = voucher.ToJsonObject().ToString();

                                listIteratedVouchers.Add(formattedChildTemplateNode);

                                // vIndex advances per copy, not per voucher, so two templates over
                                // two vouchers use four consecutive suffixes.
                                vIndex++;
                            });

                        indexActiveVoucher++;
                    }
                    break;
                case IteratorType.AvailableVouchers:
                    status = "available";

                    int maxIteratedAvailableVouchers = 0;
                    bool maxAvailableVouchersIsSet = false;

                    if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount"))
                    {
                        if (Int32.TryParse(iterator.Tags["Iteration.MaxCount"], out maxIteratedAvailableVouchers))
                        {
                            maxAvailableVouchersIsSet = true;
                        }
                    }

                    int indexAvailableVouchers = 0;

                    foreach (Node.Voucher voucher in app.ListAvailableVouchers)
                    {
                        if (maxAvailableVouchersIsSet && indexAvailableVouchers == maxIteratedAvailableVouchers)
                        {
                            break;
                        }

                        // A new DateTime equals DateTime.MinValue, so the timeout key is left out
                        // of the script object unless a timeout tag is set. When both spellings
                        // are present, Ticket_Timeout wins because it is read second. A value that
                        // DateTime.Parse cannot read throws out of this method.
                        DateTime voucherTimeoutLocalTime = new DateTime();

                        DateTime voucherTimeStampLocalTime = voucher.TimeStamp.ToLocalTime();

                        if (voucher.Tags != null && !String.IsNullOrEmpty(voucher.GetTag("Ticket.Timeout")))
                        {
                            voucherTimeoutLocalTime = DateTime.Parse(voucher.Tags["Ticket.Timeout"]).ToLocalTime();    
                        }

                        if (voucher.Tags != null && !String.IsNullOrEmpty(voucher.GetTag("Ticket_Timeout")))
                        {
                            voucherTimeoutLocalTime = DateTime.Parse(voucher.Tags["Ticket_Timeout"]).ToLocalTime(); 
                        }

                        jsCode = "var voucher = { ";
                        jsCode += "node : " + voucher.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";
                        jsCode += "name : " + JsonConvert.ToString(voucher.Name) + ", ";
                        jsCode += "id : " + JsonConvert.ToString(voucher.ID) + ", ";
                        jsCode += "state : \"" + status + "\", ";
                        if (voucherTimeoutLocalTime != DateTime.MinValue)
                        {
                            jsCode += "timeout : new Date(" + voucherTimeoutLocalTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds + "), ";      
                        }
                        jsCode += "purchased : new Date(" + voucherTimeStampLocalTime.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
                        jsCode += "lifetime : " + voucher.Lifetime;
                        jsCode += " }";

                        app.jsEngine.Execute(jsCode);

                        listChildTemplateContent.ForEach(templateNode => 
                            {
                                var formattedChildTemplateNode = Utilities.CopyWithExecutableProperties(this.app, templateNode);

                                formattedChildTemplateNode = this.FormatIteratorGeneratedNode(iterator, formattedChildTemplateNode, vIndex);

                                formattedChildTemplateNode.Tags["nodeJSON"] = voucher.ToJsonObject().ToString();

                                listIteratedVouchers.Add(formattedChildTemplateNode);

                                vIndex++;
                            });

                        indexAvailableVouchers++;
                    }
                    break;
                // Expired vouchers carry expiry and activation dates but no purchase time.
                case IteratorType.ExpiredVouchers:
                    status = "expired";

                    int maxIteratedExpiredVouchers = 0;
                    bool maxExpiredVouchersIsSet = false;

                    if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount"))
                    {
                        if (Int32.TryParse(iterator.Tags["Iteration.MaxCount"], out maxIteratedExpiredVouchers))
                        {
                            maxExpiredVouchersIsSet = true;
                        }
                    }

                    int indexExpiredVoucher = 0;

                    foreach (Node.Voucher voucher in app.ListExpiredVouchers)
                    {
                        if (maxExpiredVouchersIsSet && indexExpiredVoucher == maxIteratedExpiredVouchers)
                        {
                            break;
                        }

                        DateTime voucherExpiryLocalTime = voucher.Expiry.ToLocalTime();
                        DateTime voucherActivatedLocalTime = voucher.Activated.ToLocalTime();

                        jsCode = "var voucher = { ";
                        jsCode += "node : " + voucher.ToSafeJSONObject().ToString(Newtonsoft.Json.Formatting.None) + ", ";
                        jsCode += "name : " + JsonConvert.ToString(voucher.Name) + ", ";
                        jsCode += "id : " + JsonConvert.ToString(voucher.ID) + ", ";
                        jsCode += "state : \"" + status + "\", ";
                        jsCode += "expiry : new Date(" + voucherExpiryLocalTime.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
                        jsCode += "activated : new Date(" + voucherActivatedLocalTime.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds + "), ";
                        jsCode += "lifetime : " + voucher.Lifetime;
                        jsCode += " }";

                        app.jsEngine.Execute(jsCode);

                        listChildTemplateContent.ForEach(templateNode =>
                            {
                                var formattedChildTemplateNode = Utilities.CopyWithExecutableProperties(this.app, templateNode);

                                formattedChildTemplateNode = this.FormatIteratorGeneratedNode(iterator, formattedChildTemplateNode, vIndex);

                                formattedChildTemplateNode.Tags["nodeJSON"] = voucher.ToJsonObject().ToString();

                                listIteratedVouchers.Add(formattedChildTemplateNode);

                                vIndex++;
                            });

                        indexExpiredVoucher++;
                    }
                    break;
            }

            return listIteratedVouchers;
        }

        /// <summary>
        /// Produces the placeholder nodes for the iterator types that stand in for missing
        /// vouchers, numbering them from 1 with a local counter rather than vIndex. For
        /// NoActiveVouchers and NoAvailableVouchers it checks the matching list itself. An empty
        /// list gives the first template. A list longer than a parsed Iteration.MaxCount gives the
        /// second template, when there is one. Any other case gives nothing. The remaining types
        /// format every template in order.
        /// </summary>
        private List<INode> ProcessNoIteratorsVouchers(Node.Iterator iterator, List<INode> listChildTemplateContent)
        {
            var listIteratedVouchers = new List<INode>();

            activity.activityHasIteratedNodesToRefresh = true;

            int index = 1;

            if (iterator.IteratorType == IteratorType.NoActiveVouchers)
            {
                int templateIndex = 0;

                if (app.ListActiveVouchers.Count > 0)
                {
                    int max = 0;
                    bool maxIsSet = false;

                    if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount"))
                    {
                        if (Int32.TryParse(iterator.Tags["Iteration.MaxCount"], out max))
                        {
                            maxIsSet = true;
                        }
                    }

                    // Example: MaxCount "3" with five active vouchers and two templates selects
                    // the second template with the suffix "|1". With three active vouchers, or
                    // with no MaxCount, nothing is returned.
                    if (maxIsSet)
                    {
                        if (app.ListActiveVouchers.Count > max)
                        {
                            if (listChildTemplateContent.Count > 1)
                            {
                                templateIndex = 1;
                            }
                            else
                            {
                                return listIteratedVouchers;
                            }
                        }
                        else
                        {
                            return listIteratedVouchers;
                        }
                    }
                    else
                    {
                        return listIteratedVouchers;
                    }
                }

                // When the voucher list is empty, at least one template child is required, since
                // index 0 is read directly.
                var formattedChildTemplateNode = this.FormatIteratorGeneratedNode(iterator, listChildTemplateContent[templateIndex], index);

                listIteratedVouchers.Add(formattedChildTemplateNode);

                index++;

                return listIteratedVouchers;
            }

            if (iterator.IteratorType == IteratorType.NoAvailableVouchers)
            {
                int templateIndex = 0;

                if (app.ListAvailableVouchers.Count > 0)
                {
                    int max = 0;
                    bool maxIsSet = false;

                    if (iterator.HasTags() && iterator.Tags.ContainsKey("Iteration.MaxCount"))
                    {
                        if (Int32.TryParse(iterator.Tags["Iteration.MaxCount"], out max))
                        {
                            maxIsSet = true;
                        }
                    }

                    if (maxIsSet)
                    {
                        if (app.ListAvailableVouchers.Count > max)
                        {
                            if (listChildTemplateContent.Count > 1)
                            {
                                templateIndex = 1;
                            }
                            else
                            {
                                return listIteratedVouchers;
                            }
                        }
                        else
                        {
                            return listIteratedVouchers;
                        }
                    }
                    else
                    {
                        return listIteratedVouchers;
                    }
                }

                var formattedChildTemplateNode = this.FormatIteratorGeneratedNode(iterator, listChildTemplateContent[templateIndex], index);

                listIteratedVouchers.Add(formattedChildTemplateNode);

                index++;

                return listIteratedVouchers;
            }

            // For NoVouchers, NoActiveOrAvailableVouchers and NoExpiredVouchers, the caller has
            // already checked the voucher lists, so every template is output with the suffixes
            // "|1", "|2" and so on.
            listChildTemplateContent.ForEach(templateNode =>
                {
                    var formattedChildTemplateNode = this.FormatIteratorGeneratedNode(iterator, templateNode, index);

                    listIteratedVouchers.Add(formattedChildTemplateNode);

                    index++;
                });

            return listIteratedVouchers;
        }

        /// <summary>
        /// Generates one copy of a wallet iterator's template child per stored card. For each card,
        /// a script "item" object is defined from the card's row ID, name, expiry and raw JSON
        /// before the copy is made. The copy is then queued for saving in the node store and added
        /// straight to listChildNodeData. The card JSON must have an "expires" value that
        /// DateTime.Parse can read; otherwise the exception leaves the loop and the remaining cards
        /// get no copy.
        /// </summary>
        private void PopulateIteratorsWalletItems(INode childIterator)
        {
            var nodeStore = ((CoreApplication)activity.Application).NodeStore;

            int index = 0;
            // The sort order of the template's parent, the iterator, is written onto each card
            // copy as ParentGroupSortOrder.
            String iteratorSortOrder = nodeStore.NodeWithID(childIterator.ParentID).SortOrder.ToString();

            List<SecureWalletItem> walletItems = this.app.SecureWalletItemRepository.GetAllWalletItems("CreditDebitCard").GroupBy(x => x.JSON).Select(x => x.First()).ToList();

            walletItems.ForEach(walletItem => 
                {
                    String walletItemID = walletItem.rowID.ToString();
                    String walletItemName = walletItem.Name;

                    JObject walletItemDataObject = JObject.Parse(walletItem.JSON);
                    JToken walletItemExpires = walletItemDataObject["expires"];

                    DateTime walletItemExpiresTime = DateTime.Parse(walletItemExpires.ToString());
                    double walletItemExpiresTimeTotalMilliseconds = walletItemExpiresTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

                    String walletItemJSON = walletItem.JSON;

                    String jsCode = "var item = { ";
                    jsCode += "id : \"" + walletItemID + "\", ";
                    jsCode += "name : " + JsonConvert.ToString(walletItemName) + ", ";
                    // Expiry is passed as a quoted string of milliseconds since the Unix epoch,
                    // not as a Date.
                    jsCode += "expiry : \"" + walletItemExpiresTimeTotalMilliseconds.ToString() + "\", ";
                    jsCode += "data : " + walletItemJSON;
                    jsCode += " };";

                    app.jsEngine.Execute(jsCode);

                    // The copy is made after the script runs, so the engine's item holds this card
                    // while the copy is made.
                    var nodeFromJSON = Utilities.CopyWithExecutableProperties(this.app, childIterator);

                    // Copies get IDs suffixed "_0", "_1" and so on in wallet order, and have no
                    // parent so they render at page level, in the place of their iterator.
                    nodeFromJSON.ID = nodeFromJSON.ID + "_" + index;
                    nodeFromJSON.Tags["ParentGroupSortOrder"] = iteratorSortOrder;
                    nodeFromJSON.ParentID = String.Empty;

                    // The store write is started and not awaited, and the copy is put in the list
                    // at once. Because the lambda is async and this Task constructor takes an
                    // Action, the task itself completes at the first await rather than when the
                    // store call finishes.
                    Task task = new Task(async () => 
                        {
                            await nodeStore.Add(nodeFromJSON);
                        });

                    task.Start();

                    this.listChildNodeData.Add(nodeFromJSON);

                    index++;
                });
        }

        /// <summary>
        /// The template is added as it is, with its own ID and parent; the caller does this only
        /// when no wallet cards exist.
        /// </summary>
        private void PopulateNoIteratorsWalletItems(INode childIterator)
        {
            this.listChildNodeData.Add(childIterator);
        }

        /// <summary>
        /// The template shows only when semi-automated ticket unlock is on, but the page is marked
        /// as having iterated nodes to refresh either way.
        /// </summary>
        private void PopulateTicketTransferAvailable(INode childIterator)
        {
            if (this.app.ShowSemiAutomatedTicketUnlock)
            {
                this.listChildNodeData.Add(childIterator);
            }

            activity.activityHasIteratedNodesToRefresh = true;
        }

        private void PopulateNoTicketTransferAvailable(INode childIterator)
        {
            this.listChildNodeData.Add(childIterator);
        }

        /// <summary>
        /// Turns a template node into a top-level generated node. Its ID gets "|" and the index
        /// appended, so "promo" with index 3 becomes "promo|3". Its parent and ancestors are
        /// cleared so it is listed at page level. It is tagged with the iterator's sort order and
        /// the index; RefreshIterators removes nodes by those two tags, and row grouping reads
        /// them. The iterator's collapse tags are copied so the generated cells join its collapse
        /// set. The node's Tags must already exist, since values are assigned into it.
        /// </summary>
        private INode FormatIteratorGeneratedNode(Node.Iterator iterator, INode outputNode, int index)
        {
            outputNode.ID = outputNode.ID + "|" + index.ToString();
            outputNode.ParentID = String.Empty;
            outputNode.AncestorIDs.Clear();

            outputNode.Tags["IteratorParentSortOrder"] = iterator.SortOrder.ToString();
            outputNode.Tags["IteratorChildIndex"] = index.ToString();

            if (iterator.HasTag("Style.Cell.Collapse.SetID"))
            {
                outputNode.Tags["Style.Cell.Collapse.SetID"] = iterator.Tags["Style.Cell.Collapse.SetID"];
            }

            if (iterator.HasTag("Style.Cell.Collapse.Type"))
            {
                outputNode.Tags["Style.Cell.Collapse.Type"] = iterator.Tags["Style.Cell.Collapse.Type"];
            }

            if (iterator.HasTag("Style.Cell.Collapse.DefaultState"))
            {
                outputNode.Tags["Style.Cell.Collapse.DefaultState"] = iterator.Tags["Style.Cell.Collapse.DefaultState"];
            }

            return outputNode;
        }

        /// <summary>
        /// Builds the header fragments for the root. An orderable root without
        /// Style.Page.RenderFullContent gets a price label and an add-to-bucket button. Any root
        /// with a description gets a description label after them. Tag names end with the root's
        /// ID, and a null root gives an empty list.
        /// </summary>
        public List<Browser_Base_Fragment> ReturnParentNodeDataViews(INode _parent)
        {
            List<Browser_Base_Fragment> listParentNodeDataViews = new List<Browser_Base_Fragment>();

            if (_parent != null)
            {
                if (_parent is Node.Orderable)
                {
                    bool renderFullContent = false;

                    if (_parent.Tags != null && _parent.Tags.ContainsKey("Style.Page.RenderFullContent"))
                    {
                        renderFullContent = true;
                    }

                    if (renderFullContent == false)
                    {
                        String priceLabelTagName = "Browser_Label_Fragment_Parent_Price-" + _parent.ID;
                        Browser_Label_Fragment priceLabelFragment = Browser_Label_Fragment.newInstance(_parent, priceLabelTagName);

                        listParentNodeDataViews.Add(priceLabelFragment);

                        String addToBucketTagName = "Browser_AddToBucketButton_Fragment-" + _parent.ID;
                        Browser_AddToBucketButton_Fragment addToBucketFragment = Browser_AddToBucketButton_Fragment.newInstance(_parent, addToBucketTagName);

                        listParentNodeDataViews.Add(addToBucketFragment);
                    }
                }

                if (!String.IsNullOrEmpty(_parent.Desc))
                {
                    String descLabelTagName = "Browser_Label_Fragment_Parent_Desc-" + _parent.ID;
                    Browser_Label_Fragment descLabelFragment = Browser_Label_Fragment.newInstance(_parent, descLabelTagName);

                    listParentNodeDataViews.Add(descLabelFragment);
                }
            }

            return listParentNodeDataViews;
        }

        /// <summary>
        /// Runs on every scroll change. While updates are allowed, pull-to-refresh is enabled only
        /// at the very top, so a drag inside the list scrolls instead of refreshing; lookup
        /// failures are ignored. The last child's bottom is then compared with the visible bottom:
        /// a bottom of 2000 with a height of 800 and a ScrollY of 1200 gives 0, which counts as
        /// reaching the end.
        /// </summary>
        public void OnScrollChanged(EndlessScrollView scrollView, int l, int t, int oldl, int oldt)
		{
			try 
			{
				if (!activity.activityUpdatingDisabled)
				{
					var swipeLayout = activity.FindViewById<SwipeRefreshLayout>(Resource.Id.SwipeRefreshLayout);

					scrollView = listFragmentView.FindViewById<EndlessScrollView>(Resource.Id.Layout_DetailsNode_ListView_Node_ScrollView);

					// If not at top then we hide swipe enabled
					if (scrollView.ScrollY == 0)
						swipeLayout.Enabled = true;
					else
						swipeLayout.Enabled = false;
				}
			}
			catch 
			{
			}
		    
			// Get the bottom view in the list
			View view = scrollView.GetChildAt(scrollView.ChildCount - 1);

			// Calculate total difference in scrolling
			int diff = (view.Bottom - (scrollView.Height + scrollView.ScrollY));

			// Paging fires only when the flow layout holds more children than when it last fired,
			// so one arrival at the bottom triggers at most one page. The stored count starts at
			// 0, so the first arrival fires if any cell exists.
			if (diff <= 0 && ScrolledCurrentFlowLayoutCount < flowLayoutView.ChildCount)
			{
                // Page next nodes
                this.PageNextNodesOnScrollEnd();

				// Update the current element count so we dn't trigger scroll end mutliple times
				ScrolledCurrentFlowLayoutCount = flowLayoutView.ChildCount;	  
			}
		}

        /// <summary>
        /// Pages in the nodes after the current break, up to the next break, with both breaks found
        /// by ID in listChildNodeData. With breaks at positions 5 and 9, startIndex is 5 and
        /// pageCount is 4. ReturnChildNodeDataViews then skips positions 0 to 5, takes 6 to 9 and
        /// stops at the break on 9, giving nodes 6 to 8, so break nodes themselves never get a
        /// cell. For the last break, pageCount stays 0, meaning everything after it. Once every
        /// break has been used, nothing more is paged.
        /// </summary>
        public void PageNextNodesOnScrollEnd()
        {
            if (this.listPagingBreaks.Count > 0 && this.CurrentPageNumber < this.listPagingBreaks.Count)
            {
                int startIndex = 0;
                int endIndex = 0;

                startIndex = this.listChildNodeData.FindIndex(node => node.ID == this.listPagingBreaks[this.CurrentPageNumber].Key);

                int pageCount = 0;

                if (this.CurrentPageNumber + 1 < this.listPagingBreaks.Count)
                {
                    endIndex = this.listChildNodeData.FindIndex(node => node.ID == this.listPagingBreaks[this.CurrentPageNumber + 1].Key);
                    pageCount = endIndex - startIndex;
                }


                this.PageNextNodes(startIndex, pageCount);

                this.CurrentPageNumber++;
            }
        }

        /// <summary>
        /// Builds fragments for the slice, groups them into rows and adds them in one transaction.
        /// An empty slice commits nothing.
        /// </summary>
        public void PageNextNodes(int startIndex, int pageCount)
        {
            var viewsToPage = this.ReturnChildNodeDataViews(this.listChildNodeData, startIndex, pageCount);

            var transaction = ChildFragmentManager.BeginTransaction();

            if (viewsToPage.Count > 0)
            {
                viewsToPage = this.ProcessAdjacentViewsIntoRows(viewsToPage);
                // Kept with the others, so refreshes, removals and collapse sets reach them too.
                this.listChildNodeDataViews.AddRange(viewsToPage);

                viewsToPage.ForEach(childFragment =>
                    {
                        bool isRowChildItem = FragmentIsRowChildItem(this.listRowAdjacentViews, childFragment);

                        if (!isRowChildItem)
                        {
                            transaction.Add(this.flowLayoutView.Id, childFragment, childFragment.tagName);
                        }
                    });

                transaction.CommitAllowingStateLoss();
            }
        }

        /// <summary>
        /// Maps each node to a cell fragment, stopping at the first node tagged
        /// Navigation.Paging.Break. With skip set, the nodes up to and including position skip are
        /// dropped, so skip is the break node's own position; a pageCount of 0 means no limit. Each
        /// fragment's tag is a type prefix plus the node ID. Voucher parts are checked against the
        /// voucher status once more. A node with no matching fragment, such as a context item,
        /// produces nothing.
        /// </summary>
        public List<Browser_Base_Fragment> ReturnChildNodeDataViews(List<INode> _listNodes, int skip = 0, int pageCount = 0)
        {
            if (skip != 0)
            {
                _listNodes = _listNodes.Skip(skip + 1).ToList();

                if (pageCount != 0)
                {
                    _listNodes = _listNodes.Take(pageCount).ToList();
                }
            }

            List<Browser_Base_Fragment> listChildNodeDataViews = new List<Browser_Base_Fragment>();

			if (_listNodes.Count > 0) 
			{
				foreach (INode childNode in _listNodes) 
				{
                    if (childNode.Tags != null)
                    {
                        if (childNode.Tags.ContainsKey("Navigation.Paging.Break"))
                        {
                             break;
                        }
                    }

					if (childNode is Node.Media.Image)
					{						
                        String fragmentTagName = "Browser_Image_Fragment-" + childNode.ID;
                        Browser_Image_Fragment fragment = Browser_Image_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					} 
					// Form controls
					else if (childNode is Node.FormControls.Label) 
					{
                        String fragmentTagName = "Browser_Label_Fragment-" + childNode.ID;
                        Browser_Label_Fragment fragment = Browser_Label_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					} 
					else if (childNode is Node.FormControls.TextBox) 
					{
                        String fragmentTagName = "Browser_FormTextBox_Fragment-" + childNode.ID;
                        Browser_FormTextBox_Fragment fragment = Browser_FormTextBox_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					} 
					else if (childNode is Node.FormControls.Button) 
					{
						// A button tagged Style.Cell.HideNativeWidgets is drawn as a generic node
						// cell instead of a native button.
						if (childNode.Tags != null && childNode.Tags.ContainsKey("Style.Cell.HideNativeWidgets"))
						{
                            String fragmentTagName = "Browser_Node_Fragment-" + childNode.ID;
                            Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, fragmentTagName, 0, true);

                            listChildNodeDataViews.Add(fragment);
						} 
						else
						{
                            String fragmentTagName = "Browser_FormButton_Fragment-" + childNode.ID;
                            Browser_FormButton_Fragment fragment = Browser_FormButton_Fragment.newInstance(childNode, fragmentTagName);

							listChildNodeDataViews.Add(fragment);
						}
					} 
					else if (childNode is Node.FormControls.ListBox) 
					{
                        String fragmentTagName = "Browser_FormListBox_Fragment-" + childNode.ID;
                        Browser_FormListBox_Fragment fragment = Browser_FormListBox_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					} 
					else if (childNode is Node.FormControls.Toggle) 
					{
                        String fragmentTagName = "Browser_FormToggle_Fragment-" + childNode.ID;
                        Browser_FormToggle_Fragment fragment = Browser_FormToggle_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					} 
					else if (childNode is Node.FormControls.DateTimePicker) 
					{
						Node.FormControls.DateTimePicker node = childNode as Node.FormControls.DateTimePicker;

						// Only the "Date" and "Time" picker types produce a fragment; any other
						// value is skipped.
						switch (node.PickerType) 
						{
						case "Date": 
                            {
						        String fragmentTagName = "Browser_DatePicker_Fragment-" + childNode.ID;
                                    Browser_DatePicker_Fragment fragment = Browser_DatePicker_Fragment.newInstance(childNode, fragmentTagName);

							    listChildNodeDataViews.Add(fragment);

						    } 
						    break;
						case "Time": 
                            {
						        String fragmentTagName = "Browser_TimePicker_Fragment-" + childNode.ID;
                                    Browser_TimePicker_Fragment fragment = Browser_TimePicker_Fragment.newInstance(childNode, fragmentTagName);

							    listChildNodeDataViews.Add(fragment);
						    }
						    break;
						}
					} 
                    else if (childNode is Node.FormControls.SecureWalletPicker) 
                    {
                        String fragmentTagName = "Browser_FormSecureWalletPicker_Fragment-" + childNode.ID;

                        Browser_FormSecureWalletPicker_Fragment fragment = Browser_FormSecureWalletPicker_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
                    }
                    else if (childNode is Node.FormControls.ImagePicker) 
					{
                        String fragmentTagName = "Browser_FormImagePicker_Fragment-" + childNode.ID;

                        Browser_FormImagePicker_Fragment fragment = Browser_FormImagePicker_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					} 
                    else if (childNode is Node.FormControls.OptionPicker) 
                    {
                        String fragmentTagName = "Browser_FormOptionPicker_Fragment-" + childNode.ID;

                        Browser_FormOptionPicker_Fragment fragment = Browser_FormOptionPicker_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
                    }
                    else if (childNode is Node.FormControls.OrderGroup) 
                    {
                        String fragmentTagName = "Browser_OrderGroupPicker_Fragment-" + childNode.ID;

                        Browser_FormOrderGroup_Fragment fragment = Browser_FormOrderGroup_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
                    }
					// Orderable
					else if (childNode is Node.Orderable.Option) 
					{
                        // Options use one fixed tag without the node ID, so several options on a
                        // page share it.
                        String fragmentTagName = "Browser_OrderableOption_Fragment";
                        Browser_OrderableOption_Fragment fragment = Browser_OrderableOption_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					} 
					else if (childNode is Node.Orderable) 
					{
                        String fragmentTagName = "Browser_Node_Fragment-" + childNode.ID;
                        Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);						
					} 
					// Data Dictionary
					else if (childNode is Node.Data.Dictionary) 
					{
                        String fragmentTagName = "Browser_DataDictionary_Fragment-" + childNode.ID;
                        Browser_DataDictionary_Fragment fragment = Browser_DataDictionary_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);						
					} 
					else if (childNode is Node.Data.Dictionary.KeyValuePair) 
					{
                        String fragmentTagName = "Browser_DataDictionaryKeyValue_Fragment-" + childNode.ID;
                        Browser_DataDictionaryKeyValue_Fragment fragment = Browser_DataDictionaryKeyValue_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);						
					}
					// Maps
					else if (childNode is Node.GeoTag) 
					{
						// A geotag tagged Style.Cell.RenderBasic gets a plain node cell; otherwise
						// it gets a map image cell.
						if (childNode.Tags.ContainsKey("Style.Cell.RenderBasic"))
						{
                            String fragmentTagName = "Browser_Node_Fragment-" + childNode.ID;
                            Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, fragmentTagName);

                            listChildNodeDataViews.Add(fragment);
						}
						else
						{
                            String fragmentTagName = "Browser_GeoTagMap_Fragment-" + childNode.ID;
                            Browser_GeoTagImage_Fragment fragment = Browser_GeoTagImage_Fragment.newInstance(childNode, fragmentTagName, 0f);

                            listChildNodeDataViews.Add(fragment);
						}
					}
					// Tickets
					else if (childNode is Node.Voucher.Activator) 
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.available)
						{
                            String fragmentTagName = "NodeVoucherActivatorFragment-" + childNode.ID;
                            NodeVoucherActivatorFragment fragment = NodeVoucherActivatorFragment.newInstance(childNode, fragmentTagName);

                            listChildNodeDataViews.Add(fragment);							
						}
					} 
					else if (childNode is Node.Voucher.BarCode) 
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
						{
                            String fragmentTagName = "NodeVoucherBarCodeFragment-" + childNode.ID;
                            NodeVoucherBarCodeFragment fragment = NodeVoucherBarCodeFragment.newInstance(childNode, fragmentTagName);
                            
						    listChildNodeDataViews.Add(fragment);

                            // Barcode fragments are also kept on the activity, whose list is
                            // created on first use.
                            if (activity.listBarCodeFragments == null)
                            {
                                activity.listBarCodeFragments = new List<NodeVoucherBarCodeFragment>();
                            }

                            activity.listBarCodeFragments.Add(fragment);
						}
					} 
					else if (childNode is Node.Voucher.Countdown) 
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active)
						{
                            String fragmentTagName = "NodeVoucherCountdownFragment-" + childNode.ID;
                            NodeVoucherCountdownFragment fragment = NodeVoucherCountdownFragment.newInstance(childNode, fragmentTagName);

                            listChildNodeDataViews.Add(fragment);							
						}
					} 
					else if (childNode is Node.Voucher.FlashPass) 
					{
						if (activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.active || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.expired || activity.voucherStatus == ABS_Browser_Activity.VoucherStatus.none)
						{
                            String fragmentTagName = "NodeVoucherFlashPassFragment-" + childNode.ID;
                            NodeVoucherFlashPassFragment fragment = NodeVoucherFlashPassFragment.newInstance(childNode, fragmentTagName);

                            listChildNodeDataViews.Add(fragment);							
						}
					} 
					// Groups
					else if (childNode.Type == "Node.Group") 
					{
                        String fragmentTagName = "Browser_SectionHeader_Fragment-" + childNode.ID;
                        Browser_SectionHeader_Fragment fragment = Browser_SectionHeader_Fragment.newInstance(childNode, fragmentTagName);
						
						listChildNodeDataViews.Add(fragment);
					} 
					else if (childNode is Node.FormControls.ContextItem) 
					{
						// Do nothing
					} 
					else 
					{
					    String fragmentTagName = "Browser_Node_Fragment-" + childNode.ID;
                        Browser_Node_Fragment fragment = Browser_Node_Fragment.newInstance(childNode, fragmentTagName);

                        listChildNodeDataViews.Add(fragment);
					}
				}
			}

            return listChildNodeDataViews;
        }

		/// <summary>
		/// Refreshes the page in place after the data changes. The header fragments get the current
		/// root and the node list is rebuilt. Fragments whose node is gone are removed, along with
		/// any row hosting one of them, and surviving fragments get fresh node data. Fragments for
		/// new nodes are created, grouped and added, all in one transaction. Pins and collapse sets
		/// are not processed again here. When the navigation drawer is present, it is given the
		/// root's drawer node and refreshed too.
		/// </summary>
		public void UpdateViewData()
		{
            List<INode> listChildNodeToAdd = new List<INode>();

            List<Browser_Base_Fragment> listRefreshedChildDataViewsToRemove = new List<Browser_Base_Fragment>();

            List<Browser_Base_Fragment> listRefreshedChildDataViewsToUpdate = new List<Browser_Base_Fragment>();

            this.listParentNodeDataViews.ForEach(fragment => fragment.UpdateContent(this.activity.nodeRoot));

            // Cleared first because PopulateListChildNodeData only appends.
            this.listChildNodeData.Clear();

            this.PopulateListChildNodeData();

            var transaction = ChildFragmentManager.BeginTransaction();

            this.listChildNodeDataViews.ForEach(frag => 
                {
                    bool hasMatchingNode = this.listChildNodeData.Any(node => frag.node.ID == node.ID);

                    // Row fragments are never removed because of their own node, since row nodes
                    // are not in listChildNodeData. They go only when one of their members does,
                    // below.
                    if (!hasMatchingNode && !frag.node.ID.StartsWith("Row_"))
                    {
                        listRefreshedChildDataViewsToRemove.Add(frag);
                    }
                });

            List<Browser_Base_Fragment> dvRowsToRemove = new List<Browser_Base_Fragment>();

            // remove any row fragments that are in list of remove
            this.listChildNodeDataViews.ForEach(dvRow => 
                {
                    if (dvRow.node.Type == "Node.Layout.Row")
                    {
                        // The row ID is "Row_" and its members' IDs joined by '|'.
                        bool doesRowContainAnyToRemove = listRefreshedChildDataViewsToRemove.Any(dv => dvRow.node.ID.Substring(4).Split('|').Contains(dv.node.ID));

                        if (doesRowContainAnyToRemove)
                        {
                            dvRowsToRemove.Add(dvRow);      
                        }
                    }
                });

            listRefreshedChildDataViewsToRemove.AddRange(dvRowsToRemove);

            listRefreshedChildDataViewsToRemove.ForEach(childFragment => 
                {
                    transaction.Remove(childFragment);
                    transaction.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
                });

            // Removal is by ID, so every fragment sharing an ID with a removed one leaves the list
            // as well.
            var nodeIDToRemove = new HashSet<String>(listRefreshedChildDataViewsToRemove.Select(f => f.node.ID));
            this.listChildNodeDataViews.RemoveAll(f => nodeIDToRemove.Contains(f.node.ID));    

            // Get frag list to refresh data
            // Fragments that survive are refreshed from the node store. Lookup failures are
            // ignored, and those fragments keep their old content.
            listRefreshedChildDataViewsToUpdate = this.listChildNodeDataViews.Where(frag => this.listChildNodeData.Any(node => node.ID == frag.node.ID)).ToList();

            // Get the same nodes within our fragment list (this is to ensure new autos update)
            if (listRefreshedChildDataViewsToUpdate.Count > 0)
            {
                listRefreshedChildDataViewsToUpdate.ForEach(childFragment =>
                    {
                        try
                        {
                            var nodeToUpdate = this.activity.NodeStore.NodeWithID(childFragment.node.ID); 

                            // A cell that showed its node's script values shows them again.
                            if (childFragment.hasEvaluatedJavascript)
                                nodeToUpdate = childFragment.EvaluateNodeJavascript(this.app, nodeToUpdate);

                            childFragment.UpdateContent(nodeToUpdate);  
                        }
                        catch
                        {
                        }
                    });
            }

            // New nodes are those with no fragment of the same ID. Because
            // ReturnChildNodeDataViews stops at a paging break, new nodes after a break in this
            // batch get no fragment here.
            listChildNodeToAdd = this.listChildNodeData.Where(node => !this.listChildNodeDataViews.Any(frag => frag.node.ID == node.ID)).ToList();

            List<Browser_Base_Fragment> listDataViewsToAdd = this.ReturnChildNodeDataViews(listChildNodeToAdd);  
            listDataViewsToAdd = this.ProcessAdjacentViewsIntoRows(listDataViewsToAdd);

            // New fragments, rows included, are appended after the existing ones.
            this.listChildNodeDataViews = this.listChildNodeDataViews.Union(listDataViewsToAdd).ToList();

            listDataViewsToAdd.ForEach(childFragment => 
                {
                    bool isRowChildItem = FragmentIsRowChildItem(this.listRowAdjacentViews, childFragment);

                    if (!isRowChildItem)
                    {
                        transaction.Add(this.flowLayoutView.Id, childFragment, childFragment.tagName);
                        transaction.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
                    }
                });

            transaction.CommitAllowingStateLoss();  

			// If nothings been added or removed we just update the flowlayout measure
			if (listRefreshedChildDataViewsToUpdate.Count > 0 && listChildNodeToAdd.Count == 0 && listRefreshedChildDataViewsToRemove.Count == 0) 
			{
				activity.RunOnUiThread(() => 
                    {
						flowLayoutView.RequestLayout();
					});
			}

			// When several children of the root are drawer nodes, the last one found is used.
			if (activity.navigationDrawerFragment != null)
			{
                activity.listChildren.ForEach(node => 
                    {
						if (node.ParentID == activity.nodeRoot.ID && node.Tags.ContainsKey("Style.Page.Drawer")) 
						{
							activity.navigationDrawerFragment.drawerNode = node;
						}
					});

				activity.navigationDrawerFragment.UpdateViewData();
			}
		}

        /// <summary>
        /// Groups cells that carry a Style.Cell.Width tag into rows by summing widths until they
        /// reach exactly 100. With "50%", "50%", "100%", "30%", "70%", the first two close row 1,
        /// the full-width cell is left ungrouped, and the last two close row 2. For each row, a
        /// Node.Layout.Row node and a row fragment hosting the members are appended to the given
        /// list, which is changed in place and returned.
        /// </summary>
        public List<Browser_Base_Fragment> ProcessAdjacentViewsIntoRows(List<Browser_Base_Fragment> listChildNodeDataViews)
        {
            // Replaced rather than appended to, so after this call FragmentIsRowChildItem knows
            // only the rows of this batch.
            this.listRowAdjacentViews = new List<RowAdjacentView>();

            int currentRow = 1;
            int totalWidth = 0;

            foreach (Browser_Base_Fragment f in listChildNodeDataViews)
            {
                if (f.node.Tags != null && f.node.Tags.ContainsKey("Style.Cell.Width"))
                {
                    int cellWidth = 0;
                    String widthTag = f.node.Tags["Style.Cell.Width"];

                    // The width tag is read as a number followed by one unit character, so "50%"
                    // gives 50. A value that does not parse, or is empty, leaves the width at 0. A
                    // value of 0 is still added to the current row, but it never moves the total
                    // toward 100.
                    if (widthTag.Length > 0 && Int32.TryParse(widthTag.Remove(widthTag.Length - 1), out cellWidth))
                    {
                    }

                    if (cellWidth != 100)
                    {
                        totalWidth += cellWidth;

                        if (totalWidth == 100)
                        {
                            this.listRowAdjacentViews.Add(new RowAdjacentView(f.node.ID, f.View, currentRow, f.node.SortOrder, f.node.ParentID));

                            currentRow++;
                            totalWidth = 0;
                        }
                        else
                        {
                            this.listRowAdjacentViews.Add(new RowAdjacentView(f.node.ID, f.View, currentRow, f.node.SortOrder, f.node.ParentID));
                        }
                    }
                }
            }

            if (this.listRowAdjacentViews.Count > 0)
            {
                // Rows are numbered from 1 without gaps, so each number up to the highest builds
                // one row.
                int maxRows = this.listRowAdjacentViews.Select(item => item.RowNumber).Max();

                for (int i = 1; i < maxRows + 1; i++)
                {
                    var rowMembers = this.listRowAdjacentViews.Where(v => v.RowNumber == i);

                    // Create row ID from child node ID's joined
                    string ID = String.Join("|", rowMembers.Select(v => v.NodeID).ToArray());

                    // create row node of data class node.Layout.Row
                    JObject rowNodeObject = new JObject();
                    rowNodeObject["ID"] = "Row_" + ID;
                    rowNodeObject["Type"] = "Node.Layout.Row";

                    // The row takes its sort order from its last member.
                    rowNodeObject["SortOrder"] = rowMembers.LastOrDefault().SortOrder;

                    // Set tags to empty jobject
                    JObject TagsObject = new JObject();
                    rowNodeObject["Tags"] = TagsObject;

                    String rowNodeJSON = rowNodeObject.ToString();
                    INode rowNode = NodeFactory.GetNode(rowNodeObject);

                    // create fragment of type Browser_Row_Fragment and add to listChildNodeDataViews
                    List<Browser_Base_Fragment> listChildRowNodeDataViews = new List<Browser_Base_Fragment>();

                    // The row takes the highest iterator sort order and the highest child index
                    // among its members, and each tag is set only when its value is above 0. A row
                    // gets both tags, and so is removed by RefreshIterators, only when both maxima
                    // are above 0.
                    int maxIteratorParentSortOrder = 0;
                    int maxIteratorChildIndex = 0;

                    rowMembers.ForEach(item =>
                        {
                            var frag = listChildNodeDataViews.Where(dv => dv.node.ID == item.NodeID).FirstOrDefault();

                            listChildRowNodeDataViews.Add(frag);

                            if (frag.node.Tags != null && frag.node.Tags.ContainsKey("IteratorParentSortOrder"))
                            {
                                int parentSortOrder = Int32.Parse(frag.node.Tags["IteratorParentSortOrder"]);
                                int childIndex = Int32.Parse(frag.node.Tags["IteratorChildIndex"]);
                                if (parentSortOrder > maxIteratorParentSortOrder)
                                {
                                    maxIteratorParentSortOrder = parentSortOrder;  
                                }
                                if (childIndex > maxIteratorChildIndex)
                                {
                                    maxIteratorChildIndex = childIndex;      
                                }
                            }   
                        });

                    if (maxIteratorParentSortOrder != 0)
                    {
                        rowNode.Tags["IteratorParentSortOrder"] = maxIteratorParentSortOrder.ToString();   
                    }
                    if (maxIteratorChildIndex != 0)
                    {
                        rowNode.Tags["IteratorChildIndex"] = maxIteratorChildIndex.ToString();   
                    }

                    // The first member's parent decides ParentGroupSortOrder. Only a Node.Group
                    // parent with a nonzero sort order sets it, and a failed lookup leaves it
                    // unset.
                    INode parentNode = null;
                    try
                    {
                        parentNode = this.app.NodeStore.NodeWithID(rowMembers.FirstOrDefault().ParentNodeID);
                    }
                    catch 
                    {
                    }

                    int parentSortOrderIndex = 0;

                    if (parentNode != null && parentNode.Type == "Node.Group")
                    {
                        parentSortOrderIndex = parentNode.SortOrder;
                    }

                    if (parentSortOrderIndex != 0)
                    {
                        rowNode.Tags["ParentGroupSortOrder"] = parentSortOrderIndex.ToString();
                    }

                    String fragmentTagName = "Browser_Row_Fragment-" + rowNode.ID;
                    // The row fragment receives the row node, its JSON text and the member
                    // fragments.
                    Browser_Row_Fragment fragment = Browser_Row_Fragment.newInstance(rowNode, fragmentTagName, listChildRowNodeDataViews, rowNodeJSON);

                    listChildNodeDataViews.Add(fragment);
                }
            }

            return listChildNodeDataViews;
        }

        /// <summary>
        /// Shows the footer and fills it with one of two bars. With DisableBucketSubmission empty,
        /// the normal bar is inflated into the footer and filled from the root's bucket, which is
        /// created from the Bucket.Name and Bucket.ID tags when missing. Otherwise a disabled bar
        /// with an info button is used. The bar's views are looked up through the activity, which
        /// finds them only after the bar has been added to the footer.
        /// </summary>
        public void SetUpBucketBar()
		{
			layoutFooter = activity.FindViewById<LinearLayout>(Resource.Id.Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToBottom);
			layoutFooter.Visibility = ViewStates.Visible;

            if (String.IsNullOrEmpty(this.app.DisableBucketSubmission))
            {
                LayoutInflater inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);
                layoutBucketBar = inflater.Inflate(Resource.Layout.Layout_Browser_CustomBucketBar, null) as RelativeLayout;

                layoutFooter.AddView(this.layoutBucketBar);

                var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
                if (bucket == null)
                    app.Buckets.Add(bucket = new Bucket(activity.nodeRoot.Tags["Bucket.Name"], activity.nodeRoot.Tags["Bucket.ID"]));

                if (bucket != null)
                {
                    TextView txtTitle = activity.FindViewById<TextView>(Resource.Id.customBucketBar_txtTitle);
                    txtTitle.Text = bucket.Name;

                    TextView txtValue = activity.FindViewById<TextView>(Resource.Id.customBucketBar_txtValue);
                    try
                    {
                        // The total is formatted with "N2" in the invariant culture, so 1234.5
                        // becomes "1,234.50" after the currency prefix. If that lookup throws, the
                        // plain total followed by " GBP" is shown instead.
                        txtValue.Text = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + bucket.TotalValue().ToString("N2", CultureInfo.InvariantCulture);
                    }
                    catch (Exception e)
                    {
                        txtValue.Text = bucket.TotalValue().ToString() + " GBP";
                    }

                    TextView lblCount = activity.FindViewById<TextView>(Resource.Id.customBucketBar_lblCount);
                    lblCount.Text = bucket.Items.Count + " " + app.Localisation.GetStringWithKey("ItemsBracket");

                    btnBucket = activity.FindViewById<Button>(Resource.Id.customBucketBar_btnPurchase);
                    btnBucket.Text = app.Localisation.GetStringWithKey("Complete");

                    // The purchase button is enabled and blue only when the bucket holds items; an
                    // empty bucket gets a disabled grey button.
                    if (bucket.Items.Count > 0)
                    {
                        btnBucket.Enabled = true;
                        btnBucket.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.BlueActionButton_Rounded));
                    }
                    else
                    {
                        btnBucket.Enabled = false;
                        btnBucket.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.GreyActionButton_Rounded));
                    }

                    // The bucket is stored on the button in a Java object wrapper, which
                    // btnBucket_Click unwraps to find what to submit.
                    btnBucket.Tag = new Utilities.JavaLangObjectWrapper<IBucket>(bucket);

                    // Removing the handler before adding it keeps a single subscription if the bar
                    // is set up again.
                    btnBucket.Click -= btnBucket_Click;
                    btnBucket.Click += btnBucket_Click;
                }
            }
            else
            {
                LayoutInflater inflater = (LayoutInflater)activity.GetSystemService(Context.LayoutInflaterService);
                layoutDisabledBucketBar = inflater.Inflate(Resource.Layout.Layout_Browser_CustomDisabledBucketBar, null) as RelativeLayout;

                layoutFooter.AddView(this.layoutDisabledBucketBar);

                TextView lblCount = activity.FindViewById<TextView>(Resource.Id.disabledBucketBar_lblCount);
                lblCount.Text = app.Localisation.GetStringWithKey("YourBasketIsNotEnabled");

                btnBucketDisabledInfo = activity.FindViewById<Button>(Resource.Id.disabledBucketBar_btnMoreInfo);
                btnBucketDisabledInfo.Text = app.Localisation.GetStringWithKey("TapForInfo");
                btnBucketDisabledInfo.Click += btnBucketDisabledInfo_Click;
            }
		}

		/// <summary>
		/// Shows the whole footer, which also holds pinned-bottom cells. Nothing happens before the
		/// footer has been found.
		/// </summary>
		public void ShowBucketBar()
		{
			if (layoutFooter != null)
			{
				layoutFooter.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Hides the whole footer, pinned-bottom cells included. Nothing happens before the footer
		/// has been found.
		/// </summary>
		public void HideBucketBar()
		{
			if (layoutFooter != null)
			{
				layoutFooter.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// With DisableBucketSubmission set, an information dialog shows its text. Otherwise, on a
		/// connected device with a non-empty bucket, a submit action for the root's Bucket.ID is
		/// resolved to a node ID, and a new browser activity is started for it through
		/// RunOnUiThread. While the device is connecting or offline, a toast says so. Any exception
		/// is ignored.
		/// </summary>
		private void btnBucket_Click(Object sender, EventArgs e)
		{
			try 
			{
				if (!String.IsNullOrEmpty(this.app.DisableBucketSubmission))
				{
					Android.App.AlertDialog.Builder dlgAlert  = new Android.App.AlertDialog.Builder(activity);

					dlgAlert.SetTitle(this.app.Localisation.GetStringWithKey("Information"));
					dlgAlert.SetMessage(this.app.DisableBucketSubmission);
					dlgAlert.SetPositiveButton(this.app.Localisation.GetStringWithKey("OK"), (s, args) => 
						{
							((Android.App.AlertDialog)s).Dismiss();
						});

					dlgAlert.Show();
				}
				else
				{
					if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connected) 
					{
						Button btn = (Button)sender;

						var bucket = ((Utilities.JavaLangObjectWrapper<IBucket>) btn.Tag).Value;

						if (bucket.Items.Count > 0)
						{
                            Dictionary<string, string> actionTags = new Dictionary<string, string>()
                            {
                                {"InitType", "SubmitBucket"}, {"BucketID", activity.nodeRoot.Tags["Bucket.ID"]}
                            };

							NavigationProcessor.GetNodeIDForNavAction(actionTags, this.activity, strNodeID => 
                                {
                                    this.activity.RunOnUiThread(() => 
                                        {
											var intent = new Intent();
											intent.SetClass(this.activity, typeof(ABS_Browser_Activity));
											intent.PutExtra("NodeID", strNodeID);
											intent.AddFlags(ActivityFlags.NewTask);
											this.StartActivity(intent);
                                        });
                                });
						}
					}
					else 
					{
						if (Utilities.DeviceIsConnected(activity) == Utilities.DeviceConnectionStatus.Connecting) 
						{
							Toast.MakeText(activity, this.app.Localisation.GetStringWithKey("NetworkConnecting"), ToastLength.Short).Show();
						}
						else 
						{
							Toast.MakeText(activity, this.app.Localisation.GetStringWithKey("NetworkNotConnected"), ToastLength.Short).Show();
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Shows the DisableBucketSubmission text in a dialog when the disabled bar's info button
		/// is tapped.
		/// </summary>
		private void btnBucketDisabledInfo_Click(Object sender, EventArgs e)
		{
			var dlgAlert = new Android.Support.V7.App.AlertDialog.Builder(activity);

			dlgAlert.SetTitle(this.app.Localisation.GetStringWithKey("Information"));
			dlgAlert.SetMessage(this.app.DisableBucketSubmission);
			dlgAlert.SetPositiveButton(this.app.Localisation.GetStringWithKey("OK"), (s, eventArgs) => 
				{
					((Android.Support.V7.App.AlertDialog)s).Dismiss();
				});

			dlgAlert.Show();
		}

		/// <summary>
		/// Updates the title, count, total and button state of the normal bar from the root's
		/// bucket. Without a bucket, it shows zero items and a zero total with a disabled button.
		/// It does nothing when submission is disabled, and any exception, such as one from missing
		/// bar views, is ignored.
		/// </summary>
		public void RefreshBucketBar()
		{
			try
			{
				if (activity.activityHasBucket)
				{
                    if (String.IsNullOrEmpty(this.app.DisableBucketSubmission))
                    {
                        RelativeLayout layout = activity.FindViewById<RelativeLayout>(Resource.Id.customBucketBar_layout);
                        var bucket = app.Buckets.FirstOrDefault(b => b.ID == activity.nodeRoot.Tags["Bucket.ID"]);
                        TextView txtTitle = activity.FindViewById<TextView>(Resource.Id.customBucketBar_txtTitle);
                        TextView lblCount = activity.FindViewById<TextView>(Resource.Id.customBucketBar_lblCount);
                        // Looked up afresh through the activity instead of using the field.
                        Button btnBucket = activity.FindViewById<Button>(Resource.Id.customBucketBar_btnPurchase);
                        TextView txtValue = activity.FindViewById<TextView>(Resource.Id.customBucketBar_txtValue);

                        if (bucket != null)
                        {
                            txtTitle.Text = bucket.Name;

                            try
                            {
                                txtValue.Text = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + bucket.TotalValue().ToString("N2", CultureInfo.InvariantCulture);
                            }
                            catch (Exception e)
                            {
                                txtValue.Text = bucket.TotalValue().ToString() + " GBP";
                            }

                            lblCount.Text = bucket.Items.Count + " " + app.Localisation.GetStringWithKey("ItemsBracket");

                            if (bucket.Items.Count > 0)
                            {
                                btnBucket.Enabled = true;
                                btnBucket.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.BlueActionButton_Rounded));
                            }
                            else
                            {
                                btnBucket.Enabled = false;
                                btnBucket.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.GreyActionButton_Rounded));
                            }
                        }
                        else
                        {
                            lblCount.Text = "0 " + app.Localisation.GetStringWithKey("ItemsBracket");

                            btnBucket.Enabled = false;
                            btnBucket.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.GreyActionButton_Rounded));

                            try
                            {
                                txtValue.Text = app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + "0.00";
                            }
                            catch (Exception e)
                            {
                                txtValue.Text = "0.00 GBP";
                            }
                        }
                    }
				}
			}
			catch(Exception e)
			{
			}
		}

        /// <summary>
        /// Forwards the result to the image picker cell whose tag matches
        /// activeFormImagePickerFragmentID. When no fragment has that tag, the result is not
        /// forwarded.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            var imagePickerFragment = this.ChildFragmentManager.FindFragmentByTag("Browser_FormImagePicker_Fragment-" + this.activeFormImagePickerFragmentID);

            if (imagePickerFragment != null)
            {
                imagePickerFragment.OnActivityResult(requestCode, resultCode, data);
            }
        }
    }
}
