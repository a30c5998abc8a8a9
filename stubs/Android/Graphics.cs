// Stand-in of the Android platform (Android.Graphics, .Drawables, Android.Util, Android.Text and its .Format/.Method): colours, ARGB bitmaps (decoded with StbImageSharp, written as PNG), drawables, and small utilities.
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using StbImageSharp;

namespace Android.Graphics
{
	public struct Color
	{
		readonly int argb;

		public Color(int argb) { this.argb = argb; }
		public Color(int r, int g, int b) : this(r, g, b, 255) { }
		public Color(int r, int g, int b, int a) { argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255); }

		public byte A => (byte)(argb >> 24);
		public byte R => (byte)(argb >> 16);
		public byte G => (byte)(argb >> 8);
		public byte B => (byte)argb;
		public static implicit operator int(Color c) => c.argb;
		public override string ToString() => "#" + argb.ToString("X8");

		// "#RRGGBB" or "#AARRGGBB".
		public static Color ParseColor(string colorString)
		{
			var s = colorString ?? "";
			// Colour names such as red or blue, which Android's ParseColor also accepts, throw
			// here.
			if (!s.StartsWith("#") || (s.Length != 7 && s.Length != 9) || !uint.TryParse(s.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
				throw new ArgumentException("Unknown color: " + colorString);
			return new Color((int)(s.Length == 7 ? v | 0xFF000000 : v));
		}

		public static Color Red => new Color(255, 0, 0);
	}

	public sealed class Bitmap : Java.Lang.Object, IParcelable
	{
		readonly int[] pixels;

		Bitmap(int width, int height, int[] pixels)
		{
			Width = width;
			Height = height;
			this.pixels = pixels ?? new int[width * height];
		}

		public int Width { get; }
		public int Height { get; }
		public bool IsRecycled { get; private set; }
		/// <summary>
		/// Only sets the flag, so the pixels stay readable and writable, while Android throws
		/// IllegalStateException when a recycled bitmap is used.
		/// </summary>
		public void Recycle() => IsRecycled = true;
		public void SetPixel(int x, int y, int color) => pixels[y * Width + x] = color;
		public override string ToString() => "bitmap " + Width + "x" + Height;

		public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			for (int row = 0; row < height; row++)
				Array.Copy(this.pixels, (y + row) * Width + x, pixels, offset + row * stride, width);
		}

		/// <summary>
		/// The config is ignored, and every bitmap holds 32-bit ARGB ints.
		/// </summary>
		public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height, null);

		internal static Bitmap FromArgb(int width, int height, int[] pixels) => new Bitmap(width, height, pixels);

		// Nearest neighbour.
		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			var b = new Bitmap(dstWidth, dstHeight, null);
			for (int y = 0; y < dstHeight; y++)
				for (int x = 0; x < dstWidth; x++)
					b.pixels[y * dstWidth + x] = src.pixels[y * src.Height / dstHeight * src.Width + x * src.Width / dstWidth];
			return b;
		}

		public sealed class Config : Java.Lang.Object
		{
			Config() { }
			public static Config Argb8888 { get; } = new Config();
		}
	}

	// PNG, JPEG, BMP and GIF; null when the bytes do not decode.
	public static class BitmapFactory
	{
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			try
			{
				var img = ImageResult.FromMemory(data.AsSpan(offset, length).ToArray(), ColorComponents.RedGreenBlueAlpha);
				if (img == null)
					return null;
				var px = new int[img.Width * img.Height];
				for (int i = 0; i < px.Length; i++)
					px[i] = img.Data[4 * i + 3] << 24 | img.Data[4 * i] << 16 | img.Data[4 * i + 1] << 8 | img.Data[4 * i + 2];
				return Bitmap.FromArgb(img.Width, img.Height, px);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length) => Task.Run(() => DecodeByteArray(data, offset, length));
	}

	public class ColorFilter : Java.Lang.Object { }

	public class PorterDuff : Java.Lang.Object
	{
		public sealed class Mode : Java.Lang.Object
		{
			Mode() { }
			public static Mode SrcAtop { get; } = new Mode();
		}
	}

	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

	// A font asset that must exist.
	public class Typeface : Java.Lang.Object
	{
		readonly string path;
		Typeface(string path) { this.path = path; }

		public static Typeface CreateFromAsset(AssetManager mgr, string path)
		{
			mgr.Open(path).Dispose();
			return new Typeface(path);
		}

		public override string ToString() => "typeface " + path;
	}
}

