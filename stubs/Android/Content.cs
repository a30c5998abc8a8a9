// Stand-in of the Android platform (Android.Content, .PM, .Res, Android.OS, .Net, .Locations, .Media, .Provider): contexts, intents, bundles, preferences and device services, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using AndroidHost;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string LayoutInflaterService = "layout_inflater";
		public const string InputMethodService = "input_method";
		public const string ConnectivityService = "connectivity";
		public const string LocationService = "location";

		public string PackageName => Device.PackageName;
		public PackageManager PackageManager { get; } = new PackageManager();
		public Context ApplicationContext => Android.App.Application.Context;
		public AssetManager Assets { get; } = new AssetManager();
		public Resources Resources { get; } = new Resources();
		public ContentResolver ContentResolver { get; } = new ContentResolver();

		public Java.Lang.Object GetSystemService(string name)
		{
			switch (name)
			{
				case LayoutInflaterService: return LayoutInflater.From(this);
				case InputMethodService: return new InputMethodManager();
				case ConnectivityService: return new ConnectivityManager();
				case LocationService: return new LocationManager();
				default: return null;
			}
		}

		/// <summary>
		/// Does nothing here, while on Android SetTheme sets the theme this context uses.
		/// </summary>
		public void SetTheme(int resid) { }
		public void StartActivity(Intent intent) => Device.StartIntent(intent);
		/// <summary>
		/// The options bundle is dropped, so launch animations are not applied as they would be on
		/// Android.
		/// </summary>
		public void StartActivity(Intent intent, Bundle options) => Device.StartIntent(intent);
		public ComponentName StartService(Intent service)
		{
			// Each call builds a new service and runs OnCreate, with flags 0 and startId always 1.
			// On Android a running service is reused and gets only OnStartCommand, and each start
			// gets the next startId.
			Device.Post(() =>
			{
				var s = (Android.App.Service)Activator.CreateInstance(service.Class, true);
				s.OnCreate();
				s.OnStartCommand(service, 0, 1);
			});
			// Always gives an empty ComponentName, where Android returns the started service's
			// component.
			return new ComponentName();
		}
		/// <summary>
		/// The mode argument is ignored.
		/// </summary>
		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Prefs.Get(name);
	}

	public class ContextWrapper : Context { }

	public class ComponentName : Java.Lang.Object { }

	[Flags]
	public enum ActivityFlags { NewTask = 0x10000000 }

	public enum FileCreationMode { Private = 0 }

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		readonly Dictionary<string, object> extras = new Dictionary<string, object>();
		internal Type Class;

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, Type type) { Class = type; }

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public ActivityFlags Flags { get; set; }
		public string Type { get; private set; }

		public Intent SetClass(Context packageContext, System.Type type) { Class = type; return this; }
		public Intent SetType(string type) { Type = type; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, float value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, IParcelable value) { extras[name] = value; return this; }
		public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
		public float GetFloatExtra(string name, float defaultValue) => extras.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
		public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public interface ISharedPreferences
	{
		string GetString(string key, string defValue);
		bool GetBoolean(string key, bool defValue);
		int GetInt(string key, int defValue);
		bool Contains(string key);
		IDictionary<string, object> All { get; }
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor Remove(string key);
		ISharedPreferencesEditor Clear();
		bool Commit();
		void Apply();
	}

	// Opens a file:// URI or a plain path.
	public class ContentResolver : Java.Lang.Object
	{
		internal ContentResolver() { }
		public Stream OpenInputStream(Android.Net.Uri uri)
		{
			var text = uri.ToString();
			return File.OpenRead(global::System.Uri.TryCreate(text, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : text);
		}
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum PackageInfoFlags { MetaData = 128 }

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
		public int VersionCode { get; set; }
		public string VersionName { get; set; }
	}

	public class PackageManager : Java.Lang.Object
	{
		internal PackageManager() { }
		/// <summary>
		/// Any package name gets the app's own version, and flags are ignored. Android throws
		/// NameNotFoundException for a package that is not installed.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
			new PackageInfo { PackageName = packageName, VersionCode = AppPackage.VersionCode, VersionName = AppPackage.VersionName };
	}
}

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		internal Resources() { }
		public Color GetColor(int id) => AppPackage.GetColor(id);
		public Drawable GetDrawable(int id) => AppPackage.GetDrawable(id);
		public DisplayMetrics DisplayMetrics => Device.Metrics;
	}

	public class AssetManager : Java.Lang.Object
	{
		internal AssetManager() { }
		public Stream Open(string fileName) => AppPackage.Asset(fileName);
		public string[] List(string path) => AppPackage.AssetList(path);
	}
}

