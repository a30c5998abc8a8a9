using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// A card (or other item) kept in the wallet on the device; JSON holds its data, with an
	/// "expires" date.
	/// </summary>
	public class SecureWalletItem
	{
		public int rowID;
		public string ItemType;
		public string Name;
		public string JSON;
	}

	/// <summary>
	/// The wallet items, kept in a file in the app's data folder.
	/// </summary>
	public class SecureWalletItemRepository
	{
		readonly string path;

		public SecureWalletItemRepository(Context context)
		{
			path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SecureWallet.json");
		}

		List<SecureWalletItem> Load()
		{
			return File.Exists(path) ? JsonConvert.DeserializeObject<List<SecureWalletItem>>(File.ReadAllText(path)) : new List<SecureWalletItem>();
		}

		public IList<SecureWalletItem> GetAllWalletItems(string itemType)
		{
			lock (this)
				return Load().Where(item => item.ItemType == itemType).ToList();
		}

		/// <summary>
		/// Adds an item given as {"type": …, "name": …, "data": {…}}.
		/// </summary>
		public void Save(JObject item)
		{
			lock (this)
			{
				var items = Load();
				items.Add(new SecureWalletItem
				{
					rowID = items.Count == 0 ? 1 : items.Max(i => i.rowID) + 1,
					ItemType = (string)item["type"],
					Name = (string)item["name"],
					JSON = item["data"].ToString(Formatting.None)
				});
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, JsonConvert.SerializeObject(items));
			}
		}
	}
}
