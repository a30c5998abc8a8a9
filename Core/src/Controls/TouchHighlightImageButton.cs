using Android.Content;
using Android.Util;
using Android.Widget;

namespace Core.Controls
{
	/// <summary>
	/// The image button of a flash pass's photo.
	/// </summary>
	public class TouchHighlightImageButton : ImageButton
	{
		public TouchHighlightImageButton(Context context) : this(context, null)
		{
		}

		public TouchHighlightImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}
