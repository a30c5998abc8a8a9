using System;
using Android.Views;

namespace Core
{
	/// <summary>
	/// Runs an action when the view tree has been laid out.
	/// </summary>
	public class GlobalLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
	{
		readonly Action onGlobalLayout;

		public GlobalLayoutListener(Action onGlobalLayout)
		{
			this.onGlobalLayout = onGlobalLayout;
		}

		public void OnGlobalLayout()
		{
			onGlobalLayout();
		}
	}
}