namespace Android.OS
{
	public interface IParcelable : Android.Runtime.IJavaObject { }
	public interface IBinder : Android.Runtime.IJavaObject { }

	public sealed class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> map = new Dictionary<string, object>();
		public void PutString(string key, string value) => map[key] = value;
		public void PutInt(string key, int value) => map[key] = value;
		public string GetString(string key) => map.TryGetValue(key, out var v) ? v as string : null;
		public int GetInt(string key) => map.TryGetValue(key, out var v) && v is int i ? i : 0;
	}

	public enum BuildVersionCodes { }

	public static class Build
	{
		/// <summary>
		/// These are fixed values whatever the device: the model, release 5.0 and API level 21.
		/// </summary>
		public static string Model => "Stand-in";

		public static class VERSION
		{
			public static string Release => "5.0";
			public static BuildVersionCodes SdkInt => (BuildVersionCodes)21;
		}
	}
}

namespace Android.Net
{
	public abstract class Uri : Java.Lang.Object
	{
		public static Uri Parse(string uriString) => new TextUri(uriString);
		public abstract string Path { get; }

		sealed class TextUri : Uri
		{
			readonly string text;
			internal TextUri(string text) { this.text = text; }
			public override string Path => global::System.Uri.TryCreate(text, UriKind.Absolute, out var u) ? (u.IsFile ? u.LocalPath : global::System.Uri.UnescapeDataString(u.AbsolutePath)) : text;
			public override string ToString() => text;
		}
	}

	public class NetworkInfo : Java.Lang.Object
	{
		internal NetworkInfo(bool connected) { IsConnected = connected; }
		public bool IsConnected { get; }
		public bool IsConnectedOrConnecting => true;
	}

	// From Device.Network: no active network when disconnected.
	public class ConnectivityManager : Java.Lang.Object
	{
		internal ConnectivityManager() { }
		public NetworkInfo ActiveNetworkInfo => Device.Network == NetworkState.Disconnected ? null : new NetworkInfo(Device.Network == NetworkState.Connected);
	}
}

namespace Android.Locations
{
	public class Location : Java.Lang.Object
	{
		public Location(string provider) { Provider = provider; }
		public string Provider { get; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	// The last fix is Device.LastLocation, whatever the provider.
	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";
		internal LocationManager() { }
		public Location GetLastKnownLocation(string provider) => Device.LastLocation;
	}
}

namespace Android.Media
{
	// Plays nothing. As on Android, Start() after Stop() throws until Prepare() (the player is no longer prepared).
	public class MediaPlayer : Java.Lang.Object
	{
		bool prepared = true;
		MediaPlayer() { }

		public static MediaPlayer Create(Context context, int resid) =>
			AppPackage.HasRaw(resid) ? new MediaPlayer() : throw new InvalidOperationException("android.content.res.Resources$NotFoundException: raw resource #0x" + resid.ToString("x"));

		public bool IsPlaying { get; private set; }

		public void Start()
		{
			if (!prepared)
				throw new InvalidOperationException("java.lang.IllegalStateException: MediaPlayer start called in an invalid state");
			IsPlaying = true;
		}

		public void Stop()
		{
			IsPlaying = false;
			prepared = false;
		}

		public void Prepare()
		{
			prepared = true;
		}

		/// <summary>
		/// After Release, Prepare here makes the player usable again, whereas Android throws
		/// IllegalStateException for a released player.
		/// </summary>
		public void Release()
		{
			IsPlaying = false;
			prepared = false;
		}
	}
}

namespace Android.Provider
{
	public sealed class Settings
	{
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
	}
}
