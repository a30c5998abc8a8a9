using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// What a reply can ask the app to do next.
	/// </summary>
	public class ClientActions
	{
		public bool ResetToLoginScreen { get; set; }
	}

	/// <summary>
	/// The process-wide state: the node store, strings, form values, buckets, vouchers, the
	/// script engine, check-in state and the flags the server's client config sets.
	/// </summary>
	[Application(Label = "Core")]
	public class CoreApplication : Application
	{
		public enum DefaultTemplateTheme
		{
			Light,
			Dark
		}

		public NodeStore NodeStore;
		public LocalisationService Localisation;
		public Dictionary<string, string> FormValues = new Dictionary<string, string>();
		public SecureWalletItemRepository SecureWalletItemRepository;
		public DefaultTemplateTheme DefaultTheme { get; set; }
		public Jint.Engine jsEngine;
		public List<Bucket> Buckets = new List<Bucket>();
		public List<string> ControlsToReEnableByClientAction = new List<string>();
		public List<Node.Voucher> ListActiveVouchers = new List<Node.Voucher>();
		public List<Node.Voucher> ListAvailableVouchers = new List<Node.Voucher>();
		public List<Node.Voucher> ListExpiredVouchers = new List<Node.Voucher>();
		public List<string> VouchersTimeTampered = new List<string>();
		public Dictionary<string, string> CachedRegisterRegionEvents = new Dictionary<string, string>();
		public Activity CurrentActivity;
		public ClientActions ClientActions = new ClientActions();
		public string RuntimeDeviceGUID;
		public string RuntimeAuthHeader;
		public string SupportedCapabilities;
		public double LocationLatitude;
		public double LocationLongitude;
		public bool ServerLaunchLogin;
		public string PostLoginInternalAction;
		public string BrandContent;
		public int AppCheckInCounter;
		public HashSet<string> ImagePrefetchUris = new HashSet<string>();

		// Client config: set from the server's "Config.<name>" tags.
		public bool LanguageSupport { get; set; }
		public bool PlayVoucherActivationSound { get; set; }
		public bool ResetTicketsOnResume { get; set; }
		public bool ShowVoucherLargeExpiry { get; set; }
		public bool ShowVoucherRoundDownExpiry { get; set; }
		public bool VoucherRoundDownToPreviousDay { get; set; }
		public bool VoucherShowActivationTime { get; set; }
		public bool ShowVoucherCountdownShort { get; set; }
		public int VoucherAlternateClockInterval { get; set; }
		public string NumericFlashPassColor { get; set; } = "brownblue";
		public bool SuppressRelativePriceDisplay { get; set; }
		public bool HideBuiltInBucketBar { get; set; }
		public bool HideBucketWhenEmpty { get; set; }
		public string DisableBucketSubmission { get; set; } = string.Empty;
		public bool ShowSemiAutomatedTicketUnlock { get; set; }

		// Check-in state, kept in the settings so that the offline rules hold across starts.
		public string OfflineFailedCheckInCount
		{
			get { return Settings.GetSetting(this, "OfflineFailedCheckInCount", "0"); }
			set { Settings.SaveSetting(this, "OfflineFailedCheckInCount", value); }
		}

		public string CheckInLastSuccessfulTimestamp
		{
			get { return Settings.GetSetting(this, "CheckInLastSuccessfulTimestamp"); }
			set { Settings.SaveSetting(this, "CheckInLastSuccessfulTimestamp", value); }
		}

		public bool CheckIn_BlockSession
		{
			get { return Settings.GetSetting(this, "CheckIn_BlockSession") == "1"; }
			set { Settings.SaveSetting(this, "CheckIn_BlockSession", value ? "1" : "0"); }
		}

		public bool CheckIn_ShowWarning { get; set; }

		public override void OnCreate()
		{
			base.OnCreate();

			NodeStore = new NodeStore();
			Localisation = new LocalisationService(this);
			SecureWalletItemRepository = new SecureWalletItemRepository(this);
			jsEngine = new Jint.Engine();

			RuntimeDeviceGUID = Settings.GetSetting(this, "DeviceGUID", Guid.NewGuid().ToString());
			Settings.SaveSetting(this, "DeviceGUID", RuntimeDeviceGUID);
			RuntimeAuthHeader = Settings.GetSetting(this, "AuthHeader");
			SupportedCapabilities = Settings.GetSetting(this, "Capabilities");
			BrandContent = Settings.GetSetting(this, "BrandContent");
			// The first start counts as the last check-in, so the offline limits run from then.
			if (string.IsNullOrEmpty(CheckInLastSuccessfulTimestamp))
				CheckInLastSuccessfulTimestamp = DateTime.UtcNow.ToString("u");
			var cachedEvents = Settings.GetSetting(this, "CachedRegisterRegionEvents");
			if (!string.IsNullOrEmpty(cachedEvents))
				CachedRegisterRegionEvents = JsonConvert.DeserializeObject<Dictionary<string, string>>(cachedEvents);
		}

		/// <summary>
		/// The IDs of the monitored regions that the last known location lies in, comma
		/// separated.
		/// </summary>
		public string GenerateC3InRegionsHTTPHeader()
		{
			var regions = Settings.GetSetting(this, "MonitoredRegions");
			var location = GeoLocation.GeoLocationListener.GetLastKnownLocation();
			if (string.IsNullOrEmpty(regions) || location == null)
				return string.Empty;
			return string.Join(",", JArray.Parse(regions).Where(r => GeoLocation.GeoLocationListener.DistanceInMetres(location.Latitude, location.Longitude, (double)r["Lat"], (double)r["Long"]) <= (double)r["Radius"]).Select(r => (string)r["ID"]));
		}

		/// <summary>
		/// Applies each "Config.&lt;property&gt;" tag of a reply to the property of that name.
		/// </summary>
		public void HandleClientConfig(INode node)
		{
			foreach (var tag in node.GetAllTags().Where(t => t.Key.StartsWith("Config.")))
			{
				var property = GetType().GetProperty(tag.Key.Substring("Config.".Length));
				if (property == null || !property.CanWrite)
					continue;
				if (property.PropertyType == typeof(bool))
					property.SetValue(this, tag.Value == "1" || string.Equals(tag.Value, "true", StringComparison.OrdinalIgnoreCase));
				else if (property.PropertyType.IsEnum)
					property.SetValue(this, Enum.Parse(property.PropertyType, tag.Value));
				else
					property.SetValue(this, Convert.ChangeType(tag.Value, property.PropertyType, CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Applies the client actions a reply carries.
		/// </summary>
		public void HandleClientActions(INode node, bool launchCheck, bool backgroundCheck)
		{
			if (node.HasTag("ClientAction.ReEnableControls"))
				ControlsToReEnableByClientAction.AddRange(node.Tags["ClientAction.ReEnableControls"].Split(',').Select(id => id.Trim()));
			if (node.TagValueIsTrue("ClientAction.ResetToLoginScreen"))
				ClientActions.ResetToLoginScreen = true;
			if (node.TagValueIsTrue("ClientAction.SessionReset"))
				SessionReset();
			if (node.HasTag("ClientAction.SaveWalletItem"))
				SecureWalletItemRepository.Save(JObject.Parse(node.Tags["ClientAction.SaveWalletItem"]));
		}

		/// <summary>
		/// Forgets the user: the auth header, the form values and the buckets.
		/// </summary>
		public void SessionReset()
		{
			RuntimeAuthHeader = string.Empty;
			Settings.SaveSetting(this, "AuthHeader", string.Empty);
			FormValues.Clear();
			Buckets.Clear();
		}

		/// <summary>
		/// After a login, opens the page whose node ID the action names.
		/// </summary>
		public void ProcessPostLoginInternalAction(string nodeID)
		{
			NavigationProcessor.OpenNode(CurrentActivity, nodeID);
		}

		static ABS_Browser_Activity VoucherActivity
		{
			get { return ((CoreApplication)Context).CurrentActivity as ABS_Browser_Activity; }
		}

		/// <summary>
		/// Script bridge: asks the user to confirm and blocks the script's thread for the answer.
		/// </summary>
		public static bool ConfirmVoucherActivation()
		{
			var app = (CoreApplication)Context;
			var answered = new ManualResetEventSlim();
			bool confirmed = false;
			app.CurrentActivity.RunOnUiThread(() =>
				{
					var builder = new AlertDialog.Builder(app.CurrentActivity);
					builder.SetTitle(app.Localisation.GetStringWithKey("AreYouSure"));
					builder.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (s, e) => { confirmed = true; answered.Set(); });
					builder.SetNegativeButton(app.Localisation.GetStringWithKey("Cancel"), (s, e) => answered.Set());
					builder.SetCancelable(false);
					builder.Show();
				});
			answered.Wait();
			return confirmed;
		}

		/// <summary>
		/// Script bridge: scans a code with the camera and returns its text ("" when cancelled).
		/// </summary>
		public static string ScanBarcode(string prompt)
		{
			var result = new ZXing.Mobile.MobileBarcodeScanner { TopText = prompt }.Scan().Result;
			return result != null ? result.Text : string.Empty;
		}

		/// <summary>
		/// Script bridge: a stored node's JSON ("" when unknown).
		/// </summary>
		public static string GetNode(string id)
		{
			var node = ((CoreApplication)Context).NodeStore.NodeWithID(id);
			return node != null ? node.ToJsonObject().ToString(Formatting.None) : string.Empty;
		}

		/// <summary>
		/// Script bridge: stores a node given as JSON.
		/// </summary>
		public static bool SaveNode(string json)
		{
			try
			{
				var store = ((CoreApplication)Context).NodeStore;
				store.Update(NodeFactory.GetNode(JObject.Parse(json)));
				store.SaveToCache().Wait();
				return true;
			}
			catch (Exception ex)
			{
				Utilities.ConsoleLog(ex);
				return false;
			}
		}

		/// <summary>
		/// Script bridge: activates the stored voucher, when still available, and shows the page as
		/// active.
		/// </summary>
		public static bool ActivateVoucher(string id)
		{
			var activity = VoucherActivity;
			var voucher = ((CoreApplication)Context).NodeStore.NodeWithID(id) as Node.Voucher;
			if (activity == null || voucher == null || ABS_Browser_Activity.StatusOf(voucher, DateTime.UtcNow) != ABS_Browser_Activity.VoucherStatus.available)
				return false;
			Utilities.ActivateClientTicket(activity, voucher, new Dictionary<string, string>(), false);
			activity.RunOnUiThread(() =>
				{
					activity.voucherStatus = ABS_Browser_Activity.VoucherStatus.active;
					activity.UpdateListFragment();
				});
			return true;
		}
	}
}
