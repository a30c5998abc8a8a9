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
				switch (CheckStatus(voucher, store, app))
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

		/// <summary>
		/// Whether the device clock was put back since the voucher was activated.
		/// </summary>
		public static bool ClockTampered(Node.Voucher voucher, DateTime utcNow)
		{
			return voucher.Activated != DateTime.MinValue && voucher.Activated.ToUniversalTime() > utcNow;
		}

		/// <summary>
		/// The voucher's status now. A voucher seen with the clock put back stays expired for good
		/// (ForceExpired, stored) and is listed in VouchersTimeTampered.
		/// </summary>
		public static ABS_Browser_Activity.VoucherStatus CheckStatus(Node.Voucher voucher, NodeStore store, CoreApplication app)
		{
			var utcNow = DateTime.UtcNow;
			if (!voucher.ForceExpired && ClockTampered(voucher, utcNow))
			{
				voucher.ForceExpired = true;
				store.Update(voucher);
				store.SaveToCache();
				app.VouchersTimeTampered.Add(voucher.ID);
			}
			return ABS_Browser_Activity.StatusOf(voucher, utcNow);
		}
	}
}
