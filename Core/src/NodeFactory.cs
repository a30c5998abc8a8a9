using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// Builds nodes from the server's JSON: the Type string names the nested Node class.
	/// </summary>
	public static class NodeFactory
	{
		public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

		public static INode GetNode(JObject json)
		{
			var node = (INode)json.ToObject(NodeClass((string)json["Type"]), Serializer);
			node.Type = node.Type ?? "Node";
			node.Tags = node.Tags ?? new Dictionary<string, string>();
			node.AncestorIDs = node.AncestorIDs ?? new List<string>();
			return node;
		}

		/// <summary>
		/// The class for a Type string; a kind this app does not know reads as its nearest known
		/// parent kind, at the least a plain Node.
		/// </summary>
		static Type NodeClass(string type)
		{
			var parts = (type ?? "Node").Split('.').ToList();
			for (; parts.Count > 1; parts.RemoveAt(parts.Count - 1))
			{
				var nodeClass = typeof(Node).Assembly.GetType("Core." + string.Join("+", parts));
				if (nodeClass != null && typeof(INode).IsAssignableFrom(nodeClass))
					return nodeClass;
			}
			return typeof(Node);
		}

		/// <summary>
		/// Reads a reply: a JSON array of nodes.
		/// </summary>
		public static IEnumerable<INode> FromJson(string json)
		{
			return JArray.Parse(json).OfType<JObject>().Select(GetNode).ToList();
		}

		/// <summary>
		/// Fetches the nodes a part-URI ("part://A.B.C" is the endpoint "A/B/C") answers with.
		/// </summary>
		public static void FetchNodesWithPartUri(object caller, string partUri, Action<IEnumerable<INode>> onCompletion, Action<Exception> onFailure)
		{
			var endpoint = partUri.Substring(7).Replace('.', '/');
			Communications.PerformRequestAsync(caller, endpoint, new Dictionary<string, string>(), str =>
				{
					IEnumerable<INode> nodes;
					try
					{
						nodes = FromJson(str);
					}
					catch (Exception ex)
					{
						onFailure(ex);
						return;
					}
					onCompletion(nodes);
				}, onFailure);
		}
	}
}
