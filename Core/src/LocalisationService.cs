using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Newtonsoft.Json;

namespace Core
{
	/// <summary>
	/// The app's strings: English from the assets, a language's translations from the
	/// Strings_ISO.json file saved when they were downloaded.
	/// </summary>
	public class LocalisationService
	{
		public class Language
		{
			public string Name;
			public string ISO;
			public string Active;
			public string Locale;
		}

		readonly Context context;
		readonly Dictionary<string, string> english;
		Dictionary<string, string> strings;
		string stringsPath;

		public List<Language> AvailableLanguages = new List<Language>();

		public string CurrentLocale { get; private set; }

		string currentLanguage;

		public LocalisationService(Context context)
		{
			this.context = context;
			using (var reader = new StreamReader(context.Assets.Open("Strings.json")))
				english = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
			SetCurrentLanguage(Settings.GetSetting(context, "Language", "en"), Settings.GetSetting(context, "Locale", "GB"));
		}

		public string GetCurrentLanguage()
		{
			return currentLanguage;
		}

		/// <summary>
		/// The current language's string, else the English one. Throws KeyNotFoundException for
		/// a key the strings do not hold. The translations are read once their file is there.
		/// </summary>
		public string GetStringWithKey(string key)
		{
			if (strings == null && File.Exists(stringsPath))
				strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(stringsPath));
			string value;
			return strings != null && strings.TryGetValue(key, out value) ? value : english[key];
		}

		public void SetCurrentLanguage(string iso)
		{
			var language = AvailableLanguages.Find(l => l.ISO == iso);
			SetCurrentLanguage(iso, language != null ? language.Locale : CurrentLocale);
		}

		void SetCurrentLanguage(string iso, string locale)
		{
			currentLanguage = iso;
			CurrentLocale = locale;
			Settings.SaveSetting(context, "Language", iso);
			Settings.SaveSetting(context, "Locale", locale);
			stringsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Strings_" + iso + ".json");
			strings = null;
		}
	}
}
