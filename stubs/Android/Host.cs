// Stand-in of the Android platform's host side (AndroidHost.Device): the UI thread and its queue, starting the app, the activity stack, dialogs, toasts and opened intents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Fragment = Android.Support.V4.App.Fragment;

namespace AndroidHost
{
	public enum NetworkState { Connected, Connecting, Disconnected }

	// A StartActivityForResult waiting for an answer; Requester is the Activity or the support Fragment that asked.
	public sealed class PendingResult
	{
		public Intent Intent { get; internal set; }
		public int RequestCode { get; internal set; }
		public object Requester { get; internal set; }
	}

	public static partial class Device
	{
		internal static readonly object Gate = new object();
		static readonly Queue<Action> queue = new Queue<Action>();
		static readonly List<KeyValuePair<long, Action>> delayed = new List<KeyValuePair<long, Action>>();
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		static readonly List<Activity> stack = new List<Activity>();
		static readonly List<Dialog> dialogs = new List<Dialog>();
		static Thread ui;
		static bool busy;
		internal static View LooseFocus;

		public static List<Exception> Errors { get; } = new List<Exception>();
		public static List<string> Toasts { get; } = new List<string>();
		public static List<Intent> OpenedIntents { get; } = new List<Intent>();
		public static Assembly AppAssembly { get; private set; }
		public static Application App { get; private set; }
		public static PendingResult PendingResult { get; private set; }
		public static DisplayMetrics Metrics { get; set; } = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 3, Xdpi = 480 };
		public static NetworkState Network { get; set; } = NetworkState.Connected;
		public static Location LastLocation { get; set; }
		public static string PackageName => AppPackage.PackageName;

		public static Activity CurrentActivity { get { lock (Gate) return stack.LastOrDefault(); } }
		public static IReadOnlyList<Activity> Activities { get { lock (Gate) return stack.ToArray(); } }
		public static IReadOnlyList<Dialog> Dialogs { get { lock (Gate) return dialogs.ToArray(); } }

		// --- UI thread ---

		public static bool IsUiThread => Thread.CurrentThread == ui;

		static void EnsureThread()
		{
			lock (Gate)
			{
				if (ui != null)
					return;
				ui = new Thread(Loop) { IsBackground = true, Name = "UI" };
				ui.Start();
			}
		}

		public static void Post(Action work)
		{
			EnsureThread();
			lock (Gate)
			{
				queue.Enqueue(work);
				Monitor.PulseAll(Gate);
			}
		}

		public static void PostDelayed(Action work, int ms)
		{
			EnsureThread();
			lock (Gate)
			{
				delayed.Add(new KeyValuePair<long, Action>(clock.ElapsedMilliseconds + ms, work));
				Monitor.PulseAll(Gate);
			}
		}

		static void Loop()
		{
			while (true)
			{
				Action work;
				lock (Gate)
				{
					busy = false;
					Monitor.PulseAll(Gate);
					while (true)
					{
						long now = clock.ElapsedMilliseconds;
						foreach (var d in delayed.Where(d => d.Key <= now).OrderBy(d => d.Key).ToList())
						{
							delayed.Remove(d);
							queue.Enqueue(d.Value);
						}
						if (queue.Count > 0)
							break;
						Monitor.Wait(Gate, delayed.Count == 0 ? Timeout.Infinite : (int)Math.Max(1, delayed.Min(d => d.Key) - now));
					}
					work = queue.Dequeue();
					busy = true;
				}
				try
				{
					work();
				}
				catch (Exception e)
				{
					Report(e);
				}
			}
		}

		static void Report(Exception e)
		{
			Console.Error.WriteLine("Exception on the UI thread: " + e);
			lock (Gate)
				Errors.Add(e);
		}