namespace Android.Graphics.Drawables
{
	// ToString() describes it: "drawable <name>", "color #AARRGGBB", "bitmap WxH", ...
	public class Drawable : Java.Lang.Object
	{
		readonly string description;

		public Drawable() : this("drawable") { }
		internal Drawable(string description) { this.description = description; }

		/// <summary>
		/// Both overloads do nothing here, so drawables are never tinted as they are on Android.
		/// </summary>
		public void SetColorFilter(ColorFilter cf) { }
		public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
		public override string ToString() => description;
	}

	public class DrawableContainer : Drawable
	{
		internal DrawableContainer(string description) : base(description) { }
	}

	public class AnimationDrawable : DrawableContainer
	{
		internal AnimationDrawable(string description) : base(description) { }
		public bool IsRunning { get; private set; }
		public void Start() => IsRunning = true;
		public void Stop() => IsRunning = false;
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable(Resources res, Bitmap bitmap) : base(bitmap?.ToString() ?? "bitmap") { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
	}

	public class GradientDrawable : Drawable
	{
		public GradientDrawable() : base("gradient") { }
		public Color Color { get; private set; }
		public void SetColor(int argb) => Color = new Color(argb);
		public override string ToString() => "gradient " + Color;
	}
}

namespace Android.Util
{
	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }

	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density { get; set; }
		public float Xdpi { get; set; }
		public int WidthPixels { get; set; }
		public int HeightPixels { get; set; }
	}

	public interface IAttributeSet
	{
		int AttributeCount { get; }
		string GetAttributeValue(string namespaceUri, string name);
	}

	[Flags]
	public enum Base64Flags { Default = 0 }

	public static class Base64
	{
		public static byte[] Decode(string str, Base64Flags flags) => Convert.FromBase64String(str);
	}

	// Writes to stderr.
	public static class Log
	{
		static int Write(string level, string tag, string msg)
		{
			Console.Error.WriteLine(level + "/" + tag + ": " + msg);
			return 0;
		}

		public static int Error(string tag, string msg) => Write("E", tag, msg);
		public static int Debug(string tag, string msg) => Write("D", tag, msg);
	}
}

namespace Android.Text
{
	public interface ICharSequence : Java.Lang.ICharSequence { }

	public interface ISpanned : ICharSequence { }

	// Plain text: <br> and paragraph ends become line breaks, other tags go, entities are decoded.
	public static class Html
	{
		public static ISpanned FromHtml(string source)
		{
			var s = Regex.Replace(source ?? "", @"\s+", " ");
			s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, @"</(p|div)>", "\n\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, @"<[^>]*>", "");
			return new Spanned(WebUtility.HtmlDecode(s).Trim());
		}

		sealed class Spanned : Java.Lang.Object, ISpanned
		{
			readonly string text;
			internal Spanned(string text) { this.text = text; }
			public override string ToString() => text;
		}
	}

	[Flags]
	public enum InputTypes
	{
		ClassText = 1,
		ClassNumber = 2,
		TextVariationEmailAddress = 0x20,
		TextVariationVisiblePassword = 0x90,
		TextFlagCapCharacters = 0x1000,
		TextFlagNoSuggestions = 0x80000,
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		internal AfterTextChangedEventArgs() { }
	}
}

namespace Android.Text.Format
{
	public class DateFormat
	{
		/// <summary>
		/// Always true here, whereas Android reads the user's 24-hour setting.
		/// </summary>
		public static bool Is24HourFormat(Context context) => true;
	}
}

namespace Android.Text.Method
{
	public interface ITransformationMethod { }

	public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		PasswordTransformationMethod() { }
		public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
	}
}
