// Stand-in of the phone's screen and touch input (AndroidHost.Screen, Device.Find/Tap/Type/...): the current activity's visible views as text, and user actions posted to the UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
	public static class Screen
	{
		public static string Dump() => Device.Invoke(Device.DumpText);
	}

	public static partial class Device
	{
		static int toastsShown, intentsShown;

		// The visible views of the current activity, depth first, with their depth.
		static IEnumerable<KeyValuePair<View, int>> Visible(View v, int depth)
		{
			if (v.Visibility != ViewStates.Visible)
				yield break;
			yield return new KeyValuePair<View, int>(v, depth);
			if (v is ViewGroup g)
				foreach (var c in g.children.ToList())
					foreach (var x in Visible(c, depth + 1))
						yield return x;
		}

		static List<View> VisibleViews()
		{
			var a = CurrentActivity;
			return a == null ? new List<View>() : Visible(a.decor, 0).Select(x => x.Key).ToList();
		}

		static string IdName(View v) => v.Id == 0 ? null : AppPackage.Name("Id", v.Id);

		public static View Find(string idNameOrText) => Invoke(() =>
		{
			var all = VisibleViews();
			var texts = all.OfType<TextView>().ToList();
			return all.FirstOrDefault(v => IdName(v) == idNameOrText)
				?? texts.FirstOrDefault(t => t.Text == idNameOrText)
				?? texts.FirstOrDefault(t => t.Text.Contains(idNameOrText));
		});

		public static List<View> FindAll(string idName) => Invoke(() => VisibleViews().Where(v => IdName(v) == idName).ToList());

		// A touch goes to the view, or to its nearest ancestor, that handles clicks (a button always does).
		public static void Tap(View v) => Post(() =>
		{
			var target = v;
			while (target.parent != null && !target.Clickable)
				target = target.parent;
			(target.Clickable ? target : v).PerformClick();
		});

		public static void Type(TextView v, string text) => Post(() =>
		{
			v.RequestFocus();
			v.Text = text;
		});

		public static void Select(Spinner s, int position) => Post(() => s.SetSelection(position));

		public static void Scroll(ScrollView s, int y) => Post(() => s.ScrollTo(0, y));

		public static void ScrollToEnd(ScrollView s) => Post(() =>
		{
			var last = s.GetChildAt(s.ChildCount - 1);
			s.ScrollTo(0, Math.Max(0, (last?.Bottom ?? 0) - s.Height));
		});

		public static void Refresh() => Post(() =>
		{
			var layout = VisibleViews().OfType<SwipeRefreshLayout>().FirstOrDefault();
			if (layout != null && layout.Enabled)
				layout.Pull();
		});

		static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

		internal static string DumpText()
		{
			var lines = new List<string>();
			var a = CurrentActivity;
			lines.Add(a == null ? "(no activity)" : a.GetType().Name + (a.Title != null ? " " + Quote(a.Title) : ""));
			if (a != null)
				foreach (var c in a.decor.children.ToList())
					Describe(c, 1, lines);
			lock (Gate)
			{
				lines.AddRange(Toasts.Skip(toastsShown).Select(t => "toast: " + t));
				toastsShown = Toasts.Count;
				foreach (var d in dialogs)
				{
					string value = d is DatePickerDialog dp ? $"date {dp.Year:D4}-{dp.Month + 1:D2}-{dp.DayOfMonth:D2}"
						: d is TimePickerDialog tp ? $"time {tp.Hour:D2}:{tp.Minute:D2}"
						: Quote(d.Title) + " " + Quote(d.Message);
					lines.Add("dialog: " + value + string.Concat(d.Buttons.Select(b => " [" + b + "]")));
				}
				lines.AddRange(OpenedIntents.Skip(intentsShown).Select(i => ("opened: " + i.Action + " " + i.Data).TrimEnd()));
				intentsShown = OpenedIntents.Count;
			}
			return string.Join("\n", lines);
		}

		static void Describe(View v, int depth, List<string> lines)
		{
			if (v.Visibility != ViewStates.Visible)
				return;
			bool shown = v is TextView || v is ImageView || v is Spinner || v is ProgressBar || v.Id != 0;
			if (shown)
			{
				var s = new StringBuilder(new string(' ', 2 * depth) + v.GetType().Name);
				var id = IdName(v);
				if (id != null)
					s.Append(" #" + id);
				if (v is TextView t)
					s.Append(t.Text == "" && !string.IsNullOrEmpty(t.Hint) ? " hint=" + Quote(t.Hint) : " " + Quote(t.Text));
				if (v is CompoundButton cb)
					s.Append(cb.Checked ? " [on]" : " [off]");
				if (v is Spinner sp)
				{
					var adapter = sp.Adapter;
					int n = adapter?.Count ?? 0, p = sp.SelectedItemPosition;
					if (p >= 0 && p < n)
						s.Append(" " + Quote(adapter.GetItem(p)?.ToString()));
					s.Append(" (" + n + " rows)");
				}
				if (v is ImageView iv && iv.Drawable != null)
					s.Append(" " + iv.Drawable);
				if (!v.Enabled)
					s.Append(" [disabled]");
				lines.Add(s.ToString());
			}
			if (v is ViewGroup g)
				foreach (var c in g.children.ToList())
					Describe(c, shown ? depth + 1 : depth, lines);
		}
	}
}
