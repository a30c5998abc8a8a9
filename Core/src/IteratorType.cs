namespace Core
{
	/// <summary>
	/// What an iterator node repeats its template children for.
	/// </summary>
	public enum IteratorType
	{
		ActiveVouchers,
		AvailableVouchers,
		ExpiredVouchers,
		NoVouchers,
		NoActiveVouchers,
		NoAvailableVouchers,
		NoActiveOrAvailableVouchers,
		NoExpiredVouchers,
		SecureWalletItems,
		NoSecureWalletItems,
		TicketTransferAvailable,
		NoTicketTransferAvailable
	}
}
