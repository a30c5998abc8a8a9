using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Newtonsoft.Json;

namespace Core
{
	/// <summary>
	/// The app's persistent key/value settings, kept in the shared preferences "Settings".
	/// </summary>
	public static class Settings
	{
		static ISharedPreferences Preferences(Context context)
		{
			return context.GetSharedPreferences("Settings", FileCreationMode.Private);
		}

		public static string GetSetting(Context context, string key)
		{
			return Preferences(context).GetString(key, string.Empty);
		}

		public static string GetSetting(Context context, string key, string defaultValue)
		{
			var value = GetSetting(context, key);
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		public static void SaveSetting(Context context, string key, string value)
		{
			Preferences(context).Edit().PutString(key, value).Commit();
		}

		/// <summary>
		/// Keeps the user a login answered with, and the auth header made from its token.
		/// </summary>
		public static void SaveUserSettings(Context context, IEnumerable<INode> nodes)
		{
			var user = nodes.First();
			SaveSetting(context, "UserNode", user.ToJsonObject().ToString(Formatting.None));
			SaveSetting(context, "AuthHeader", Utilities.Security.GenerateAuthHeader(user.ID, user["AuthToken"]));
		}

		public static void SerializeCachedRegisteredRegionEvents(CoreApplication app, Dictionary<string, string> events)
		{
			lock (events)
				SaveSetting(app, "CachedRegisterRegionEvents", JsonConvert.SerializeObject(events));
		}
	}
}
