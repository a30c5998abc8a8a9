// Stand-in of the Android platform (Android.Widget): widgets as in-memory property bags whose events fire as on Android; toasts are recorded by the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using AndroidHost;

namespace Android.Widget
{
	public enum ToastLength { Short = 0, Long = 1 }

	public enum Orientation { Horizontal = 0, Vertical = 1 }

	public enum LayoutRules { AlignParentBottom = 12 }

	public class Toast : Java.Lang.Object
	{
		readonly string text;
		Toast(string text) { this.text = text; }
		/// <summary>
		/// The context and duration are ignored in this stub, and Show only records the text with
		/// the host; Android displays the toast for the short or long duration.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
		public void Show() => Device.AddToast(text);
	}

	public class TextView : View
	{
		string text = "";

		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		// Never null; every set raises AfterTextChanged.
		public string Text
		{
			get => text;
			set
			{
				text = value ?? "";
				AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
			}
		}

		public Java.Lang.ICharSequence TextFormatted { get => (Java.Lang.ICharSequence)Java.Lang.Object.Box(text); set => Text = value?.ToString(); }
		public string Hint { get; set; }
		public GravityFlags Gravity { get; set; }
		public InputTypes InputType { get; set; }
		public ITransformationMethod TransformationMethod { get; set; }
		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

		/// <summary>
		/// These setters have empty bodies in this stub, so color, hint color, size, typeface and
		/// line settings are dropped, whereas Android applies them to the view.
		/// </summary>
		public void SetTextColor(Color color) { }
		public void SetHintTextColor(Color color) { }
		public void SetTextSize(ComplexUnitType unit, float size) { }
		public void SetTypeface(Typeface tf, TypefaceStyle style) { }
		public void SetLines(int lines) { }
		public void SetSingleLine(bool singleLine) { }

		internal override int ContentHeight => 48 * (text.Count(c => c == '\n') + 1);
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { Background = new Drawable("edit text background"); }
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Background = new Drawable("edit text background"); }

