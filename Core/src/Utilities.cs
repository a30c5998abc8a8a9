using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core
{
	/// <summary>
	/// Helpers shared by the screens, the cells and the requests.
	/// </summary>
	public static partial class Utilities
	{
		public enum DeviceConnectionStatus
		{
			Connected,
			Connecting,
			NotConnected
		}

		/// <summary>
		/// Wraps a managed value so that it can be kept in a view's Tag.
		/// </summary>
		public class JavaLangObjectWrapper<T> : Java.Lang.Object
		{
			public T Value { get; private set; }

			public JavaLangObjectWrapper(T value)
			{
				Value = value;
			}
		}

		public static class Security
		{
			/// <summary>
			/// "userID:hex SHA-256 of userID:authToken", which the server checks against the token
			/// it issued.
			/// </summary>
			public static string GenerateAuthHeader(string userId, string authToken)
			{
				using (var sha = SHA256.Create())
				{
					var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(userId + ":" + authToken));
					return userId + ":" + string.Concat(hash.Select(b => b.ToString("x2")));
				}
			}
		}

		public static void ConsoleLog(object message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// "#RRGGBB" or "#AARRGGBB" (the "#" may be left out).
		/// </summary>
		public static Color GetColorFromHexString(string hex)
		{
			return Color.ParseColor(hex.StartsWith("#") ? hex : "#" + hex);
		}

		public static DeviceConnectionStatus DeviceIsConnected(Context context)
		{
			var network = ((ConnectivityManager)context.GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;
			if (network != null && network.IsConnected)
				return DeviceConnectionStatus.Connected;
			return network != null && network.IsConnectedOrConnecting ? DeviceConnectionStatus.Connecting : DeviceConnectionStatus.NotConnected;
		}

		/// <summary>
		/// Decodes HTML entities and trims the text.
		/// </summary>
		public static string CleanText(string text)
		{
			return WebUtility.HtmlDecode(text ?? string.Empty).Trim();
		}

		/// <summary>
		/// Removes everything between '&lt;' and '&gt;'.
		/// </summary>
		public static string StripTagsCharArray(string source)
		{
			var result = new StringBuilder(source.Length);
			bool inside = false;
			foreach (char c in source)
			{
				if (c == '<')
					inside = true;
				else if (c == '>')
					inside = false;
				else if (!inside)
					result.Append(c);
			}
			return result.ToString();
		}

		public static string RandomHexString()
		{
			return "#" + Random.Shared.Next(0x1000000).ToString("X6");
		}

		/// <summary>
		/// Registers with the push service and sends the token to the server.
		/// </summary>
		public static void RegisterForGCM(CoreApplication app)
		{
			PushSharp.Client.PushClient.Register(app, app.PackageName);
			var token = PushSharp.Client.PushClient.GetRegistrationId(app);
			if (!string.IsNullOrEmpty(token))
				Communications.RegisterGCM(app, token);
		}

		/// <summary>
		/// A copy of the node whose script-driven values are evaluated: each tag
		/// "Node.Javascript.X" holds a script whose result becomes the field X (Name, Desc, …) or,
		/// when the node has no such field, the tag X. Scripts see the globals set before, such as
		/// "voucher" or "item".
		/// </summary>
		public static INode CopyWithExecutableProperties(CoreApplication app, INode node)
		{
			var json = node.ToJsonObject();
			foreach (var tag in node.GetAllTags().Where(t => t.Key.StartsWith("Node.Javascript.")).ToList())
			{
				var field = tag.Key.Substring("Node.Javascript.".Length);
				var value = app.jsEngine.Execute(tag.Value).GetCompletionValue().ToString();
				if (json[field] != null || field == "Name" || field == "Desc")
					json[field] = value;
				else
					json["Tags"][field] = value;
			}
			return NodeFactory.GetNode(json);
		}
	}
}
