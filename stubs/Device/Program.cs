// The device: does the host's part of starting the app (the [Application], then the launcher
// activity) and lets a user drive it with typed commands, printing the screen as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using AndroidHost;

namespace Device
{
	public static class Program
	{
		const string Help = @"commands (a view is its id, id:n for the n-th with that id, or its text; quote text with spaces):
  screen | tap <view> | type <view> <text> | pick <spinner> <row number or text>
  dialog <button> | date <yyyy-mm-dd> | time <hh:mm> | back | refresh | drawer
  scroll <scrollview> <y> | scrollend <scrollview> | start <activity> [Key=Value ...]
  image <file> | noimage | scan <text> | noscan | location <lat> <long> | network connected|connecting|off
  wait <seconds> | quit";

		static TextWriter screen;

		public static int Main(string[] args)
		{
			string dataDir = "device-data";
			var settings = new Dictionary<string, string>();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--data")
					dataDir = args[++i];
				else if (args[i].Contains('='))
					settings[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
			}
			// The app's own output goes to the log (stderr); the screen goes to stdout.
			screen = Console.Out;
			Console.SetOut(Console.Error);

			AndroidHost.Device.Boot(Assembly.Load("Core"), dataDir, settings);
			Print();
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
				if (words.Count == 0)
					continue;
				if (words[0] == "quit")
					break;
				try
				{
					if (Run(words))
						Print();
				}
				catch (Exception ex)
				{
					screen.WriteLine("error: " + ex.Message);
				}
			}
			return 0;
		}

		// "id:n" is the n-th view with that id.
		static View Find(string viewName)
		{
			var nth = Regex.Match(viewName, "^(\\w+):(\\d+)$");
			var view = nth.Success ? AndroidHost.Device.FindAll(nth.Groups[1].Value).ElementAtOrDefault(int.Parse(nth.Groups[2].Value) - 1) : AndroidHost.Device.Find(viewName);
			return view ?? throw new ArgumentException("no view " + viewName + " on the screen");
		}

		static Dialog TopDialog
		{
			get { return AndroidHost.Device.Dialogs.LastOrDefault() ?? throw new InvalidOperationException("no dialog is open"); }
		}

