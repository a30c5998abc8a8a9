using System;
using Android.Content;
using Android.Util;
using Android.Widget;

namespace Core.Controls
{
	/// <summary>
	/// A text view that sizes its text to fill its width on one line.
	/// </summary>
	public class AutoResizeTextView : TextView
	{
		// Width of a character as a share of the text size.
		const float CharacterWidth = 0.6f;

		public AutoResizeTextView(Context context) : this(context, null)
		{
		}

		public AutoResizeTextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			AfterTextChanged += (sender, e) => FitText();
		}

		void FitText()
		{
			if (Text.Length > 0 && Width > 0)
				SetTextSize(ComplexUnitType.Px, Width / (Text.Length * CharacterWidth));
		}
	}
}
