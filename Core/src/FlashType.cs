namespace Core
{
	/// <summary>
	/// How a flash pass shows its watermark.
	/// </summary>
	public enum FlashType
	{
		Basic,
		TwoTone,
		TwoTone_Gen2,
		MidelixNumeric,
		TwoTone_Numeric
	}
}
