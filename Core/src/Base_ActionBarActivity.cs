using Android.App;
using Android.OS;

namespace Core
{
	/// <summary>
	/// Base of the app's browser activities: keeps the application's current activity and shows
	/// the check-in warning and blocking dialogs.
	/// </summary>
	public class Base_ActionBarActivity : Android.Support.V7.App.ActionBarActivity, ICoreActivity
	{
		AlertDialog blockingDialog;

		protected override void OnResume()
		{
			base.OnResume();
			((CoreApplication)Application).CurrentActivity = this;
		}

		/// <summary>
		/// A dialog that cannot be closed: the session stays blocked until a check-in succeeds.
		/// </summary>
		public void ShowBlockingDialog(string msg)
		{
			RunOnUiThread(() =>
				{
					if (blockingDialog != null && blockingDialog.IsShowing)
						return;
					var builder = new AlertDialog.Builder(this);
					builder.SetMessage(msg);
					builder.SetCancelable(false);
					blockingDialog = builder.Show();
				});
		}

		public void ShowBlockWarningDialog(string msg)
		{
			RunOnUiThread(() =>
				{
					var app = (CoreApplication)Application;
					var builder = new AlertDialog.Builder(this);
					builder.SetTitle(app.Localisation.GetStringWithKey("Information"));
					builder.SetMessage(msg);
					builder.SetPositiveButton(app.Localisation.GetStringWithKey("OK"), (s, e) => { });
					builder.Show();
				});
		}

		public void HideBlockingDialog()
		{
			RunOnUiThread(() =>
				{
					if (blockingDialog != null)
						blockingDialog.Dismiss();
				});
		}
	}
}
