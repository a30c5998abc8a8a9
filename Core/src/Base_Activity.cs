using Android.App;
using Android.OS;

namespace Core
{
	/// <summary>
	/// Base of the app's plain activities: keeps the application's current activity.
	/// </summary>
	public class Base_Activity : Activity
	{
		protected override void OnResume()
		{
			base.OnResume();
			((CoreApplication)Application).CurrentActivity = this;
		}
	}
}
