using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Core
{
	/// <summary>
	/// Runs the requests behind navigation actions and opens what they answer.
	/// </summary>
	public static class NavigationProcessor
	{
		/// <summary>
		/// Runs the request named by "InitType" (HandleControlClickEvent with "ControlNodeID",
		/// SubmitBucket with "BucketID", GetWalletAdditionForm with "SecureWalletPickerItemType"),
		/// stores the reply and calls back, off the UI thread, with its first node. An error reply
		/// is shown as a toast; a login reply opens nothing, or the page of the request it replayed.
		/// A reply with no page (an error, a login, a failed request) calls back with null.
		/// </summary>
		public static void GetNodeForNavAction(Dictionary<string, string> request, ABS_Browser_Activity activity, Action<INode> onNode)
		{
			var app = (CoreApplication)activity.Application;
			Task.Run(async () =>
				{
					try
					{
						IEnumerable<INode> nodes;
						switch (request["InitType"])
						{
							case "HandleControlClickEvent":
								var control = app.NodeStore.NodeWithID(request["ControlNodeID"]) ?? new Node { ID = request["ControlNodeID"], Type = "Node" };
								nodes = Communications.HandleControlClickEvent(activity, control);
								break;
							case "SubmitBucket":
								nodes = Communications.SubmitBucket(activity, request["BucketID"]);
								break;
							case "GetWalletAdditionForm":
								nodes = Communications.GetWalletAdditionForm(activity, request["SecureWalletPickerItemType"]);
								break;
							default:
								throw new ArgumentException("Unknown navigation action " + request["InitType"]);
						}
						var first = nodes.First();
						if (first is Node.Internal.Error)
						{
							activity.RunOnUiThread(() => activity.ShowToast(first.Name));
							onNode(null);
							return;
						}
						if (first is Node.Internal.User)
						{
							onNode(null);
							return;
						}
						await app.NodeStore.Add(nodes, false, true, true, true);
						// A login finished the form's activity: the replayed request's page opens from it.
						if (activity.IsFinishing)
							activity.RunOnUiThread(() => Open(first, activity));
						else
							onNode(first);
					}
					catch (Exception ex)
					{
						Utilities.ConsoleLog(ex);
						activity.RunOnUiThread(() => activity.ShowToast(app.Localisation.GetStringWithKey("UnableToContactServer")));
						onNode(null);
					}
				});
		}

		public static void GetNodeIDForNavAction(Dictionary<string, string> request, ABS_Browser_Activity activity, Action<string> onNodeID)
		{
			GetNodeForNavAction(request, activity, node =>
				{
					if (node != null)
						onNodeID(node.ID);
				});
		}

		/// <summary>
		/// Opens a link: its LinkNodeID's page, or its LinkUri (a web address opens in the
		/// browser, anything else names a node).
		/// </summary>
		public static void StartNavigationIntent(INode node, ABS_Browser_Activity activity)
		{
			var target = node["LinkNodeID"] ?? node["LinkUri"];
			if (string.IsNullOrEmpty(target))
				return;
			if (target.StartsWith("http://") || target.StartsWith("https://"))
				activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(target)));
			else
				OpenNode(activity, target);
		}

		/// <summary>
		/// Opens a reply node: a link as a link, any other node as its page.
		/// </summary>
		public static void Open(INode node, ABS_Browser_Activity activity)
		{
			if (node is Node.Link)
				StartNavigationIntent(node, activity);
			else
				OpenNode(activity, node.ID);
		}

		public static void OpenNode(Activity activity, string nodeID)
		{
			var intent = new Intent();
			intent.SetClass(activity, typeof(ABS_Browser_Activity));
			intent.PutExtra("NodeID", nodeID);
			activity.StartActivity(intent);
		}

		/// <summary>
		/// Fetches the server's login form and opens it.
		/// </summary>
		public static void OpenLoginForm(ABS_Browser_Activity activity)
		{
			var app = (CoreApplication)activity.Application;
			Task.Run(async () =>
				{
					try
					{
						var nodes = Communications.GetEndPointUrl(activity, "Galnora/ClientSupport/GetAuthenticationForm?AppBrand=" + activity.PackageName);
						await app.NodeStore.Add(nodes, false, true, true, true);
						activity.RunOnUiThread(() => OpenNode(activity, nodes.First().ID));
					}
					catch (Exception ex)
					{
						Utilities.ConsoleLog(ex);
					}
				});
		}
	}
}
