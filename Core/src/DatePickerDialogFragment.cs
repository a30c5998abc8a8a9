using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// The date dialog of a date picker cell. saveUserSelection tells the cell's OnDateSet that
	/// the user set the date (it is false when the dialog reports a date on its own).
	/// </summary>
	public class DatePickerDialogFragment : Android.Support.V4.App.DialogFragment, DatePickerDialog.IOnDateSetListener
	{
		Context context;
		DatePickerDialog.IOnDateSetListener listener;

		// Opens on this date.
		public System.DateTime startDate;
		public bool saveUserSelection;

		// The platform re-creates a dialog fragment, after a rotation or a restart, through this
		// constructor; such a dialog has no cell to tell.
		public DatePickerDialogFragment()
		{
		}

		public DatePickerDialogFragment(Context _context, System.DateTime _startDate, DatePickerDialog.IOnDateSetListener _listener)
		{
			context = _context;
			startDate = _startDate;
			listener = _listener;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			// Android counts months from 0.
			return new DatePickerDialog(context ?? Activity, this, startDate.Year, startDate.Month - 1, startDate.Day);
		}

		public void OnDateSet(DatePicker view, int year, int monthOfYear, int dayOfMonth)
		{
			saveUserSelection = true;
			if (listener != null)
				listener.OnDateSet(view, year, monthOfYear, dayOfMonth);
		}
	}
}
