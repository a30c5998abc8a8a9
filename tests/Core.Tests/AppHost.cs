using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
	/// <summary>
	/// Starts the backend stand-in once, and the app on the device stand-in with a fresh data
	/// folder, pointed at it.
	/// </summary>
	public static class AppHost
	{
		static Server.Backend backend;

		public static Server.Backend Backend
		{
			get { return backend ?? (backend = Server.Program.Start(0, null)); }
		}

		public static string NewDataDir()
		{
			return Path.Combine(Path.GetTempPath(), "core-tests", Guid.NewGuid().ToString("N"));
		}

		public static CoreApplication Boot(string dataDir = null)
		{
			Device.Network = NetworkState.Connected;
			Device.LastLocation = null;
			Device.Boot(typeof(CoreApplication).Assembly, dataDir ?? NewDataDir(), new Dictionary<string, string> { { "HostRoot", Backend.Root } });
			return (CoreApplication)Device.App;
		}

		/// <summary>
		/// Waits until the screen shows the text, and returns the screen.
		/// </summary>
		public static string ScreenWith(string text)
		{
			Device.Until(() => Find(text) != null);
			return Screen.Dump();
		}

		public static Android.Views.View Find(string idOrText)
		{
			return Device.Find(idOrText);
		}

		public static void AssertInOrder(string screen, params string[] texts)
		{
			int at = -1;
			foreach (var text in texts)
			{
				int next = screen.IndexOf(text, at + 1, StringComparison.Ordinal);
				Xunit.Assert.True(next > at, text + " is not in order in:\n" + screen);
				at = next;
			}
		}

		public static void Tap(string idOrText)
		{
			Device.Tap(Find(idOrText) ?? throw new ArgumentException(idOrText + " is not on the screen:\n" + Screen.Dump()));
		}
	}
}