		// Runs one command; false when there is nothing new to show.
		static bool Run(List<string> w)
		{
			switch (w[0])
			{
				case "help":
					screen.WriteLine(Help);
					return false;
				case "screen":
					return true;
				case "tap":
					AndroidHost.Device.Tap(Find(w[1]));
					break;
				case "type":
					AndroidHost.Device.Type((TextView)Find(w[1]), string.Join(" ", w.Skip(2)));
					break;
				case "pick":
					var spinner = (Spinner)Find(w[1]);
					int row;
					if (!int.TryParse(w[2], out row))
						row = AndroidHost.Device.Invoke(() => Enumerable.Range(0, spinner.Adapter.Count).First(i => spinner.Adapter.GetItem(i).ToString() == w[2]));
					AndroidHost.Device.Select(spinner, row);
					break;
				case "dialog":
					AndroidHost.Device.PressDialogButton(TopDialog, w[1]);
					break;
				case "date":
					var date = DateTime.ParseExact(w[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
					AndroidHost.Device.PickDate((DatePickerDialog)TopDialog, date.Year, date.Month, date.Day);
					break;
				case "time":
					var time = TimeSpan.ParseExact(w[1], "hh\\:mm", CultureInfo.InvariantCulture);
					AndroidHost.Device.PickTime((TimePickerDialog)TopDialog, time.Hours, time.Minutes);
					break;
				case "back":
					AndroidHost.Device.Back();
					break;
				case "refresh":
					AndroidHost.Device.Refresh();
					break;
				case "drawer":
					AndroidHost.Device.Invoke(() =>
						{
							var drawer = FindDrawer(AndroidHost.Device.CurrentActivity.Window.DecorView);
							drawer.OpenDrawer(drawer.GetChildAt(drawer.ChildCount - 1));
						});
					break;
				case "scroll":
					AndroidHost.Device.Scroll((ScrollView)Find(w[1]), int.Parse(w[2]));
					break;
				case "scrollend":
					AndroidHost.Device.ScrollToEnd((ScrollView)Find(w[1]));
					break;
				case "start":
					AndroidHost.Device.StartActivity(w[1], w.Skip(2).ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1)));
					break;
				case "image":
					AndroidHost.Device.AnswerPendingResult(Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + Path.GetFullPath(w[1])) });
					break;
				case "noimage":
					AndroidHost.Device.AnswerPendingResult(Result.Canceled, null);
					break;
				case "scan":
					AndroidHost.Device.AnswerScan(string.Join(" ", w.Skip(1)));
					break;
				case "noscan":
					AndroidHost.Device.AnswerScan(null);
					break;
				case "location":
					AndroidHost.Device.LastLocation = new Location(LocationManager.GpsProvider) { Latitude = double.Parse(w[1], CultureInfo.InvariantCulture), Longitude = double.Parse(w[2], CultureInfo.InvariantCulture) };
					return false;
				case "network":
					AndroidHost.Device.Network = w[1] == "off" ? NetworkState.Disconnected : w[1] == "connecting" ? NetworkState.Connecting : NetworkState.Connected;
					return false;
				case "wait":
					System.Threading.Thread.Sleep((int)(double.Parse(w[1], CultureInfo.InvariantCulture) * 1000));
					break;
				default:
					screen.WriteLine("unknown command; try help");
					return false;
			}
			return true;
		}

		static DrawerLayout FindDrawer(View view)
		{
			if (view is DrawerLayout)
				return (DrawerLayout)view;
			var group = view as ViewGroup;
			for (int i = 0; group != null && i < group.ChildCount; i++)
			{
				var drawer = FindDrawer(group.GetChildAt(i));
				if (drawer != null)
					return drawer;
			}
			return null;
		}

		// Waits until no request is in flight, the UI thread is idle and the screen has stayed
		// the same for a moment (10 s at most), then prints it.
		static void Print()
		{
			var end = DateTime.UtcNow.AddSeconds(10);
			string last = null, now = Settle(end);
			while (now != last && DateTime.UtcNow < end)
			{
				System.Threading.Thread.Sleep(250);
				last = now;
				now = Settle(end);
			}
			screen.WriteLine(AndroidHost.Screen.Dump());
			screen.WriteLine("> ");
			screen.Flush();
		}

		// The app's requests, and its work on their replies, run on pool threads.
		static string Settle(DateTime end)
		{
			while (!(AndroidHost.Device.WaitIdle() && PoolIdle()) && DateTime.UtcNow < end)
				System.Threading.Thread.Sleep(20);
			return AndroidHost.Device.Invoke(() => AndroidHost.Device.Activities.Count + string.Join(",", AndroidHost.Device.Dialogs.Select(d => d.Title)) + AndroidHost.Device.Toasts.Count + AndroidHost.Device.OpenedIntents.Count + Signature(AndroidHost.Device.CurrentActivity?.Window.DecorView));
		}

		static bool PoolIdle()
		{
			System.Threading.ThreadPool.GetMaxThreads(out int max, out _);
			System.Threading.ThreadPool.GetAvailableThreads(out int available, out _);
			return max == available && System.Threading.ThreadPool.PendingWorkItemCount == 0;
		}

		// The visible views and their texts.
		static string Signature(View view)
		{
			if (view == null || view.Visibility != ViewStates.Visible)
				return string.Empty;
			var group = view as ViewGroup;
			var text = view.GetType().Name + (view is TextView ? ((TextView)view).Text : string.Empty);
			for (int i = 0; group != null && i < group.ChildCount; i++)
				text += "(" + Signature(group.GetChildAt(i)) + ")";
			return text;
		}
	}
}
