using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Android.Graphics;

namespace Core
{
	/// <summary>
	/// The voucher helpers: barcodes, flash pass watermarks and activation.
	/// </summary>
	public static partial class Utilities
	{
		static readonly string[] WatermarkWords = { "APPLE", "BRIDGE", "CANDLE", "DRAGON", "EAGLE", "FOREST", "GARDEN", "HARBOUR", "ISLAND", "JUNGLE", "KETTLE", "LEMON", "MARBLE", "NUTMEG", "ORCHID", "PEPPER", "QUARTZ", "RIVER", "SUNSET", "TIGER", "VIOLET", "WALNUT", "YELLOW", "ZEPHYR" };
		static readonly string[] WatermarkBanners = { "brownblue", "orangegreen", "redgray", "yellowpurple" };

		/// <summary>
		/// The code drawn as a square barcode; the format is the node's Style.Barcode.Format tag
		/// (a ZXing format name, QR_CODE by default). Null when the code cannot be drawn.
		/// </summary>
		public static Bitmap GenerateBarCodeBitmap(Node.Voucher.BarCode node, string code, int sizePx)
		{
			try
			{
				var format = node.HasTag("Style.Barcode.Format") ? (ZXing.BarcodeFormat)Enum.Parse(typeof(ZXing.BarcodeFormat), node.Tags["Style.Barcode.Format"]) : ZXing.BarcodeFormat.QR_CODE;
				var writer = new ZXing.Mobile.BarcodeWriter
				{
					Format = format,
					Options = new ZXing.Common.EncodingOptions { Width = sizePx, Height = sizePx, Margin = 1 }
				};
				return writer.Write(code);
			}
			catch (Exception ex)
			{
				ConsoleLog(ex);
				return null;
			}
		}

		/// <summary>
		/// The flash pass watermark for the time slot (utcNow in steps of updateResolution
		/// seconds) and the seed: the same slot and seed always give the same watermark. Item1 is
		/// the word shown (four digits for the numeric types); Item2 is the colour: six hex digits
		/// for Basic, else a banner name.
		/// </summary>
		public static Tuple<string, string> GenerateWatermark(ABS_Browser_Activity activity, DateTime utcNow, int updateResolution, string seed, FlashType flashType)
		{
			long slot = utcNow.Ticks / TimeSpan.TicksPerSecond / Math.Max(updateResolution, 1);
			byte[] hash;
			using (var sha = SHA256.Create())
				hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed + ":" + slot));
			int number = BitConverter.ToUInt16(hash, 0);
			string word = flashType == FlashType.MidelixNumeric || flashType == FlashType.TwoTone_Numeric ? (number % 10000).ToString("D4") : WatermarkWords[number % WatermarkWords.Length];
			string colour = flashType == FlashType.Basic ? string.Concat(hash.Skip(2).Take(3).Select(b => b.ToString("X2"))) : WatermarkBanners[hash[2] % WatermarkBanners.Length];
			return Tuple.Create(word, colour);
		}

		/// <summary>
		/// What to ask before activating: (title, message, activation type, whether there is a
		/// confirm button). An expired voucher only says so.
		/// </summary>
		public static Tuple<string, string, string, bool> ActivateVoucherCheck(ABS_Browser_Activity activity, Node.Voucher voucher)
		{
			var localisation = ((CoreApplication)activity.Application).Localisation;
			if (ABS_Browser_Activity.StatusOf(voucher, DateTime.UtcNow) == ABS_Browser_Activity.VoucherStatus.expired)
				return Tuple.Create(localisation.GetStringWithKey("Sorry"), localisation.GetStringWithKey("VoucherHasExpired"), "none", false);
			return Tuple.Create(localisation.GetStringWithKey("ActivateNow"), localisation.GetStringWithKey("AreYouSure"), "Client", true);
		}

		/// <summary>
		/// Activates the voucher now: it stays valid for its Lifetime minutes (or to its earlier
		/// expiry), takes the given tags, and is stored. With notifyServer the server gets a click
		/// event on the voucher.
		/// </summary>
		public static void ActivateClientTicket(ABS_Browser_Activity activity, Node.Voucher voucher, Dictionary<string, string> activationTags, bool notifyServer)
		{
			var app = (CoreApplication)activity.Application;
			voucher.Activated = DateTime.UtcNow;
			var expiry = voucher.Activated.AddMinutes(voucher.Lifetime);
			if (voucher.Expiry == DateTime.MinValue || expiry < voucher.Expiry.ToUniversalTime())
				voucher.Expiry = expiry;
			foreach (var tag in activationTags)
				voucher.Tags[tag.Key] = tag.Value;
			app.NodeStore.Update(voucher);
			app.NodeStore.SaveToCache().Wait();
			app.ResetTicketsOnResume = true;
			if (notifyServer)
				Task.Run(() => Communications.HandleControlClickEvent(activity, voucher));
		}
	}
}
