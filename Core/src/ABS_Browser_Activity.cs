using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// The browser: shows the page of the node named by the "NodeID" extra (the brand's root
	/// content when there is none) through a CoreListFragment tagged "list".
	/// </summary>
	[Activity(Label = "Core", MainLauncher = true)]
	public class ABS_Browser_Activity : Base_ActionBarActivity
	{
		public enum VoucherStatus
		{
			none,
			unchecked_status,
			available,
			active,
			expired
		}

		CoreApplication app;
		float normalBrightness = -1;
		int brightBarcodes;

		public string styleBodyForegroundColor = string.Empty;
		public INode nodeRoot;
		public IEnumerable<INode> listChildren = new List<INode>();
		public bool activityCreated { get; set; }
		public bool activityUpdatingDisabled;
		public bool activityHasBucket;
		public bool activityIsVoucher;
		public bool activityHasFlashPass;
		public bool activityHasIteratedNodesToRefresh;
		public double activityPrice;
		public float activityWidthPx { get; set; }
		public string ActivityBrowserID;
		public VoucherStatus voucherStatus = VoucherStatus.none;
		public List<Tuple<INode, View, int>> voucherCodeRows;
		public List<NodeVoucherBarCodeFragment> listBarCodeFragments;
		public Dictionary<string, bool> collapseGroupState = new Dictionary<string, bool>();
		public ProgressDialog pd;
		public DrawerLayout mainDrawerLayout;
		public View drawerList;
		public Browser_NavigationDrawer_Fragment navigationDrawerFragment;
		readonly IDictionary<string, Bitmap> bitmapCache = new Dictionary<string, Bitmap>();

		public NodeStore NodeStore
		{
			get { return app.NodeStore; }
		}

		public IDictionary<string, Bitmap> BitmapCache
		{
			get { return bitmapCache; }
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			app = (CoreApplication)Application;

			var metrics = new Android.Util.DisplayMetrics();
			WindowManager.DefaultDisplay.GetMetrics(metrics);
			activityWidthPx = metrics.WidthPixels;

			SetContentView(Resource.Layout.browser_activity);
			mainDrawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
			drawerList = FindViewById<View>(Resource.Id.drawer_list);
			pd = new ProgressDialog(this);
			FindViewById<SwipeRefreshLayout>(Resource.Id.SwipeRefreshLayout).Refresh += (sender, e) => RefreshPage();

			string nodeID = Intent.GetStringExtra("NodeID");
			if (!string.IsNullOrEmpty(nodeID))
			{
				OpenNode(nodeID);
				return;
			}

			// Launched: the brand's root content, fetched when the store lacks it, the launch
			// check-in and the regions to monitor (read by the c3-inregions header).
			if (!string.IsNullOrEmpty(app.BrandContent) && app.NodeStore.NodeWithID(app.BrandContent) != null)
				ShowNode(app.BrandContent);
			else
				Communications.GetBrandContent(() => RunOnUiThread(() => ShowNode(app.BrandContent)), () => RunOnUiThread(() => ShowToast(app.Localisation.GetStringWithKey("UnableToContactServer"))), PackageName, app, this);
			// The check-in's failure shows its dialogs on the current activity, maybe before OnResume.
			app.CurrentActivity = this;
			Communications.CheckInAsync(this, true);
			Communications.GetRegionsForMonitoring(this, regions => Settings.SaveSetting(app, "MonitoredRegions", regions), () => { });
		}

		protected override void OnResume()
		{
			base.OnResume();
			if (app.ClientActions.ResetToLoginScreen)
			{
				app.ClientActions.ResetToLoginScreen = false;
				app.SessionReset();
				NavigationProcessor.OpenLoginForm(this);
			}
			// A voucher changed on another page: the voucher lists here are made again.
			var list = SupportFragmentManager.FindFragmentByTag("list") as CoreListFragment;
			if (app.ResetTicketsOnResume && activityHasIteratedNodesToRefresh && list != null)
			{
				app.ResetTicketsOnResume = false;
				list.RefreshIterators();
			}
		}

		/// <summary>
		/// Shows a stored node, or asks the server for it first.
		/// </summary>
		void OpenNode(string nodeID)
		{
			if (app.NodeStore.NodeWithID(nodeID) != null)
			{
				ShowNode(nodeID);
				return;
			}
			Task.Run(async () =>
				{
					try
					{
						var nodes = Communications.QueryWithNode(this, new Node { ID = nodeID, Type = "Node" });
						await app.NodeStore.Add(nodes, false, true, true, true);
						RunOnUiThread(() => ShowNode(nodes.First().ID));
					}
					catch (Exception ex)
					{
						Utilities.ConsoleLog(ex);
						RunOnUiThread(() => ShowToast(app.Localisation.GetStringWithKey("UnableToContactServer")));
					}
				});
		}

		void LoadNode(string nodeID)
		{
			nodeRoot = app.NodeStore.NodeWithID(nodeID);
			listChildren = app.NodeStore.Children(nodeID).OrderBy(node => node.SortOrder).ThenBy(node => node.Name).ToList();
			SetActivityProperties(nodeRoot);
		}

		void ShowNode(string nodeID)
		{
			LoadNode(nodeID);
			if (nodeRoot is Node.Internal.Error || nodeRoot is Node.Internal.AuthenticationRequiredError)
			{
				ShowToast(nodeRoot.Name);
				return;
			}
			activityHasBucket = nodeRoot.HasTag("Bucket.ID");
			activityPrice = nodeRoot is Node.Orderable.Purchaseable ? ((Node.Orderable.Purchaseable)nodeRoot).Price : 0;
			activityIsVoucher = nodeRoot is Node.Voucher;
			voucherStatus = activityIsVoucher ? Voucher.CheckStatus((Node.Voucher)nodeRoot, app.NodeStore, app) : VoucherStatus.none;

			var drawerNode = listChildren.LastOrDefault(node => node.HasTag("Style.Page.Drawer"));
			var transaction = SupportFragmentManager.BeginTransaction();
			transaction.Add(Resource.Id.list_container, new CoreListFragment(), "list");
			if (drawerNode != null)
			{
				navigationDrawerFragment = Browser_NavigationDrawer_Fragment.newInstance(drawerNode, "drawer");
				transaction.Add(Resource.Id.drawer_list, navigationDrawerFragment, "drawer");
			}
			transaction.Commit();
		}

		/// <summary>
		/// A voucher is expired when forced, activated after now (the clock was put back), past
		/// its expiry or, not yet activated, past its timeout; active once activated; else
		/// available.
		/// </summary>
		public static VoucherStatus StatusOf(Node.Voucher voucher, DateTime utcNow)
		{
			if (voucher.ForceExpired || Voucher.ClockTampered(voucher, utcNow) || (voucher.Expiry != DateTime.MinValue && voucher.Expiry.ToUniversalTime() < utcNow))
				return VoucherStatus.expired;
			if (voucher.Activated != DateTime.MinValue)
				return VoucherStatus.active;
			foreach (var key in new[] { "Ticket.Timeout", "Ticket_Timeout" })
			{
				if (voucher.HasTag(key) && !string.IsNullOrEmpty(voucher.Tags[key]) && voucher.Tags[key].ToUTCDateTime().ToUniversalTime() < utcNow)
					return VoucherStatus.expired;
			}
			return VoucherStatus.available;
		}

		/// <summary>
		/// Applies the root node's title and body colour.
		/// </summary>
		public void SetActivityProperties(INode root)
		{
			Title = root.Name;
			ActivityBrowserID = root.ID;
			styleBodyForegroundColor = root.HasTag("Style.Body.ForegroundColor") ? root.Tags["Style.Body.ForegroundColor"] : string.Empty;
		}

		/// <summary>
		/// Swipe-to-refresh: asks the server for the page again and updates the cells in place.
		/// </summary>
		void RefreshPage()
		{
			var swipe = FindViewById<SwipeRefreshLayout>(Resource.Id.SwipeRefreshLayout);
			Task.Run(async () =>
				{
					try
					{
						var nodes = Communications.QueryWithNode(this, nodeRoot);
						if (nodes.First().ID == nodeRoot.ID)
							await app.NodeStore.Add(nodes, false, true, true, true);
					}
					catch (Exception ex)
					{
						Utilities.ConsoleLog(ex);
					}
					RunOnUiThread(() =>
						{
							swipe.Refreshing = false;
							LoadNode(nodeRoot.ID);
							var list = (CoreListFragment)SupportFragmentManager.FindFragmentByTag("list");
							if (list != null)
								list.UpdateViewData();
						});
				});
		}

		/// <summary>
		/// Rebuilds the page's cells, as after the voucher's status changed.
		/// </summary>
		public void UpdateListFragment()
		{
			var transaction = SupportFragmentManager.BeginTransaction();
			var list = SupportFragmentManager.FindFragmentByTag("list");
			if (list != null)
				transaction.Remove(list);
			listBarCodeFragments = null;
			voucherCodeRows = null;
			transaction.Add(Resource.Id.list_container, new CoreListFragment(), "list");
			transaction.Commit();
		}

		/// <summary>
		/// Full brightness while any barcode is shown; the last one gone restores the user's own.
		/// </summary>
		public void IncreaseBrightness()
		{
			if (brightBarcodes++ > 0)
				return;
			var attributes = Window.Attributes;
			normalBrightness = attributes.ScreenBrightness;
			attributes.ScreenBrightness = 1f;
			Window.Attributes = attributes;
		}

		public void RestoreBrightness()
		{
			if (--brightBarcodes > 0)
				return;
			var attributes = Window.Attributes;
			attributes.ScreenBrightness = normalBrightness;
			Window.Attributes = attributes;
		}

		public void ShowToast(string message)
		{
			Toast.MakeText(this, message, ToastLength.Long).Show();
		}
	}
}