		// An exception thrown by the work is rethrown to the caller (not added to Errors).
		public static T Invoke<T>(Func<T> work)
		{
			if (IsUiThread)
				return work();
			T result = default;
			ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try { result = work(); }
					catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
					finally { done.Set(); }
				});
				done.Wait();
			}
			error?.Throw();
			return result;
		}

		public static void Invoke(Action work) => Invoke<object>(() => { work(); return null; });

		public static bool WaitIdle(int timeoutMs = 10000)
		{
			if (IsUiThread)
				return false;
			long end = clock.ElapsedMilliseconds + timeoutMs;
			lock (Gate)
			{
				while (queue.Count > 0 || busy || delayed.Any(d => d.Key <= clock.ElapsedMilliseconds))
				{
					long left = end - clock.ElapsedMilliseconds;
					if (left <= 0)
						return false;
					Monitor.Wait(Gate, (int)Math.Min(left, 50));
				}
				return true;
			}
		}

		// An exception thrown by the condition counts as false.
		public static bool Until(Func<bool> condition, int timeoutMs = 15000)
		{
			long end = clock.ElapsedMilliseconds + timeoutMs;
			while (true)
			{
				WaitIdle((int)Math.Max(0, end - clock.ElapsedMilliseconds));
				bool ok;
				try { ok = Invoke(condition); }
				catch (Exception) { ok = false; }
				if (ok)
					return true;
				if (clock.ElapsedMilliseconds >= end)
					return false;
				Thread.Sleep(20);
			}
		}

		// --- Start and activities ---

		public static void Boot(Assembly app, string dataDir, IDictionary<string, string> settings = null)
		{
			EnsureThread();
			lock (Gate)
			{
				queue.Clear();
				delayed.Clear();
			}
			Invoke(() =>
			{
				lock (Gate)
				{
					stack.Clear();
					dialogs.Clear();
					Toasts.Clear();
					Errors.Clear();
					OpenedIntents.Clear();
					toastsShown = intentsShown = 0;
				}
				PendingResult = null;
				LooseFocus = null;
				// Application.Context keeps the old app until the new one is made: the old app's
				// requests still in flight may read it.
				App = null;
				AppAssembly = app;
				// The data folder changes before the preferences are read again, so that none is
				// read from the old one.
				Directory.CreateDirectory(dataDir);
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetFullPath(dataDir));
				AppPackage.Reset();
				Prefs.Reset();
				CardIOAppearance.Instance.Reset();
				if (settings != null)
				{
					var editor = Prefs.Get("Settings").Edit();
					foreach (var kv in settings)
						editor.PutString(kv.Key, kv.Value);
					editor.Commit();
				}
				var types = AppPackage.Types(app);
				var appType = types.FirstOrDefault(t => t.IsDefined(typeof(ApplicationAttribute), false));
				App = appType == null ? new Application() : (Application)Activator.CreateInstance(appType, true);
				Application.Context = App;
				App.OnCreate();
				var main = types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
				if (main != null)
					StartIntent(new Intent().SetClass(App, main));
			});
			WaitIdle();
		}

		// Like "am start": the class is an Activity subclass of the app, by simple or full name.
		public static void StartActivity(string className, IDictionary<string, string> extras)
		{
			var type = AppPackage.Types(AppAssembly).FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && (t.Name == className || t.FullName == className))
				?? throw new ArgumentException("No activity class " + className);
			var intent = new Intent().SetClass(App, type);
			foreach (var kv in extras ?? new Dictionary<string, string>())
				intent.PutExtra(kv.Key, kv.Value);
			StartIntent(intent);
		}

		internal static void StartIntent(Intent intent)
		{
			// An intent with no class is only recorded in OpenedIntents and opens nothing. Android
			// would instead resolve it to a matching activity, or throw ActivityNotFoundException
			// when none matches.
			if (intent.Class == null)
			{
				lock (Gate)
					OpenedIntents.Add(intent);
				return;
			}
			// The old top activity is paused and stopped before the new one is created. On Android
			// the old activity is paused, the new one is created, started and resumed, and only
			// then is the old one stopped.
			Post(() =>
			{
				var a = (Activity)Activator.CreateInstance(intent.Class, true);
				a.Intent = intent;
				a.Application = App ?? Application.Context as Application;
				var top = CurrentActivity;
				top?.Pause();
				top?.Stop();
				lock (Gate)
					stack.Add(a);
				a.Create();
				a.Start();
				a.Resume();
			});
		}

		/// <summary>
		/// The finished activity is stopped and destroyed before the one below it is started and
		/// resumed. On Android the activity below resumes first, and the finished one is stopped
		/// and destroyed afterwards.
		/// </summary>
		internal static void Finish(Activity a) => Post(() =>
		{
			bool top;
			lock (Gate)
			{
				if (!stack.Contains(a))
					return;
				top = stack.Last() == a;
			}
			a.Pause();
			a.Stop();
			a.Destroy();
			lock (Gate)
			{
				stack.Remove(a);
				foreach (var d in dialogs.Where(d => d.Context == a).ToList())
					d.Dismiss();
			}
			var next = top ? CurrentActivity : null;
			if (next != null)
			{
				next.Start();
				next.Resume();
			}
		});

		// A dialog that is not cancelable stays open.
		public static void Back() => Post(() =>
		{
			Dialog d;
			lock (Gate)
				d = dialogs.LastOrDefault();
			if (d != null)
			{
				if (d.cancelable)
					d.Dismiss();
			}
			else
				CurrentActivity?.OnBackPressed();
		});

		// A barcode scan waiting for the device: its prompt, and Device.AnswerScan gives the text.
		public static string PendingScanPrompt { get; private set; }
		static System.Threading.Tasks.TaskCompletionSource<ZXing.Result> pendingScan;

		internal static System.Threading.Tasks.Task<ZXing.Result> RequestScan(string prompt)
		{
			PendingScanPrompt = prompt ?? "";
			pendingScan = new System.Threading.Tasks.TaskCompletionSource<ZXing.Result>();
			return pendingScan.Task;
		}

		// Null text cancels the scan.
		public static void AnswerScan(string text)
		{
			var scan = pendingScan ?? throw new InvalidOperationException("No scan is pending");
			pendingScan = null;
			PendingScanPrompt = null;
			scan.SetResult(text == null ? null : new ZXing.Result(text, null, null, ZXing.BarcodeFormat.QR_CODE));
		}

		internal static void Request(Intent intent, int requestCode, object requester) =>
			PendingResult = new PendingResult { Intent = intent, RequestCode = requestCode, Requester = requester };

		public static void AnswerPendingResult(Result resultCode, Intent data)
		{
			var p = PendingResult ?? throw new InvalidOperationException("No activity result is pending");
			PendingResult = null;
			Post(() =>
			{
				if (p.Requester is Fragment f)
					f.OnActivityResult(p.RequestCode, (int)resultCode, data);
				else
					((Activity)p.Requester).DeliverResult(p.RequestCode, resultCode, data);
			});
		}

		// --- Dialogs and toasts ---

		internal static void AddToast(string text)
		{
			lock (Gate)
				Toasts.Add(text ?? "");
		}

		internal static void ShowDialog(Dialog d)
		{
			lock (Gate)
				if (!dialogs.Contains(d))
					dialogs.Add(d);
		}

		internal static void HideDialog(Dialog d)
		{
			lock (Gate)
				dialogs.Remove(d);
		}

		public static void PressDialogButton(Dialog dialog, string label)
		{
			var b = dialog.buttons.FirstOrDefault(x => x.Label == label) ?? throw new ArgumentException("The dialog has no button " + label);
			Post(() =>
			{
				dialog.Dismiss();
				b.Handler?.Invoke(dialog, new DialogClickEventArgs(b.Which));
			});
		}

		public static void PickDate(DatePickerDialog d, int year, int month, int day)
		{
			Post(() => { d.Year = year; d.Month = month - 1; d.DayOfMonth = day; });
			PressDialogButton(d, "OK");
		}

		public static void PickTime(TimePickerDialog d, int hour, int minute)
		{
			Post(() => { d.Hour = hour; d.Minute = minute; });
			PressDialogButton(d, "OK");
		}
	}
}
