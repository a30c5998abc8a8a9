/*
 * Takes the application's queued image URIs and downloads each into the image cache on a
 * background task, logging a failed URI and going on, then stops the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Core
{
	/// <summary>
	/// Downloads the queued image URIs into the image cache in the background.
	/// </summary>
	[Service]
	public class ImagePrefetchService : Service
	{
		public override IBinder OnBind(Intent intent)
		{
			return null;
		}

		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			var app = (CoreApplication)Application;
			List<string> uris;
			// Copying then clearing under the lock gives this run its own list, so the loop runs
			// unlocked.
			lock (app.ImagePrefetchUris)
			{
				uris = app.ImagePrefetchUris.ToList();
				app.ImagePrefetchUris.Clear();
			}
			Task.Run(() =>
				{
					foreach (var uri in uris)
					{
						try
						{
							BrowserViewHelper.GetImageBytes(uri, true);
						}
						catch (Exception ex)
						{
							Utilities.ConsoleLog(ex);
						}
					}
					StopSelf();
				});
			return StartCommandResult.NotSticky;
		}
	}
}
