// Stand-in of the Android platform (Android.Views, .InputMethods, .Animations): views as in-memory property bags in a parent/children tree, with plain computed sizes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views.Animations;
using Android.Widget;
using AndroidHost;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	[Flags]
	public enum GravityFlags { Left = 3, Right = 5, Center = 17 }

	public interface IViewParent { }
	public interface IContextMenu { }
	public interface IContextMenuContextMenuInfo { }

	public class View : Java.Lang.Object
	{
		static int lastId;
		internal ViewGroup parent;
		internal Activity host;
		ViewTreeObserver observer;
		int scrollY;

		public View(Context context) { Context = context; }
		public View(Context context, IAttributeSet attrs) : this(context) { }

		public Context Context { get; }
		public int Id { get; set; }
		public Java.Lang.Object Tag { get; set; }
		public ViewStates Visibility { get; set; }
		public bool Enabled { get; set; } = true;
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public IViewParent Parent => parent;
		public Drawable Background { get; set; }
		public ViewTreeObserver ViewTreeObserver => observer ??= new ViewTreeObserver();
		public int ScrollX { get; private set; }
		public int ScrollY { get => scrollY; set => ScrollTo(ScrollX, value); }

		public event EventHandler Click;

		// Sizes: the LayoutParameters size when > 0, else computed from content (see ContentHeight); Gone is 0.
		public int Height
		{
			// The value is ready at once with no layout pass, while Android's getHeight stays 0
			// until the view is laid out.
			get
			{
				if (Visibility == ViewStates.Gone)
					return 0;
				int h = LayoutParameters?.Height ?? 0;
				return Math.Max(h > 0 ? h : ContentHeight, MinimumHeight);
			}
		}

		public int Width
		{
			get
			{
				if (Visibility == ViewStates.Gone)
					return 0;
				int w = LayoutParameters?.Width ?? 0;
				return w > 0 ? w : parent != null ? parent.Width : Device.Metrics.WidthPixels;
			}
		}

		/// <summary>
		/// Only earlier siblings' heights are summed, with margins and padding ignored; Android
		/// takes Top from the layout pass.
		/// </summary>
		public int Top => parent == null || parent is LinearLayout { Orientation: Orientation.Horizontal } ? 0 : parent.children.TakeWhile(c => c != this).Sum(c => c.Height);
		public int Bottom => Top + Height;
		public int MeasuredHeight => Height;
		internal virtual int ContentHeight => 48;

		/// <summary>
		/// Measure does nothing and MeasuredHeight is just Height whatever the specs, whereas
		/// Android's measure sets the measured size from them.
		/// </summary>
		public void Measure(int widthMeasureSpec, int heightMeasureSpec) { }
		public void Invalidate() { }
		public void RequestLayout() { }
		public void SetBackgroundColor(Color color) => Background = new Drawable("color " + color);
		public void SetBackgroundDrawable(Drawable d) => Background = d;
		public void SetPadding(int left, int top, int right, int bottom) { }
		public int MinimumHeight { get; private set; }
		public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;
		public void StartAnimation(Animation animation) { }
		/// <summary>
		/// Ids grow from 1 with no upper bound; Android's generateViewId wraps back to 1 before the
		/// range used by resource ids.
		/// </summary>
		public static int GenerateViewId() => Interlocked.Increment(ref lastId);

		internal View Root { get { var v = this; while (v.parent != null) v = v.parent; return v; } }

		// Focus is kept per activity (the hosting one, else the view's context).
		Activity FocusOwner => Root.host ?? Context as Activity;
		public bool HasFocus
		{
			get
			{
				for (var v = FocusOwner != null ? FocusOwner.focused : Device.LooseFocus; v != null; v = v.parent)
					if (v == this)
						return true;
				return false;
			}
		}

		/// <summary>
		/// This always returns true, while Android's requestFocus returns false and leaves focus
		/// alone for a view that cannot take focus.
		/// </summary>
		public bool RequestFocus()
		{
			var a = FocusOwner;
			if (a != null)
				a.focused = this;
			else
				Device.LooseFocus = this;
			return true;
		}

		// Clicks only an enabled view in an activity's content; a CompoundButton toggles first.
		public bool PerformClick()
		{
			// Android's performClick ignores Enabled and returns true only when a click listener
			// ran; here a view with no Click handler still returns true.
			if (!Enabled || Root.host == null)
				return false;
			Toggle();
			Click?.Invoke(this, EventArgs.Empty);
			return true;
		}

		internal virtual void Toggle() { }
		internal virtual bool Clickable => Click != null;

		public virtual void ScrollTo(int x, int y)
		{
			int oldX = ScrollX, oldY = scrollY;
			if (x == oldX && y == oldY)
				return;
			ScrollX = x;
			scrollY = y;
			OnScrollChanged(x, y, oldX, oldY);
		}

		protected virtual void OnScrollChanged(int l, int t, int oldl, int oldt) { }

		internal virtual View Find(int id) => Id == id ? this : null;
		public View FindViewById(int id) => Find(id);
		public T FindViewById<T>(int id) where T : View => (T)Find(id);
	}

	public abstract class ViewGroup : View, IViewParent
	{
		internal readonly List<View> children = new List<View>();

		protected ViewGroup(Context context) : base(context) { }
		protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

		public virtual void AddView(View child) => AddView(child, -1);

		// An index of -1 adds at the end.
		public virtual void AddView(View child, int index)
		{
			if (child.parent != null)
				throw new InvalidOperationException("java.lang.IllegalStateException: The specified child already has a parent. You must call removeView() on the child's parent first.");
			child.LayoutParameters ??= NewLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
			children.Insert(index < 0 ? children.Count : index, child);
			child.parent = this;
		}

		public void RemoveView(View view)
		{
			if (children.Remove(view))
				view.parent = null;
		}

		internal virtual LayoutParams NewLayoutParams(int width, int height) => new MarginLayoutParams(width, height);
		internal override int ContentHeight => children.Sum(c => c.Height);

		internal override View Find(int id)
		{
			if (Id == id)
				return this;
			foreach (var c in children)
				if (c.Find(id) is View v)
					return v;
			return null;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
			public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
		}
	}

	public class ContextThemeWrapper : ContextWrapper { }

	public class LayoutInflater : Java.Lang.Object
	{
		LayoutInflater(Context context) { Context = context; }
		public Context Context { get; }
		public static LayoutInflater From(Context context) => new LayoutInflater(context);

		// As on Android, attaching returns the root.
		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
		public View Inflate(int resource, ViewGroup root, bool attachToRoot) => AppPackage.Inflate(Context, resource, root, attachToRoot);
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	public sealed class WindowManager : Java.Lang.Object, IWindowManager
	{
		internal WindowManager() { }
		public Display DefaultDisplay { get; } = new Display();
	}

	public class Display : Java.Lang.Object
	{
		internal Display() { }
		/// <summary>
		/// Only four fields are filled; Android's getMetrics also fills others such as ydpi and
		/// densityDpi.
		/// </summary>
		public void GetMetrics(DisplayMetrics outMetrics)
		{
			var m = Device.Metrics;
			outMetrics.WidthPixels = m.WidthPixels;
			outMetrics.HeightPixels = m.HeightPixels;
			outMetrics.Density = m.Density;
			outMetrics.Xdpi = m.Xdpi;
		}
	}

	public class Window : Java.Lang.Object
	{
		internal Window(View decorView) { DecorView = decorView; }
		public View DecorView { get; }
		public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();
	}

	public class WindowManagerLayoutParams : ViewGroup.LayoutParams
	{
		public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
		public float ScreenBrightness { get; set; } = -1;
	}

	// Each added listener is called once, posted to the UI thread, unless removed before.
	public class ViewTreeObserver : Java.Lang.Object
	{
		readonly List<IOnGlobalLayoutListener> listeners = new List<IOnGlobalLayoutListener>();
		internal ViewTreeObserver() { }

		/// <summary>
		/// Android calls the listener after every layout pass until it is removed; here the one
		/// posted call is all it gets.
		/// </summary>
		public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
		{
			listeners.Add(listener);
			Device.Post(() => { if (listeners.Contains(listener)) listener.OnGlobalLayout(); });
		}

		public void RemoveGlobalOnLayoutListener(IOnGlobalLayoutListener victim) => listeners.Remove(victim);

		public interface IOnGlobalLayoutListener : IJavaObject
		{
			void OnGlobalLayout();
		}
	}
}

namespace Android.Views.InputMethods
{
	[Flags]
	public enum ShowFlags { Implicit = 1, Forced = 2 }

	public class InputMethodManager : Java.Lang.Object
	{
		internal InputMethodManager() { }
		public bool ShowSoftInput(View view, ShowFlags flags) => true;
	}
}

namespace Android.Views.Animations
{
	public enum Dimension { Absolute = 0, RelativeToSelf = 1, RelativeToParent = 2 }

	public interface IInterpolator { }

	public class LinearInterpolator : Java.Lang.Object, IInterpolator { }

	public abstract class Animation : Java.Lang.Object
	{
		public const int Infinite = -1;
		public int RepeatCount { get; set; }
		public long Duration { get; set; }
		public IInterpolator Interpolator { get; set; }
	}

	public class RotateAnimation : Animation
	{
		public RotateAnimation(float fromDegrees, float toDegrees, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
	}

	internal sealed class XmlAnimation : Animation { }

	public static class AnimationUtils
	{
		public static Animation LoadAnimation(Context context, int id) => AppPackage.GetAnimation(id);
	}
}
