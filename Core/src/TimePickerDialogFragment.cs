using Android.App;
using Android.OS;
using Android.Text.Format;
using Android.Widget;
using Android.Content;

namespace Core
{
	public class TimePickerDialogFragment : Android.Support.V4.App.DialogFragment, TimePickerDialog.IOnTimeSetListener
	{

		// Need to link it back up to the parentView to populate. DateTimes are a struct, so must link back specifically
		EditText editTextTimeDialog;

		// Will start at the currently assigned time by default
		public System.DateTime startTime;

		// The platform re-creates a dialog fragment, after a rotation or a restart, through this
		// constructor; such a dialog has no text field to fill.
		public TimePickerDialogFragment()
		{
		}

		public TimePickerDialogFragment(EditText _editTextTimeDialog, System.DateTime _startTime)
		{
			editTextTimeDialog = _editTextTimeDialog;
			startTime = _startTime;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			// The dialog follows the device's 12 or 24 hour setting and opens at startTime's hour
			// and minute.
			return new TimePickerDialog(Activity, this, startTime.Hour, startTime.Minute, DateFormat.Is24HourFormat(Activity));
		}

		public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
		{
			// Update the text field given to us
			System.DateTime newTime = new System.DateTime(1, 1, 1, hourOfDay, minute, 0);
			if (editTextTimeDialog != null)
				editTextTimeDialog.Text = newTime.ToString("HH:mm");
		}


	}
}
