// Stand-in of the Android platform (Android.App): the application, activities and their lifecycle, dialogs; the host (AndroidHost.Device) drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidHost;
using SupportFragment = Android.Support.V4.App.Fragment;

namespace Android
{
	public sealed class Resource
	{
		public sealed class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleSpinnerItem = 17367048;
			public const int SimpleSpinnerDropDownItem = 17367049;
		}
	}
}

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public string Label { get; set; }
		public string Theme { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Theme { get; set; }
	}

	public enum Result { Canceled = 0, Ok = -1 }

	public class Application : ContextWrapper
	{
		public static Context Context { get; internal set; }
		public virtual void OnCreate() { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute { }

	public enum StartCommandResult { NotSticky = 2 }

	[Flags]
	public enum StartCommandFlags { Redelivery = 1 }

	// Context.StartService creates the service and runs OnCreate and OnStartCommand on the UI thread.
	public abstract class Service : ContextWrapper
	{
		public Application Application => Android.App.Application.Context as Application;
		public virtual void OnCreate() { }
		public abstract IBinder OnBind(Intent intent);
		public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;
		/// <summary>
		/// Does nothing in this stub. On Android, StopSelf stops the service and its OnDestroy
		/// runs.
		/// </summary>
		public void StopSelf() { }
	}

	public class Fragment : Java.Lang.Object
	{
		public Activity Activity { get; internal set; }
	}

	public sealed class ActivityOptions : Java.Lang.Object
	{
		ActivityOptions() { }
		/// <summary>
		/// The view and bounds are ignored, and ToBundle gives an empty Bundle, unlike Android,
		/// whose bundle carries the scale-up animation.
		/// </summary>
		public static ActivityOptions MakeScaleUpAnimation(View source, int startX, int startY, int width, int height) => new ActivityOptions();
		public Bundle ToBundle() => new Bundle();
	}

	public class Activity : ContextThemeWrapper
	{
		internal readonly FrameLayout decor;
		internal View focused;
		internal bool started, resumed, stopped;
		Application application;

		public Activity()
		{
			decor = new FrameLayout(this) { host = this, LayoutParameters = new ViewGroup.LayoutParams(-1, -1) };
			Window = new Window(decor);
		}

		public Application Application { get => application ?? Android.App.Application.Context as Application; internal set => application = value; }
		public Intent Intent { get; set; }
		public string Title { get; set; }
		public IWindowManager WindowManager { get; } = new WindowManager();
		public Window Window { get; }
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);
		public bool IsFinishing { get; private set; }

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnBackPressed() => Finish();

		public void SetContentView(int layoutResID) => SetContentView(LayoutInflater.Inflate(layoutResID, decor, false));

		public void SetContentView(View view)
		{
			foreach (var old in decor.children.ToList())
				decor.RemoveView(old);
			decor.AddView(view);
		}

		public View FindViewById(int id) => decor.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => decor.FindViewById<T>(id);

		public void RunOnUiThread(Action action)
		{
			if (Device.IsUiThread)
				action();
			else
				Device.Post(action);
		}

		public void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			Device.Finish(this);
		}

		public void StartActivityForResult(Intent intent, int requestCode) => Device.Request(intent, requestCode, this);

		// Lifecycle steps run by the host. Fragments pause before the activity and resume after it.
		internal virtual IEnumerable<SupportFragment> Fragments => Enumerable.Empty<SupportFragment>();
		internal void Create() => OnCreate(null);
		internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

		internal void Start()
		{
			if (started)
				return;
			if (stopped)
				OnRestart();
			started = true;
			stopped = false;
			OnStart();
		}

		internal void Resume()
		{
			if (resumed)
				return;
			resumed = true;
			OnResume();
			foreach (var f in Fragments)
				f.ResumeTree();
		}

		internal void Pause()
		{
			if (!resumed)
				return;
			resumed = false;
			foreach (var f in Fragments)
				f.PauseTree();
			OnPause();
		}

		internal void Stop()
		{
			if (!started)
				return;
			started = false;
			stopped = true;
			OnStop();
		}

		internal void Destroy()
		{
			foreach (var f in Fragments)
				f.Teardown();
			OnDestroy();
			decor.host = null;
		}
	}

	// Title, Message and the button labels are readable; Device.PressDialogButton presses a button.
	public class Dialog : Java.Lang.Object
	{
		internal readonly List<DialogButton> buttons = new List<DialogButton>();
		internal bool cancelable = true;

		public Dialog(Context context) { Context = context; }

		public Context Context { get; }
		public string Title { get; private set; }
		public string Message { get; protected set; }
		public bool IsShowing { get; private set; }
		public IList<string> Buttons => buttons.OrderBy(b => -b.Which).Select(b => b.Label).ToList();

		public void SetTitle(string title) => Title = title;
		public void SetCancelable(bool flag) => cancelable = flag;

		public void Show()
		{
			IsShowing = true;
			Device.ShowDialog(this);
		}

		public void Dismiss()
		{
			IsShowing = false;
			Device.HideDialog(this);
		}

		internal void SetButton(int which, string label, EventHandler<DialogClickEventArgs> handler)
		{
			buttons.RemoveAll(b => b.Which == which);
			buttons.Add(new DialogButton { Which = which, Label = label, Handler = handler });
		}
	}

	internal sealed class DialogButton
	{
		internal int Which;
		internal string Label;
		internal EventHandler<DialogClickEventArgs> Handler;
	}

	public class AlertDialog : Dialog
	{
		protected internal AlertDialog(Context context) : base(context) { }

		public void SetMessage(string message) => Message = message;

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog dialog;
			public Builder(Context context) { dialog = new AlertDialog(context); }
			public Builder SetTitle(string title) { dialog.SetTitle(title); return this; }
			public Builder SetMessage(string message) { dialog.SetMessage(message); return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.SetButton(-1, text, handler); return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.SetButton(-2, text, handler); return this; }
			public Builder SetCancelable(bool cancelable) { dialog.SetCancelable(cancelable); return this; }
			/// <summary>
			/// Returns the same dialog instance each time it is called, while Android's
			/// Builder.Show creates a new AlertDialog on every call.
			/// </summary>
			public AlertDialog Show() { dialog.Show(); return dialog; }
		}
	}

	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context) { }
	}

	// Month is 0-based, as on Android.
	public class DatePickerDialog : AlertDialog
	{
		public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int monthOfYear, int dayOfMonth) : base(context)
		{
			Year = year;
			Month = monthOfYear;
			DayOfMonth = dayOfMonth;
			// The button labels are fixed English text, and the listener gets a fresh DatePicker
			// rather than the dialog's own picker as on Android.
			SetButton(-1, "OK", (s, e) => listener?.OnDateSet(new DatePicker(context), Year, Month, DayOfMonth));
			SetButton(-2, "Cancel", null);
		}

		public int Year { get; internal set; }
		public int Month { get; internal set; }
		public int DayOfMonth { get; internal set; }

		public interface IOnDateSetListener
		{
			void OnDateSet(DatePicker view, int year, int monthOfYear, int dayOfMonth);
		}
	}

	public class TimePickerDialog : AlertDialog
	{
		public TimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
		{
			Hour = hourOfDay;
			Minute = minute;
			// As in the date dialog, the labels are fixed English text, the listener gets a new
			// TimePicker, and is24HourView is ignored.
			SetButton(-1, "OK", (s, e) => listener?.OnTimeSet(new TimePicker(context), Hour, Minute));
			SetButton(-2, "Cancel", null);
		}

		public int Hour { get; internal set; }
		public int Minute { get; internal set; }

		public interface IOnTimeSetListener
		{
			void OnTimeSet(TimePicker view, int hourOfDay, int minute);
		}
	}
}
