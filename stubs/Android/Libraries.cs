// Stand-in of the Android-only libraries the app imports (ZXing.Mobile on top of ZXing.Net, PushSharp.Client): barcodes rendered into stand-in Bitmaps, push registration as a token kept in shared preferences.
using System;
using Android.Content;
using Android.Graphics;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Mobile
{
	public class BarcodeWriter : ZXing.BarcodeWriter<Bitmap>
	{
		public BarcodeWriter() { Renderer = new BitmapRenderer(); }

		// One pixel per module: black 0xFF000000, white 0xFFFFFFFF.
		sealed class BitmapRenderer : IBarcodeRenderer<Bitmap>
		{
			public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, null);

			public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
			{
				var b = Bitmap.CreateBitmap(matrix.Width, matrix.Height, Bitmap.Config.Argb8888);
				for (int y = 0; y < matrix.Height; y++)
					for (int x = 0; x < matrix.Width; x++)
						b.SetPixel(x, y, matrix[x, y] ? unchecked((int)0xFF000000) : -1);
				return b;
			}
		}
	}
}

namespace ZXing.Mobile
{
	// The camera scan: waits until the device (AndroidHost.Device.AnswerScan) gives the scanned text; null when cancelled.
	public class MobileBarcodeScanner
	{
		public string TopText { get; set; }
		public System.Threading.Tasks.Task<Result> Scan() => AndroidHost.Device.RequestScan(TopText);
	}
}

namespace PushSharp.Client
{
	// The registration token is a random 32-hex string made once, in the shared preferences "PushSharp".
	public static class PushClient
	{
		const string Key = "registration_id";
		static readonly object gate = new object();

		static ISharedPreferences Store(Context context) => context.GetSharedPreferences("PushSharp", FileCreationMode.Private);


		public static void Register(Context context, params string[] senderIds)
		{
			lock (gate)
				if (!IsRegistered(context))
					Store(context).Edit().PutString(Key, Guid.NewGuid().ToString("N")).Commit();
		}

		public static string GetRegistrationId(Context context) => Store(context).GetString(Key, "");
		public static bool IsRegistered(Context context) => GetRegistrationId(context) != "";
	}
}
