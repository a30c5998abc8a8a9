namespace Core
{
	/// <summary>
	/// What the requests ask of whichever screen is current.
	/// </summary>
	public interface ICoreActivity
	{
		void ShowBlockingDialog(string msg);
		void ShowBlockWarningDialog(string msg);
		void HideBlockingDialog();
	}
}
