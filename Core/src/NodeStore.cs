using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// The app's node cache: nodes by ID with a parent index, kept as JSON so that every read
	/// hands out a copy; changes are stored back with Update. SaveToCache writes it to the app's
	/// data folder, and a new store reads that file back.
	/// </summary>
	public class NodeStore
	{
		readonly object sync = new object();
		readonly Dictionary<string, JObject> nodes = new Dictionary<string, JObject>();
		readonly Dictionary<string, List<string>> children = new Dictionary<string, List<string>>();

		readonly string CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NodeStore.json");

		public NodeStore()
		{
			if (File.Exists(CachePath))
			{
				foreach (JObject json in JArray.Parse(File.ReadAllText(CachePath)))
					Put(json);
			}
		}

		void Put(JObject json)
		{
			string id = (string)json["ID"];
			Remove(id);
			nodes[id] = json;
			string parentID = (string)json["ParentID"] ?? string.Empty;
			if (!children.ContainsKey(parentID))
				children[parentID] = new List<string>();
			children[parentID].Add(id);
		}

		void Remove(string id)
		{
			JObject old;
			if (nodes.TryGetValue(id, out old))
			{
				children[(string)old["ParentID"] ?? string.Empty].Remove(id);
				nodes.Remove(id);
			}
		}

		public INode NodeWithID(string id)
		{
			lock (sync)
			{
				JObject json;
				return id != null && nodes.TryGetValue(id, out json) ? NodeFactory.GetNode((JObject)json.DeepClone()) : null;
			}
		}

		public IEnumerable<INode> Children(string parentId)
		{
			lock (sync)
			{
				List<string> ids;
				if (parentId == null || !children.TryGetValue(parentId, out ids))
					return new List<INode>();
				return ids.Select(id => NodeFactory.GetNode((JObject)nodes[id].DeepClone())).ToList();
			}
		}

		/// <summary>
		/// Every node below the given one, parents before children, of the given Type (all when
		/// type is null).
		/// </summary>
		public IEnumerable<INode> Descendants(string id, string type)
		{
			var found = new List<INode>();
			foreach (var child in Children(id))
			{
				if (type == null || child.Type == type)
					found.Add(child);
				found.AddRange(Descendants(child.ID, type));
			}
			return found;
		}

		/// <summary>
		/// The stored vouchers (the voucher nodes themselves, not their cells).
		/// </summary>
		public IEnumerable<INode> Tickets()
		{
			lock (sync)
			{
				return nodes.Values.Select(json => NodeFactory.GetNode((JObject)json.DeepClone())).Where(node => node.GetType() == typeof(Node.Voucher)).ToList();
			}
		}

		public Task Add(INode node)
		{
			return Add(new[] { node }, false, false, false, true);
		}

		/// <summary>
		/// Stores nodes. clearStore empties the store first; removeMissingChildren drops the stored
		/// children of the first node, and of the new nodes below it, that the new nodes no longer
		/// hold; overwriteExisting replaces nodes already stored (else they are kept), but not a
		/// voucher's activation on this device; saveToCache writes the cache afterwards.
		/// </summary>
		public Task Add(IEnumerable<INode> newNodes, bool clearStore, bool removeMissingChildren, bool saveToCache, bool overwriteExisting)
		{
			var list = newNodes.ToList();
			lock (sync)
			{
				if (clearStore)
				{
					nodes.Clear();
					children.Clear();
				}
				if (removeMissingChildren && list.Count > 0)
				{
					var ids = new HashSet<string>(list.Select(n => n.ID));
					var below = list.ToLookup(n => n.ParentID ?? string.Empty);
					// The first node and each node of the reply below it (groups, dictionaries)
					// keep just the children that the reply gives them.
					var parentIDs = new Stack<string>(new[] { list[0].ID });
					while (parentIDs.Count > 0)
					{
						var parentID = parentIDs.Pop();
						List<string> stored;
						if (children.TryGetValue(parentID, out stored))
							stored.Where(id => !ids.Contains(id)).ToList().ForEach(Remove);
						foreach (var child in below[parentID])
							parentIDs.Push(child.ID);
					}
				}
				foreach (var node in list)
				{
					if (!overwriteExisting && nodes.ContainsKey(node.ID))
						continue;
					var json = node.ToJsonObject();
					// The device's own activation of a voucher outlives a new copy from the server.
					JObject old;
					if (node is Node.Voucher && nodes.TryGetValue(node.ID, out old) && (DateTime)old["Activated"] > ((Node.Voucher)node).Activated)
					{
						foreach (var field in new[] { "Activated", "Expiry", "ForceExpired" })
							json[field] = old[field];
					}
					Put(json);
				}
			}
			return saveToCache ? SaveToCache() : Task.CompletedTask;
		}

		public void Update(INode node)
		{
			lock (sync)
				Put(node.ToJsonObject());
		}

		public Task SaveToCache()
		{
			return Task.Run(() =>
				{
					lock (sync)
					{
						Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
						File.WriteAllText(CachePath, new JArray(nodes.Values).ToString(Newtonsoft.Json.Formatting.None));
					}
				});
		}
	}
}
