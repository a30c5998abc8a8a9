using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
	/// <summary>
	/// Sorts the stored tickets into the app's voucher lists.
	/// </summary>
	public static class Voucher
	{
		public static void PopulateVoucherDataLists(IEnumerable<INode> tickets, NodeStore store, CoreApplication app)
		{
			app.ListActiveVouchers.Clear();
			app.ListAvailableVouchers.Clear();
			app.ListExpiredVouchers.Clear();
			foreach (var voucher in tickets.OfType<Node.Voucher>().OrderBy(v => v.SortOrder).ThenBy(v => v.TimeStamp))
			{
				switch (ABS_Browser_Activity.StatusOf(voucher, DateTime.UtcNow))
				{
					case ABS_Browser_Activity.VoucherStatus.active:
						app.ListActiveVouchers.Add(voucher);
						break;
					case ABS_Browser_Activity.VoucherStatus.available:
						app.ListAvailableVouchers.Add(voucher);
						break;
					default:
						app.ListExpiredVouchers.Add(voucher);
						break;
				}
			}
		}
	}
}