		/// <summary>
		/// Only the bounds are checked here and no selection is stored, unlike Android, which also
		/// moves the cursor or selection range.
		/// </summary>
		public void SetSelection(int start, int stop)
		{
			if (start < 0 || stop < 0 || start > Text.Length || stop > Text.Length)
				throw new IndexOutOfRangeException("setSelection " + start + ", " + stop + " is out of bounds");
		}
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { Background = new Drawable("button background"); }
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Background = new Drawable("button background"); }
	}

	public abstract class CompoundButton : Button
	{
		bool isChecked;

		protected CompoundButton(Context context) : base(context) { }
		protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		internal override bool Clickable => true;

		// CheckedChange fires only on a real change.
		public bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;
		internal override void Toggle() => Checked = !Checked;

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
		public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public string TextOn { get; set; }
		public string TextOff { get; set; }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public Drawable Drawable { get; private set; }
		public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
		public void SetImageBitmap(Bitmap bm) => Drawable = bm == null ? null : new BitmapDrawable(Context?.Resources, bm);
		public void SetImageResource(int resId) => Drawable = AppPackage.GetDrawable(resId);
		/// <summary>
		/// Scale type, bounds adjustment and color filter are ignored in this stub; Android applies
		/// them when drawing the image.
		/// </summary>
		public void SetScaleType(ScaleType scaleType) { }
		public void SetAdjustViewBounds(bool adjustViewBounds) { }
		public void SetColorFilter(Color color) { }

		public sealed class ScaleType : Java.Lang.Object
		{
			ScaleType() { }
			public static ScaleType Center { get; } = new ScaleType();
			public static ScaleType CenterInside { get; } = new ScaleType();
		}
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public Orientation Orientation { get; set; }
		internal override LayoutParams NewLayoutParams(int width, int height) => new LayoutParams(width, height);
		internal override int ContentHeight => Orientation == Orientation.Horizontal ? children.Select(c => c.Height).DefaultIfEmpty(0).Max() : base.ContentHeight;

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		internal override ViewGroup.LayoutParams NewLayoutParams(int width, int height) => new LayoutParams(width, height);

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			/// <summary>
			/// The rule is dropped in this stub, whereas Android records it so that RelativeLayout
			/// places the child by it.
			/// </summary>
			public void AddRule(LayoutRules verb) { }
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		internal override ViewGroup.LayoutParams NewLayoutParams(int width, int height) => new LayoutParams(width, height);

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// defStyle is ignored here, whereas Android applies that style attribute.
		/// </summary>
		public ScrollView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs) { }

		// At most as tall as the screen, so that longer content scrolls.
		internal override int ContentHeight => Math.Min(base.ContentHeight, Device.Metrics.HeightPixels);
	}

	public class DatePicker : FrameLayout
	{
		public DatePicker(Context context) : base(context) { }
		public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class TimePicker : FrameLayout
	{
		public TimePicker(Context context) : base(context) { }
		public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<ItemSelectedEventArgs> ItemSelected;
		internal void RaiseItemSelected(int position) => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));

		public class ItemSelectedEventArgs : EventArgs
		{
			public ItemSelectedEventArgs(int position) { Position = position; }
			public int Position { get; }
		}
	}

	// ItemSelected is posted and fires when the selection differs from the one last reported (a new adapter resets it).
	public abstract class AbsSpinner : AdapterView
	{
		ISpinnerAdapter adapter;
		int selected = -1, reported = -1;

		protected AbsSpinner(Context context) : base(context) { }
		protected AbsSpinner(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public ISpinnerAdapter Adapter
		{
			get => adapter;
			set
			{
				adapter = value;
				selected = reported = -1;
				if (value != null && value.Count > 0)
					Select(0);
			}
		}

		public int SelectedItemPosition => selected;
		public void SetSelection(int position) => SetSelection(position, false);

		public void SetSelection(int position, bool animate)
		{
			if (position != selected && adapter != null && position >= 0 && position < adapter.Count)
				Select(position);
		}

		void Select(int position)
		{
			selected = position;
			Device.Post(() =>
			{
				if (selected == reported)
					return;
				reported = selected;
				RaiseItemSelected(selected);
			});
		}
	}

	public class Spinner : AbsSpinner
	{
		public Spinner(Context context) : base(context) { }
		public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public string Prompt { get; set; }
	}

	public interface ISpinnerAdapter : IJavaObject
	{
		int Count { get; }
		Java.Lang.Object GetItem(int position);
		View GetView(int position, View convertView, ViewGroup parent);
		View GetDropDownView(int position, View convertView, ViewGroup parent);
	}

	// A row is the inflated row layout with item.ToString() in its first TextView.
	public class ArrayAdapter<T> : Java.Lang.Object, ISpinnerAdapter
	{
		readonly IList<T> items;
		readonly int resource;
		int dropDownResource;

		public ArrayAdapter(Context context, int resource, IList<T> objects)
		{
			Context = context;
			this.resource = dropDownResource = resource;
			items = objects;
		}

		public Context Context { get; }
		public virtual int Count => items.Count;
		public virtual T GetItem(int position) => items[position];
		Java.Lang.Object ISpinnerAdapter.GetItem(int position) => Java.Lang.Object.Box(GetItem(position));
		public virtual View GetView(int position, View convertView, ViewGroup parent) => Row(resource, position, convertView, parent);
		public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => Row(dropDownResource, position, convertView, parent);
		public void SetDropDownViewResource(int resource) => dropDownResource = resource;

		/// <summary>
		/// Android's ArrayAdapter built from only a resource requires the inflated row itself to be
		/// a TextView and throws otherwise; this stub instead takes the first TextView found
		/// depth-first, and a null item gives empty text rather than an exception.
		/// </summary>
		View Row(int layout, int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? LayoutInflater.From(Context).Inflate(layout, parent, false);
			var text = FirstText(view);
			if (text != null)
				text.Text = GetItem(position)?.ToString();
			return view;
		}

		static TextView FirstText(View v) => v as TextView ?? (v as ViewGroup)?.children.Select(FirstText).FirstOrDefault(t => t != null);
	}
}
