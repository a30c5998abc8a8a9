using Android.Content;
using Android.Util;
using Android.Views;

namespace Core
{
	/// <summary>
	/// The list's container of cells; the platform lays them out.
	/// </summary>
	public class FlowLayout : ViewGroup
	{
		public FlowLayout(Context context) : this(context, null)
		{
		}

		public FlowLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}
