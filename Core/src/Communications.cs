/*
 * Sends the client's server calls and turns the replies into nodes. Almost every call goes through
 * PerformRequest, which builds a form-encoded, gzip-compressed POST to the configured host root.
 * It adds headers and body fields taken from the application instance it resolves from the Caller:
 * device, auth, capabilities, regions, language, form values, bucket contents and location. For
 * replies that are not raw, it then applies global handling such as storing a newly logged-in
 * user. PerformRequestAsync runs it on a task and maps empty or HTML replies to failure callbacks.
 * The endpoint helpers either pass callbacks to it or call PerformRequest directly and parse the
 * reply with NodeFactory.FromJson. The static postCallBackPerformRequest holds one call that was
 * interrupted by an authentication-required reply, and the submit helpers replay it once a user
 * node comes back.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net.Cache;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.App;
using Android.Widget;
using Android.OS;
using System.Web;
using System.Collections;
using Android.Graphics;
using System.Runtime.CompilerServices;

namespace Core
{
	public static class Communications
	{
		/// <summary>
		/// Default host root. PerformRequest prefixes every endpoint with the "HostRoot" setting
		/// and falls back to this value, so all endpoint constants below are relative paths.
		/// </summary>
		private const string cstrHostRoot = "https://ce.server.example/";
		private const string cstrLoginUri = "Galnora/Authentication/AuthenticateUser";
		/// <summary>
		/// Register fills the placeholders in order with the URL-encoded phone number, pin, name
		/// and email, so these values travel in the query string rather than in the body.
		/// </summary>
		private const string cstrRegisterUri = "ep/galnora/register-user?phonenumber={0}&pin={1}&name={2}&email={3}";
		/// <summary>
		/// SanitisePhoneNumber fills {0} with the URL-encoded number; the country is fixed in the
		/// query.
		/// </summary>
		private const string cstrSanitisePhoneUri = "Galnora/Authentication/SanitisePhoneNumber?Country=United+Kingdom&Number={0}";

		/// <summary>
		/// Relative endpoint paths. Those with placeholders are completed with string.Format before
		/// being passed to PerformRequest.
		/// </summary>
		private const string cstrQueryWithNode = "Galnora/ClientSupport/GetNodesWithNode";
		private const string cstrSearchServices = "ep/galnora/search-for-services";
		private const string cstrPing = "ping";
		private const string cstrGetWalletAdditionForm = "ep/galnora/get-wallet-addition-form";
		private const string cstrHandleControlClickEvent = "Workflows/HandleEvent";
		private const string cstrHandleControlClickEventWithNode = "Workflows/HandleEventWithNode";
		private const string cstrGetAccountEditor = "Galnora/Accounts/GetAccountEditor";
		private const string cstrAddBookmark = "ep/galnora/add-service-bookmark";
		private const string cstrRemoveBookmark = "ep/galnora/remove-service-bookmark";
		private const string cstrSubmitAppLinkString = "Galnora/ClientSupport/HandleScannedBarcode";

		private const string cstrRegisterGCM = "/Galnora/ClientSupport/UpdatePushToken";

		private const string cstrCheckIn = "Galnora/ClientSupport/CheckIn";
		private const string cstrGetBrandContent = "Galnora/ClientSupport/GetBrandContent";
		/// <summary>
		/// Because the path contains "format=raw", PerformRequest returns the reply text untouched,
		/// with no node parsing or global handling; {0} is the package name.
		/// </summary>
		private const string cstrGetAvailableLanguages = "Galnora/ClientSupport/GetAvailableLanguages?brand={0}&format=raw";
		/// <summary>
		/// Also raw, so the translated JSON comes back as plain text and is written to disk as
		/// received.
		/// </summary>
		private const string cstrGetLocalisedResources = "Galnora/ClientSupport/GetLocalisedResources?format=raw";
		private const string cstrRequestVoucherUnlock = "Galnora/ClientSupport/RequestVoucherUnlock";

		/// <summary>
		/// Shared user-agent string, null until the first PerformRequest call builds it; every
		/// later request reuses it.
		/// </summary>
		private static string strUserAgent = null;

		/// <summary>
		/// Runs PerformRequest on a new task and returns at once, so results arrive only through
		/// the callbacks, on the task's thread rather than the UI thread. An empty reply, an HTML
		/// page or an exception leads to OnFailure with a user-facing message, and any other text
		/// goes to OnCompletion. If OnCompletion itself throws, the catch below also invokes
		/// OnFailure, so a callback pair can see both calls.
		/// </summary>
		public static void PerformRequestAsync (object Caller, string URL, IDictionary<string,string> Parameters, Action<string> OnCompletion, Action<Exception> OnFailure)
		{
			CoreApplication app = (CoreApplication)Android.App.Application.Context;

			Task requestTask = new Task (() => {
				try
				{
					var strResponse = PerformRequest(Caller, URL, Parameters);

					// PerformRequest returns string.Empty whenever anything inside it throws,
					// including non-403 HTTP errors and parse failures. An empty reply therefore
					// stands for any failure, not only a lost connection.
					if(string.IsNullOrWhiteSpace(strResponse))
					{
						OnFailure.Invoke(new Exception("Unable to connect to server"));
					}
					else
					{
						//An HTML page here means an infrastructure error (e.g. 504) rather than server content.
						if (strResponse.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase))
						{
							OnFailure.Invoke (new Exception("There was a problem getting content form the server - please check your network connection"));
						}
						else
						{
							OnCompletion.Invoke(strResponse);
						}
					}
				}
				catch (Exception ex) {
					// This catch also receives exceptions thrown by OnCompletion or OnFailure. The
					// real exception is only logged, and the callback gets a generic message.
					Utilities.ConsoleLog (ex);
					OnFailure.Invoke(new Exception("The server returned an error. Please try again shortly"));
				}
			});

			// Started and not awaited; the method returns before the request is sent.
			requestTask.Start ();
		}

		/// <summary>
		/// Synchronous. It blocks the calling thread until the reply is read or the 70-second
		/// timeout expires, and returns the reply text, or string.Empty on any exception. With a
		/// null Caller, no app-derived headers, form values or buckets are sent and no global
		/// handling runs, although location from the listener can still be added. A Parameters
		/// dictionary that the caller supplies is modified in place.
		/// </summary>
		public static string PerformRequest (Object Caller, string URL, IDictionary<string, string> Parameters)
		{
			try
			{
				//Build the user agent once and re-use it.
				if (null == strUserAgent){

					var appContext = (CoreApplication)Android.App.Application.Context;

					var packageName = appContext.PackageName;

					PackageInfo info = appContext.PackageManager.GetPackageInfo(packageName, PackageInfoFlags.MetaData);

					var androidVersion = "Android " + Build.VERSION.Release;

					var deviceModel = Build.Model;

					var versionCode = info.VersionCode;

					strUserAgent = "Core/" + versionCode.ToString() + " (Android; " + deviceModel + "; " + androidVersion + "; " + packageName + ")";
				}

				if(!string.IsNullOrEmpty(URL)){
					// Only the part before '?' is logged, so query values such as the pin that
					// Register puts in the URL stay out of the log.
					Utilities.ConsoleLog("PerformRequest: Building request to " + URL.Split('?')[0]);
				}

				// This is a process-wide setting. It turns off the 100-Continue handshake, so the
				// body is sent straight after the headers for every later request too.
				System.Net.ServicePointManager.Expect100Continue = false;

				// The URL is appended directly to the host root, so callers pass a relative path
				// plus any query string. The setting lets the host be overridden at run time.
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Settings.GetSetting(Android.App.Application.Context, "HostRoot", cstrHostRoot) + URL);
				request.KeepAlive = false;
				request.UserAgent = strUserAgent ??"Core";
				request.ContentType = "application/x-www-form-urlencoded";
				request.Method = "POST";
				// 70000 ms is 70 seconds; it covers obtaining the request stream and the response.
				request.Timeout = 70000;
				// Asks for a gzip reply; AutomaticDecompression on the next line unpacks it, so
				// the reader below sees plain text.
				request.Headers.Add (HttpRequestHeader.AcceptEncoding, "gzip");
				request.AutomaticDecompression = DecompressionMethods.GZip;
				//Use UTC time only to avoid depending on the regional settings of the device.
				request.Headers["c3-clienttime"] = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds.ToString();

				// A null dictionary is replaced by a new one. A supplied dictionary keeps every
				// key added below, which matters when it is stored for a later replay or
				// serialised after a failure.
				if (Parameters == null) {
					Parameters = new Dictionary<string, string> ();
				}

				// The check reads the URL, not the parameters. For example,
				// cstrGetLocalisedResources puts "format=raw" in the body as well and gets its
				// reply back unprocessed; every other URL sends "flatjson".
				if (URL.Contains ("format=raw")) {
					Parameters["format"] = "raw";
				} else {
					Parameters["format"] = "flatjson";
				}

				CoreApplication app = null;

				// Everything in this block depends on a Caller. The settings fallbacks inside it
				// apply only when a non-null Caller fails to resolve to an app instance.
				if(Caller != null){
					// Returns null for a Caller type it does not recognise; the saved settings are
					// then used for the device, auth and capability headers.
					app = Communications.GetAppInstanceFromCaller (Caller);

					if (app != null) {
						// The runtime value on the app wins. The saved setting is read only when
						// no app instance was found, not when the runtime value is empty, and in
						// that case the header is simply left out.
						if (!string.IsNullOrEmpty (app.RuntimeDeviceGUID)) {
							request.Headers ["c3-deviceid"] = app.RuntimeDeviceGUID;
						}
					} else {
						if (!string.IsNullOrEmpty (Settings.GetSetting (Android.App.Application.Context, "DeviceGUID"))) {
							request.Headers ["c3-deviceid"] = Settings.GetSetting (Android.App.Application.Context, "DeviceGUID");
						}
					}

					if (app != null) {
						if (!string.IsNullOrEmpty (app.RuntimeAuthHeader)) {
							request.Headers ["c3-userauth"] = app.RuntimeAuthHeader;
						}
					} else {
						if (!string.IsNullOrEmpty (Settings.GetSetting (Android.App.Application.Context, "AuthHeader"))) {
							request.Headers ["c3-userauth"] = Settings.GetSetting (Android.App.Application.Context, "AuthHeader");
						}
					}

					if (app != null) {
						if (!string.IsNullOrEmpty (app.SupportedCapabilities)) {
							request.Headers ["c3-capabilities"] = app.SupportedCapabilities;
						}
					} else {
						if (!string.IsNullOrEmpty (Settings.GetSetting (Android.App.Application.Context, "Capabilities"))) {
							request.Headers ["c3-capabilities"] = Settings.GetSetting (Android.App.Application.Context, "Capabilities");
						}
					}

					if (app != null){
						// Regions and language come only from the app instance and have no
						// settings fallback.
						string strInRegions = app.GenerateC3InRegionsHTTPHeader();

						if(!string.IsNullOrEmpty(strInRegions)){
							request.Headers["c3-inregions"] = strInRegions;
						}
					}

					if (app != null && !string.IsNullOrEmpty(app.Localisation.GetCurrentLanguage()))
					{
						request.Headers["c3-language"] = app.Localisation.GetCurrentLanguage();
					}					

					if(app != null && app.FormValues.Count > 0){

						// Ampersands would be read as a joiner rather than as part of the value
						List<KeyValuePair<string, string>> controlValues = new List<KeyValuePair<string, string>>(app.FormValues);
						foreach(KeyValuePair<string, string> pair in controlValues){
							if(pair.Value.Contains("&")){
								// replace & with 'and' so the value can be included in the post request
								app.FormValues[pair.Key] = pair.Value.Replace("&", "and");
							}
						}

						// The form values become one nested query string under "c3-controlvals".
						// When the whole body is encoded, they are encoded a second time.
						string controlvals = ToQueryString (app.FormValues);

						Parameters ["c3-controlvals"] = controlvals;
					}

					if(app != null && app.Buckets.Count > 0){

						// A lazy filter that is evaluated again by Count, Select and ForEach.
						// Buckets without items are left out of both the ID list and the XML
						// fields.
						var populatedBuckets = app.Buckets.Where (bucket => bucket.Items.Count > 0);

						if(populatedBuckets.Count() > 0){
							// For example, populated buckets 3 and 7 give "c3-bucketids" = "3,7",
							// plus "c3-bucket-3" and "c3-bucket-7", each holding that bucket's
							// XML.
							Parameters ["c3-bucketids"] = string.Join (",", populatedBuckets.Select (b => b.ID));
						}

						populatedBuckets.ForEach (bucket => {
							var bucketXML = bucket.ToXml ();
							Parameters ["c3-bucket-" + bucket.ID] = bucketXML;
						});
					}
				}

				Console.WriteLine (URL.Split('?')[0]);

				// App coordinates are used only when both are non-zero. Otherwise the listener's
				// last known fix is used if the listener is initialised. Errors there are
				// swallowed, so location lookup never stops a request.
				if (app != null && app.LocationLatitude != 0 && app.LocationLongitude != 0) {
					Parameters["c3-userlat"] = app.LocationLatitude.ToString();
					Parameters["c3-userlong"] = app.LocationLongitude.ToString();
				} else {
					try{
						if(GeoLocation.GeoLocationListener.Initialised){
							var location = GeoLocation.GeoLocationListener.GetLastKnownLocation();

							if(location != null){
								Parameters["c3-userlat"] = location.Latitude.ToString();
								Parameters["c3-userlong"] = location.Longitude.ToString();
							}
						}
					}catch{}
				}

				// The whole body is the parameter query string in UTF-8, gzip-compressed with
				// Ionic.Zlib. ContentLength is the compressed size, and the Content-Encoding
				// header tells the server to unpack it.
				byte[] buf = System.Text.Encoding.UTF8.GetBytes (ToQueryString (Parameters));
				buf = Ionic.Zlib.GZipStream.CompressBuffer (buf);

				request.Headers.Add ("Content-Encoding", "gzip");
				request.ContentType = "application/x-www-form-urlencoded";
				request.ContentLength = buf.Length;

				// Writing and closing the stream sends the body; it has to be complete before
				// GetResponse is called.
				Stream requestStream = request.GetRequestStream ();
				requestStream.Write (buf, 0, buf.Length);
				requestStream.Close ();

				Utilities.ConsoleLog (request.RequestUri.GetLeftPart(UriPartial.Path));

				HttpWebResponse response;
				// Any other error status throws a WebException that reaches the outer catch and
				// becomes string.Empty. Only a 403 continues with its body.
				try {
					response = (HttpWebResponse)request.GetResponse ();
				} catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden) {
					// A 403 answer comes as an exception; it is handled below like any answer.
					response = (HttpWebResponse)ex.Response;
				}
				Stream responseStream = response.GetResponseStream ();

				// On 403 the reset is posted to the UI thread and runs independently of this
				// method. It flags a return to the login screen, finishes the current activity and
				// shows the localised "Message403" toast, and the 403 body is still read and
				// processed below.
				if(response.StatusCode == HttpStatusCode.Forbidden){
					//Reset to the login screen on the UI thread.
					try{
						((CoreApplication)Android.App.Application.Context).CurrentActivity.RunOnUiThread(() => 
							{								
								((CoreApplication)Android.App.Application.Context).ClientActions.ResetToLoginScreen = true;

								//The server launch calls PerformRequest() with a Caller that is not an activity,
								//so the current activity is finished here.
								((CoreApplication)Android.App.Application.Context).CurrentActivity.Finish();

								Toast.MakeText(Android.App.Application.Context, ((CoreApplication)Android.App.Application.Context).Localisation.GetStringWithKey("Message403"), ToastLength.Long).Show();
							});
					}
					catch(Exception ex){
						Android.Util.Log.Error("ERROR:", ex.Message);

						Utilities.ConsoleLog ("PerformRequest: response is 403 with exception " + ex.Message);
					}
				}

				// Disposing the reader also closes the response stream.
				using (StreamReader reader = new StreamReader (responseStream)) {
					string reply = reader.ReadToEnd ();

					//Here we return prematurely, and the global process is NOT used
					if (URL.Contains ("format=raw")) {
						return reply;
					}

					//Global Processing
					if(Caller != null){

						var nodes = NodeFactory.FromJson(reply);

						if(nodes.First().Tags != null)
						{
							// A first node that carries tags is treated as client configuration
							// for the app.
							app.HandleClientConfig (nodes.First ());
						}

						// A user node in any reply means the server logged the user in. Settings
						// are saved, the auth header is rebuilt from the node's ID and its
						// "AuthToken" value and sent as c3-userauth on later requests, push
						// registration starts, and form values are cleared. The current activity
						// is finished unless this is a server-launch login, and any pending
						// post-login action then runs.
						if (nodes.First() is Node.Internal.User) {
							Settings.SaveUserSettings (app, nodes);

							if (app != null) {
								app.RuntimeAuthHeader = Utilities.Security.GenerateAuthHeader (nodes.First ().ID, nodes.First () ["AuthToken"]);
							}

							Utilities.RegisterForGCM ((CoreApplication)Android.App.Application.Context);

							if(app != null){
								app.FormValues.Clear();
							}

							if(!app.ServerLaunchLogin){
								((CoreApplication)Android.App.Application.Context).CurrentActivity.Finish ();
							}

							if(!string.IsNullOrEmpty(app.PostLoginInternalAction))
							{
								app.ProcessPostLoginInternalAction(app.PostLoginInternalAction);
								// Cleared after it runs, so the action happens once per login.
								app.PostLoginInternalAction = string.Empty;
							}
						}
						else if (nodes.First () is Node.Internal.AuthenticationRequiredError)
						{
							// Remembers this call, including the now-extended Parameters, so that
							// a later submit helper can replay it once a user node comes back.
							// Only one call is kept, and a newer one overwrites it.
							postCallBackPerformRequest = new Tuple<Object, string, IDictionary<string, string>> (Caller, URL, Parameters);

							var endpoint = "Galnora/ClientSupport/GetAuthenticationForm?AppBrand=" + CoreApplication.Context.PackageName;

							// The authentication form is fetched with fresh parameters and
							// returned in place of the reply that was asked for; it goes through
							// the same global handling.
							reply = PerformRequest (Caller, endpoint, null);
						}
					}

					return reply;
				}
			}
			catch (Exception) {
				return string.Empty;
			}
		}

		/// <summary>
		/// A plain GET to an absolute URL. It skips the host root, custom headers and compression,
		/// bypasses the cache and returns the whole body as bytes. Exceptions are not caught here
		/// and reach the caller.
		/// </summary>
		public static byte[] DownloadFile(string URL)
		{
			byte[] data;

			byte[] buf = new byte[4096];

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
			request.KeepAlive = false;
			request.CachePolicy = new RequestCachePolicy (RequestCacheLevel.BypassCache);

			using (WebResponse response = request.GetResponse ())
			{
				using (System.IO.Stream responseStream = response.GetResponseStream ())
				{
					using (MemoryStream ms = new MemoryStream ())
					{
						int read = 0;
						// Reads in chunks of up to 4096 bytes until Read returns 0. A 10000-byte
						// body might arrive as 4096, 4096 and 1808 bytes, then 0; the final
						// zero-length Write adds nothing.
						do
						{
							read = responseStream.Read (buf, 0, buf.Length);
							ms.Write (buf, 0, read);
						} while (read != 0);

						data = ms.ToArray ();
					}
				}
			}

			return data;
		}

		/// <summary>
		/// Extension method. Keys and values are form-encoded, with spaces as "+", and joined with
		/// "&amp;" in the dictionary's key order. For example, {"k":"a b","x":"&amp;"} gives
		/// "k=a+b&amp;x=%26".
		/// </summary>
		public static string ToQueryString(this IDictionary<string, string> Parameters) 
		{
			return string.Join("&", Parameters.Keys.Select (key => string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(Parameters[key]))).ToArray());
		}

		public static void SanitisePhoneNumber(Context context, string Number, Action<string> OnSuccess, Action<string> OnFailure)
		{
			string strUri = string.Format (cstrSanitisePhoneUri, HttpUtility.UrlEncode (Number));

			// A null Caller means no device or auth headers and no global handling. The first
			// node's Name goes to OnSuccess, or to OnFailure when that node is an error.
			PerformRequestAsync(null, strUri, null, str => 
				{
					var nodes = NodeFactory.FromJson(str);

					if(nodes.First() is Node.Internal.Error)
					{
						OnFailure.Invoke(nodes.First().Name);
					}
					else
					{
						OnSuccess.Invoke(nodes.First().Name);
					}

				}, ex => {

					OnFailure.Invoke(ex.Message);
				});
		}

		/// <summary>
		/// Matches only the Caller's direct base type, not deeper ancestry, against a fixed list,
		/// and the first match wins. A class two levels below Activity therefore resolves to null.
		/// NodeStore is matched by exact type and maps to the global application context, and
		/// fragments resolve through their activity. A null Caller throws on GetType, which is why
		/// callers check for null first.
		/// </summary>
		public static CoreApplication GetAppInstanceFromCaller(Object Caller){

			CoreApplication app = null;

			if(Caller.GetType().BaseType == typeof(Base_ActionBarActivity)){

				app = (CoreApplication)((Base_ActionBarActivity)Caller).Application;
			}
			else if(Caller.GetType().BaseType == typeof(Base_Activity)){

				app = (CoreApplication)((Base_Activity)Caller).Application;
			}
			else if (Caller.GetType () == typeof(NodeStore)) {
				
				app = (CoreApplication)Android.App.Application.Context;
			}
			else if (Caller.GetType().BaseType == typeof(Android.Support.V7.App.ActionBarActivity)) {

				app = (CoreApplication)((Android.Support.V7.App.ActionBarActivity)Caller).Application;
			}
			else if (Caller.GetType().BaseType == typeof(Android.App.Activity)) {

				app = (CoreApplication)((Activity)Caller).Application;
			}
			else if(Caller.GetType().BaseType == typeof(Android.Support.V4.App.Fragment)){

				app = (CoreApplication)((Android.Support.V4.App.Fragment)Caller).Activity.Application;
			}
			else if(Caller.GetType().BaseType == typeof(Android.App.Fragment)){

				app = (CoreApplication)((Android.App.Fragment)Caller).Activity.Application;
			}
			else if(Caller.GetType().BaseType == typeof(Android.App.Service)){

				app = (CoreApplication)((Service)Caller).Application;
			} 
			else if(Caller.GetType().BaseType == typeof(Android.Support.V7.App.AppCompatActivity)){

				app = (CoreApplication)((Android.Support.V7.App.AppCompatActivity)Caller).Application;
			}
			else if(Caller.GetType().BaseType == typeof(Application)){

				app = (CoreApplication)Caller;
			}

			return app;
		}

		public static void Login(Context context, string Username, string Password, Action OnSuccess, Action<string> OnFailure)
		{
			// The credentials go in the POST body, not the URL. AuthType tells the server the
			// username is a phone number.
			var parameters = new Dictionary<string, string>{{"Username", Username}, {"Password", Password}, {"AuthType", "PhoneNumber"}};

			// With a null Caller, PerformRequest skips global handling, so this callback does the
			// login work itself. If the first node is neither an error nor a user, neither
			// callback runs.
			PerformRequestAsync(null, cstrLoginUri, parameters, str => 
				{
					var nodes = NodeFactory.FromJson(str);

					if(nodes.First() is Node.Internal.Error)
					{
						OnFailure.Invoke(nodes.First().Name);
					}
					else if (nodes.First() is Node.Internal.User)
					{
						Settings.SaveUserSettings (context, nodes);
						// The context's application context is used here rather than a resolved
						// Caller.
						var app = (CoreApplication)context.ApplicationContext;
						if (app != null) {
							app.RuntimeAuthHeader = Utilities.Security.GenerateAuthHeader (nodes.First().ID, nodes.First () ["AuthToken"]);
						}

						Utilities.RegisterForGCM ((CoreApplication)Android.App.Application.Context);

						OnSuccess.Invoke();
					}

				}, ex => {

					Utilities.ConsoleLog("ERROR LOGGING IN: " + ex);

					// Transport failures are logged in full, but the caller only gets a fixed
					// connection message.
					OnFailure.Invoke("Please check your connection and try again.");
				});
		}

		public static void Register(Context context, string Username, string Password, string Name, string Email, Action OnSuccess, Action<string> OnFailure)
		{
			var strUri = string.Format (cstrRegisterUri, HttpUtility.UrlEncode (Username), HttpUtility.UrlEncode (Password), HttpUtility.UrlEncode (Name), HttpUtility.UrlEncode (Email));

			// The body carries only what PerformRequest adds, such as format and location, since
			// the registration data is already in the URL.
			PerformRequestAsync(null, strUri, new Dictionary<string, string>(), str => 
				{
					var nodes = NodeFactory.FromJson(str);

					if(nodes.First() is Node.Internal.Error)
					{
						OnFailure.Invoke(nodes.First().Name);
					}
					else if(nodes.First().Name == "User created OK")
					{
						OnSuccess.Invoke();
					}

				}, ex => {
					
					OnFailure.Invoke(ex.Message);
				});
		}

		public static void Ping(Object Caller, Action OnSuccess, Action OnFailure)
		{
			// Passes the Caller, so the ping carries the usual headers, and a user node or
			// auth-required reply would be handled globally like any other call.
			PerformRequestAsync(Caller, cstrPing, new Dictionary<string, string>(), str => 
				{
					var nodes = NodeFactory.FromJson(str);

					// Success requires a non-error first node whose Name is exactly "OK".
					if(nodes.First() is Node.Internal.Error || nodes.First().Name != "OK")
					{
						OnFailure.Invoke();
					}
					else
					{
						OnSuccess.Invoke();
					}

				}, ex => {
					
					OnFailure.Invoke();
				});
		}

		/// <summary>
		/// Does nothing when Caller is null. On success it resets the failure record, stores the
		/// time and applies the reply's client actions. On failure it escalates by two rules: age
		/// of the last success (over 3 days warns, over 5 days blocks) and, for launch checks only,
		/// the count of failed launch check-ins (10 to 14 warns, 15 or more blocks). The failure
		/// path only sets these flags, and success clears the block flag but not the warning flag.
		/// </summary>
		public static void CheckInAsync(Object Caller, Boolean launchCheck = false, Boolean backgroundCheck = false)
		{
			CoreApplication app = null; 
			
			if(Caller != null){

				 app = Communications.GetAppInstanceFromCaller(Caller);

				PerformRequestAsync(Caller, cstrCheckIn, new Dictionary<string, string>(), str => 
					{
						//Checkin was successful so reset the stored failure record.
						app.OfflineFailedCheckInCount = "0";
						// Stored in the universal sortable "u" pattern and read back by
						// ToUTCDateTime in the failure path below.
						app.CheckInLastSuccessfulTimestamp = DateTime.UtcNow.ToString("u");
						app.CheckIn_BlockSession = false;

						app.AppCheckInCounter = 0;

						try
						{
							// Failures are ignored, for example when the current activity is not
							// an ICoreActivity or no dialog is showing.
							ICoreActivity coreActivity = (ICoreActivity) app.CurrentActivity;
							coreActivity.HideBlockingDialog();
						}catch(Exception){}

						var nodes = NodeFactory.FromJson(str);

						if(app != null)
						{
							app.HandleClientActions(nodes.First(), false, false);
						}

					}, ex => {
						DateTime lastSuccessCheckin = app.CheckInLastSuccessfulTimestamp.ToUTCDateTime().ToUniversalTime();
						// Last success 4 days ago sets only the warning; 6 days ago sets the
						// block.
						if (lastSuccessCheckin < DateTime.UtcNow.AddDays(-5)) {
							app.CheckIn_BlockSession = true;
						}else if (lastSuccessCheckin < DateTime.UtcNow.AddDays(-3)) {
							app.CheckIn_ShowWarning = true;
						}

						if (launchCheck) {
							// The count is stored as text and parsed on every failure. A stored
							// "9" becomes 10 and warns; a stored "14" becomes 15 and blocks.
							int failedCheckInCount = int.Parse(app.OfflineFailedCheckInCount);
							failedCheckInCount++;
							app.OfflineFailedCheckInCount = failedCheckInCount.ToString();

							if (failedCheckInCount > 9 && failedCheckInCount < 15) {
								app.CheckIn_ShowWarning = true;
							}else if (failedCheckInCount >= 15) {
								app.CheckIn_BlockSession = true;
							}
						}

						// Background checks stay silent. The toast is posted to the UI thread
						// because this callback runs on the request task.
						if (!backgroundCheck) {
							app.CurrentActivity.RunOnUiThread(() => {
								Toast.MakeText(Android.App.Application.Context, app.Localisation.GetStringWithKey("UnableToContactServer"), ToastLength.Long).Show ();
							});
						}

						//BLOCK Checkin Warning Dialog
						if (app.CheckIn_ShowWarning){
							// The warning and the blocking dialog can both be requested in the
							// same failure, warning first.
							ICoreActivity coreActivity = (ICoreActivity) app.CurrentActivity;
							coreActivity.ShowBlockWarningDialog(app.Localisation.GetStringWithKey("FailedCheckInWarning"));
						}

						//BLOCK CHECKIN BLOCKING DIALOG
						if (app.CheckIn_BlockSession) {
							ICoreActivity coreActivity = (ICoreActivity) app.CurrentActivity;
							coreActivity.ShowBlockingDialog(app.Localisation.GetStringWithKey("FailedCheckInBlocking"));
						}
					});
			}
		}

		public static void GetAvailableLanguages(Object Caller, Action<int> OnCompletion, Action<string> OnFailure)
		{
			var strRequest = string.Format (cstrGetAvailableLanguages, Android.App.Application.Context.PackageName);

			// The raw URL means the reply is returned as a JSON object rather than nodes, so it is
			// parsed with JObject here.
			PerformRequestAsync(Caller, strRequest, new Dictionary<string, string>(), str => 
				{
					int available = 0;

					try {

						CoreApplication app = null;

						if(Caller != null){
							app = Communications.GetAppInstanceFromCaller(Caller);

							if(app != null){
								// Each top-level property is a language.
								// {"English":{"iso":"en","active":"1","locale":"en-GB"}} yields
								// one entry named "English" with ISO "en", Active "1" and Locale
								// "en-GB". Keys are matched case-insensitively, and unknown keys
								// are only logged.
								var json = JObject.Parse (str);

								// The existing list is replaced, not merged.
								app.Localisation.AvailableLanguages.Clear ();

								foreach (var prop in json.Properties()) {

									LocalisationService.Language language = new LocalisationService.Language ();

									language.Name = prop.Name;

									foreach (var innerItem in prop.Children<JObject>()) {

										foreach (var languageProp in innerItem.Properties()) {

											Utilities.ConsoleLog(languageProp.Name + ": " + languageProp.Value);

											if (languageProp.Name.Equals("iso", StringComparison.OrdinalIgnoreCase)) {
												language.ISO = languageProp.Value.ToString ();
											}

											if (languageProp.Name.Equals("active", StringComparison.OrdinalIgnoreCase)) {
												language.Active = languageProp.Value.ToString ();
											}

											if (languageProp.Name.Equals("locale", StringComparison.OrdinalIgnoreCase)) {
												language.Locale = languageProp.Value.ToString ();
											}
										}
									}

									app.Localisation.AvailableLanguages.Add (language);
								}
							}
						}

						// Caller has to resolve to an app instance. Otherwise this line throws and
						// the catch below reports the exception message through OnFailure.
						available = app.Localisation.AvailableLanguages.Count;

						OnCompletion.Invoke(available);

					}catch(Exception ex){
						Utilities.ConsoleLog( ex + "");
						OnFailure.Invoke(ex.Message);
					}

				}, ex => {

					// Transport failures report an empty string, unlike parse failures, which
					// report the exception message.
					OnFailure.Invoke(string.Empty);
				});
		}

		public static void GetLocalisedResources(Object Caller, string strEnglishJson, string ISO, Action<string> OnCompletion, Action<string> OnFailure)
		{

			// The English string file is sent whole, together with the target ISO code, in the
			// compressed body.
			var parameters = new Dictionary<string, string>{{"languageFile", strEnglishJson}, {"language", ISO}};

			PerformRequestAsync(Caller, cstrGetLocalisedResources, parameters, str => 
				{
					CoreApplication app = null;

					if(Caller != null){
						app = Communications.GetAppInstanceFromCaller(Caller);
					}

					if(app != null){
						// The language is switched before the file is written, and OnCompletion
						// follows the write.
						app.Localisation.SetCurrentLanguage(ISO);

						string docPath = System.Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData);

						// For example, ISO "fr" writes Strings_fr.json in the application data
						// folder, overwriting any earlier copy.
						string newFileName = "Strings_" + ISO + ".json";
						
						string path2SavedFile = System.IO.Path.Combine (docPath, newFileName);

						using (var sw = new System.IO.StreamWriter (path2SavedFile, false)) {
							sw.WriteLine (str);
						}

						OnCompletion.Invoke(ISO);
					}

				}, ex => {

					CoreApplication app = null;

					if(Caller != null){
						app = Communications.GetAppInstanceFromCaller(Caller);
					}

					// If the Caller does not resolve, neither this callback nor OnCompletion runs.
					if(app != null){
						OnFailure.Invoke(app.Localisation.GetStringWithKey("ProblemChangingLanguage"));
					}
				});
		}

		public static void RegisterGCM(Context context, string GCMRegistrationID)
		{
			Utilities.ConsoleLog (GCMRegistrationID);

			// The token is sent with the platform and package so the server can tie it to this
			// app.
			var form = new Dictionary<string, string>{ {"Platform", "Android"}, {"Package", Android.App.Application.Context.PackageName }, {"Token", GCMRegistrationID} };

			// Passing the application as Caller attaches its device and auth headers and enables
			// global handling of the reply.
			var caller = (CoreApplication)Android.App.Application.Context;

			PerformRequestAsync(caller, cstrRegisterGCM, form, str => 
				{
					var reply = NodeFactory.FromJson(str);

					// The outcome is only logged, and transport failures are ignored by the empty
					// handler below.
					if(reply.First() is Node.Internal.Error)
					{
						Utilities.ConsoleLog("GCM ID not registered with CE: " + reply.First().Name);
					}
					else
					{
						Utilities.ConsoleLog("GCM ID registered with CE");
					}

				}, ex => {
				});
		}

		public static void GetBrandContent(Action OnSuccess, Action OnFailure, String packageName, CoreApplication app, Activity activity)
		{
			var endpoint = cstrGetBrandContent;

			// A null Caller means this request carries no device or auth headers, and global
			// handling is skipped.
			PerformRequestAsync(null, endpoint, new Dictionary<string, string>(), str =>
				{
					var nodes = NodeFactory.FromJson(str);

					// A first node that is an error, or that lacks the IsRootContent tag, fails
					// immediately.
					if (nodes.First().Type == "Node.Internal.Error" || !nodes.First().HasTag("IsRootContent"))
					{
						OnFailure.Invoke();
						return;
					}

					// Only a tag value of "1" is accepted. The node's ID becomes the stored and
					// in-memory brand content.
					if(nodes.First().Tags["IsRootContent"] == "1")
					{
						Settings.SaveSetting(Android.App.Application.Context, "BrandContent", nodes.First().ID);
						app.BrandContent = nodes.First().ID;

						// Waited for here, so that a failure reaches the request's own error handling.
						app.NodeStore.Add(nodes, false, false, false, true).Wait();

						// Also waited for, so OnSuccess runs only after the nodes are cached.
						app.NodeStore.SaveToCache().Wait();
					
						OnSuccess();

						// Image prefetching runs on its own thread after OnSuccess, so the
						// callback is not held up by queuing URIs or starting
						// ImagePrefetchService.
						var t = new System.Threading.Thread(() => 
							{
								BrowserViewHelper.AddUriToAppImagePrefetchUriHashSet(nodes, activity);
								activity.StartService (new Intent (activity, typeof(ImagePrefetchService)));
							});

						t.Start();
					}
					else
					{
						OnFailure();
					}

				}, ex => {

					OnFailure.Invoke();
				});
		}

		public static void GetBrandContentWithServerLogin(Action OnSuccess, Action OnFailure, String packageName) {

			string endpoint = cstrGetBrandContent;

			// Success here means the server answered with an authentication-required error. Real
			// content or any other reply counts as failure.
			PerformRequestAsync (null, endpoint, new Dictionary<string, string> (), str => {
				var nodes = NodeFactory.FromJson (str);
				/* Always treat any/all errors from server login as auth error, nothing else to do anyways */
				if (nodes.First() is Node.Internal.AuthenticationRequiredError) {
					OnSuccess.Invoke ();
				} else {
					OnFailure.Invoke();
				}					
			}, ex => {

				OnFailure.Invoke();

			});

		}

		/// <summary>
		/// Synchronous; the caller supplies a relative URL. The empty dictionary still collects the
		/// fields PerformRequest adds.
		/// </summary>
		public static IEnumerable<INode> GetServerLaunchLogin(Object Caller, String url) {

			var parameters = new Dictionary<string, string>{};
			var str = Communications.PerformRequest (Caller, url, parameters);
			return NodeFactory.FromJson (str);

		}

		/// <summary>
		/// Synchronous counterpart of GetBrandContent. It returns the parsed reply without saving,
		/// caching or prefetching anything.
		/// </summary>
		public static IEnumerable<INode> GetBrandContentNodes(Object Caller, String packageName, CoreApplication app)
		{
			var parameters = new Dictionary<string, string>{};

			var endpoint = cstrGetBrandContent;

			var str = Communications.PerformRequest(Caller, endpoint, parameters);
			
			return NodeFactory.FromJson(str);
		}

		public static IEnumerable<INode> SearchServices(Object Caller, string Keywords)
		{
			var parameters = new Dictionary<string, string>();
			// Keywords go in the body under "k".
			parameters ["k"] = Keywords;

			var str = Communications.PerformRequest(Caller, cstrSearchServices, parameters);

			return NodeFactory.FromJson(str);
		}

		public static IEnumerable<INode> QueryWithNode(Object Caller, INode node)
		{
			string nodeXML = node.ToXml();

			var parameters = new Dictionary<string, string>();

			// The node is serialised to XML and sent in the body under "Node".
			parameters ["Node"] = nodeXML;			

			var str = Communications.PerformRequest(Caller, cstrQueryWithNode, parameters);

			return NodeFactory.FromJson(str);
		}

		public static IEnumerable<INode> GetWalletAdditionForm(Object Caller, string _secureWalletPickerItemType)
		{
			var parameters = new Dictionary<string, string>();

			parameters ["type"] = _secureWalletPickerItemType;

			var str = Communications.PerformRequest(Caller, cstrGetWalletAdditionForm, parameters);

			return NodeFactory.FromJson(str);
		}

		/// <summary>
		/// A single pending-call slot shared across all threads. PerformRequest fills it on an
		/// authentication-required reply. The four submit helpers below consume and clear it when
		/// their reply's first node is a user, returning the replayed reply instead of their own.
		/// </summary>
		private static Tuple<Object, string, IDictionary<string, string>> postCallBackPerformRequest = null;

		/// <summary>
		/// Posts the node as a Click event. Client actions from the first reply node are applied
		/// for any node type, not only users. When that node is a user, form values are cleared and
		/// a pending call is replayed; for example, a login form submitted after an auth-required
		/// search returns the search results. A null node returns null.
		/// </summary>
		public static IEnumerable<INode> HandleControlClickEvent(Object Caller, INode node)
		{
			if (node != null) 
			{
				var parameters = new Dictionary<string, string> ();

				parameters ["Node"] = node.ToXml ();
				parameters ["Event"] = "Click";

				var endpoint = cstrHandleControlClickEventWithNode;

				var str = Communications.PerformRequest (Caller, endpoint, parameters);

				var reply = NodeFactory.FromJson (str);

				// An empty or unparseable reply skips all action handling, and the parsed empty
				// result is returned.
				if (reply.Count () > 0) {

					CoreApplication app = null;
					app = Caller == null ? null : Communications.GetAppInstanceFromCaller(Caller);

					if (Caller != null) {

						app.HandleClientActions (reply.First (), false, false);

						if (reply.First () is Node.Internal.User) {
							app.FormValues.Clear ();

							if (postCallBackPerformRequest != null) {
								// The replay reuses the stored Caller and the dictionary from the
								// first attempt. Keys added then stay and are sent again unless
								// PerformRequest overwrites them.
								str = Communications.PerformRequest (postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);
								postCallBackPerformRequest = null;
							}
						}
					}
				}

				// Parses str again, so the result is the replayed reply when a replay happened and
				// the click reply otherwise.
				return NodeFactory.FromJson (str);
			}

			return null;
		}

		/// <summary>
		/// Sends a Checkout event for the bucket ID to the plain HandleEvent endpoint. Client
		/// actions are applied only when the reply is a user node, and the pending call is replayed
		/// even when Caller is null.
		/// </summary>
		public static IEnumerable<INode> SubmitBucket(Object Caller, string _bucketID)
		{
			var parameters = new Dictionary<string, string> ();

			parameters ["ControlNodeID"] = _bucketID;
			parameters ["Event"] = "Checkout";			

			var endpoint = cstrHandleControlClickEvent;

			var str = Communications.PerformRequest(Caller, endpoint, parameters);

			var reply = NodeFactory.FromJson(str);

			if(reply.Count() > 0){
				if(reply.First() is Node.Internal.User)
				{
					CoreApplication app = null;

					if(Caller != null){

						app = Communications.GetAppInstanceFromCaller(Caller);
						app.HandleClientActions(reply.First(), false, false);
						app.FormValues.Clear ();
					}

					if (postCallBackPerformRequest != null) {
						str = Communications.PerformRequest(postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);
						postCallBackPerformRequest = null;
					}
				}
			}

			return NodeFactory.FromJson(str);
		}

		public static IEnumerable<INode> GetAccountEditor(Object Caller)
		{
			// A null dictionary is fine here because PerformRequest creates one.
			var str = Communications.PerformRequest(Caller, cstrGetAccountEditor, null);

			return NodeFactory.FromJson(str);
		}

		public static void AddBookmark(Object Caller, INode node, Action<INode> OnSuccess, Action OnFailure)
		{
			var uri = cstrAddBookmark;

			var parameters = new Dictionary<string, string> ();
			parameters ["node"] = node.ToXml ();

			// Passes null instead of Caller, so the bookmark request carries no app-derived
			// headers and skips global handling. OnSuccess receives the first reply node.
			PerformRequestAsync(null, uri, parameters, str => 
				{
					var nodes = NodeFactory.FromJson(str);

					if(nodes.First().Type != "Node.Internal.Error")
					{
						OnSuccess.Invoke(nodes.First());
						return;
					}
					else
					{
						OnFailure.Invoke();
						return;
					}

				}, ex => {

					OnFailure.Invoke();
				});
		}

		public static void RemoveBookmark(Object Caller, INode node, Action<INode> OnSuccess, Action OnFailure)
		{
			var uri = cstrRemoveBookmark;
			
			var parameters = new Dictionary<string, string> ();
			parameters ["node"] = node.ToXml ();
			
			// Same flow as AddBookmark, except that OnSuccess gets back the node that was passed
			// in, not a node from the reply.
			PerformRequestAsync(null, uri, parameters, str => 
				{
					var nodes = NodeFactory.FromJson(str);
					
					if(nodes.First().Type != "Node.Internal.Error")
					{
						OnSuccess.Invoke(node);
						return;
					}
					else
					{
						OnFailure.Invoke();
						return;
					}
					
				}, ex => {
					
					OnFailure.Invoke();
				});
		}

		public static IEnumerable<INode> SubmitAppLinkString(Object Caller, string strAppLinkString, string strContextNodeXML)
		{
			var parameters = new Dictionary<string, string> ();
			// The scanned text goes under "value", with the context node's XML under
			// "contextnode".
			parameters ["value"] = strAppLinkString;
			parameters ["contextnode"] = strContextNodeXML;

			var endpoint = cstrSubmitAppLinkString;

			var str = Communications.PerformRequest(Caller, endpoint, parameters);

			return NodeFactory.FromJson(str);
		}

		/// <summary>
		/// Same flow as SubmitBucket, but it posts the node as a Click event to the with-node
		/// endpoint. It replays any pending call after a user reply.
		/// </summary>
		public static IEnumerable<INode> SubmitBarcodePickerResult(Object Caller, INode Node)
		{
			var parameters = new Dictionary<string, string> ();

			parameters ["Node"] = Node.ToXml ();
			parameters ["Event"] = "Click";

			var endpoint = cstrHandleControlClickEventWithNode;

			var str = Communications.PerformRequest(Caller, endpoint, parameters);

			var reply = NodeFactory.FromJson(str);

			if(reply.Count() > 0){

				if(reply.First() is Node.Internal.User)
				{
					CoreApplication app = null;

					if(Caller != null){

						app = Communications.GetAppInstanceFromCaller(Caller);
						app.HandleClientActions(reply.First(), false, false);
						app.FormValues.Clear();
					}

					if (postCallBackPerformRequest != null) {
						str = Communications.PerformRequest(postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);
						postCallBackPerformRequest = null;
					}
				}
			}

			return NodeFactory.FromJson(str);
		}

		/// <summary>
		/// Identical in flow to SubmitBarcodePickerResult; only the node's content differs.
		/// </summary>
		public static IEnumerable<INode> SubmitPaymentCardPickerResult(Object Caller, INode Node)
		{
			var parameters = new Dictionary<string, string> ();

			parameters ["Node"] = Node.ToXml ();
			parameters ["Event"] = "Click";

			var endpoint = cstrHandleControlClickEventWithNode;

			var str = Communications.PerformRequest(Caller, endpoint, parameters);

			var reply = NodeFactory.FromJson(str);

			if(reply.Count() > 0){
				if(reply.First() is Node.Internal.User)
				{
					CoreApplication app = null;

					if(Caller != null){

						app =  Communications.GetAppInstanceFromCaller(Caller);

						app.HandleClientActions(reply.First(), false, false);
						app.FormValues.Clear ();
					}

					if (postCallBackPerformRequest != null) {
						str = Communications.PerformRequest(postCallBackPerformRequest.Item1, postCallBackPerformRequest.Item2, postCallBackPerformRequest.Item3);
						postCallBackPerformRequest = null;
					}
				}
			}

			return NodeFactory.FromJson(str);
		}

		public static IEnumerable<INode> RequestVoucherUnlock(Object Caller) {

			var parameters = new Dictionary<string, string>{};

			var endpoint = cstrRequestVoucherUnlock;

			// Synchronous; the body holds only the fields PerformRequest adds.
			var strResult = Communications.PerformRequest(Caller, endpoint, parameters);

			return NodeFactory.FromJson(strResult);
		}

		public static void GetAutoCompleteResults(Object Caller, INode node, Action<INode> OnSuccess, Action OnFailure)
		{
			// The text box's postback part-URI ("part://A.B.C" is the endpoint "A/B/C"); the caller
			// sends the typed text with the form values.
			var uri = node.Tags["Style.Cell.PostbackUri"].Substring(7).Replace('.', '/');

			var parameters = new Dictionary<string, string> ();
			parameters ["node"] = node.ToXml ();
			
			// Unlike the bookmark calls, this passes the Caller, so the request carries the app's
			// headers and form values and its reply gets global handling.
			PerformRequestAsync(Caller, uri, parameters, str => 
				{
					var nodes = NodeFactory.FromJson(str);

					if(nodes.First().Type != "Node.Internal.Error")
					{
						OnSuccess.Invoke(nodes.First());
						return;
					}
					else
					{
						OnFailure.Invoke();
						return;
					}

				}, ex => {

					OnFailure.Invoke();
				});
		}

		/// <summary>
		/// Synchronous POST to a caller-supplied relative URL; ServerLogin below does exactly the
		/// same.
		/// </summary>
		public static IEnumerable<INode> GetEndPointUrl(Object Caller, string strUrl)
		{
			var parameters = new Dictionary<string, string>();

			var str = Communications.PerformRequest(Caller, strUrl, parameters);

			return NodeFactory.FromJson(str);
		}

		public static IEnumerable<INode> ServerLogin(Object Caller, string strUrl)
		{
			var parameters = new Dictionary<string, string>();

			var str = Communications.PerformRequest(Caller, strUrl, parameters);

			return NodeFactory.FromJson(str);
		}

		public static void GetRegionChangedGeoTags(Object Caller, string partUri, double latitude, double longitude, float radius, Action<IEnumerable<INode>> OnSuccess, Action OnFailure){

			var apiEndpoint = partUri.Substring(7).Replace('.', '/');

			var dictParams = new Dictionary<string, string>();
			dictParams ["c3-mapregion-latitude"] = latitude.ToString();
			dictParams ["c3-mapregion-longitude"] = longitude.ToString();
			// "n3" keeps three decimals with group separators and follows the current culture; in
			// an English culture 1500.5 becomes "1,500.500".
			dictParams ["c3-mapregion-radius"] = radius.ToString("n3");
			
			// A null Caller, so only location and format are added. OnSuccess receives the whole
			// node list.
			PerformRequestAsync(null, apiEndpoint, dictParams, str => 
				{
					var nodes = NodeFactory.FromJson(str);
					
					if(nodes.First().Type != "Node.Internal.Error")
					{
						OnSuccess.Invoke(nodes);
						return;
					}
					else
					{
						OnFailure.Invoke();
						return;
					}

				}, ex => {

					OnFailure.Invoke();
				});
		}

		private const string cstrGetRegionsForMonitoring = "Galnora/ClientSupport/GetRegionsForMonitoring";

		public static void GetRegionsForMonitoring(Object Caller, Action<string> OnSuccess, Action OnFailure)
		{
			var uri = cstrGetRegionsForMonitoring;
			
			PerformRequestAsync(null, uri, null, str => 
				{
					var nodes = NodeFactory.FromJson(str);
					
					if(nodes.First().Type != "Node.Internal.Error")
					{
						// The monitored regions arrive as the first node's Name string, which is
						// passed on unparsed.
						OnSuccess.Invoke(nodes.First().Name);
						return;
					}
					else
					{
						OnFailure.Invoke();
						return;
					}

				}, ex => {

					OnFailure.Invoke();
				});
		}

		public const string cstrRegisterRegionEvent = "Galnora/ClientSupport/RegisterRegionEvent";

		public static void RegisterRegionEvent(Object Caller, Action<IEnumerable<INode>> OnSuccess, String strEventType, String strAt, String strMonitorRegionID, String strBeaconUUID, String strBeaconMajor, String strBeaconMinor, String strType){

			var uri = cstrRegisterRegionEvent;
			
			var dictParams = new Dictionary<string, string>();
			dictParams ["eventtype"] = strEventType;
			dictParams ["at"] = strAt;
			dictParams ["id"] = strMonitorRegionID;
			dictParams ["uuid"] = strBeaconUUID;
			dictParams ["major"] = strBeaconMajor;
			dictParams ["minor"] = strBeaconMinor;
			dictParams ["type"] = strType;
			
			// Failure handling is asymmetric. An error reply invokes nothing, while a transport
			// failure caches the event for later sending.
			PerformRequestAsync(Caller, uri, dictParams, str => 
				{
					var nodes = NodeFactory.FromJson(str);
					
					if(nodes.First().Type != "Node.Internal.Error")
					{
						OnSuccess.Invoke(nodes);
						return;
					}

				}, ex => {

					//cache the event so it can be sent later
					String strjson = JsonConvert.SerializeObject(dictParams, Newtonsoft.Json.Formatting.None);

					if(Caller != null){
						CoreApplication app = Communications.GetAppInstanceFromCaller(Caller);
						// Each failed event is stored under a fresh GUID key, so repeated failures
						// never overwrite each other. Nothing is cached when Caller is null.
						app.CachedRegisterRegionEvents.Add(System.Guid.NewGuid().ToString(), strjson);

						// Persisting runs on the thread pool, so the failure callback returns
						// without waiting for the write.
						Task.Run(() => { Settings.SerializeCachedRegisteredRegionEvents(app, app.CachedRegisterRegionEvents);});
					}
				});
		}

	}
}
