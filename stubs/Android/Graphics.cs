// Stand-in of the Android platform (Android.Graphics, .Drawables, Android.Util, Android.Text and its .Format/.Method): colours, ARGB bitmaps (decoded with StbImageSharp, written as PNG), drawables, and small utilities.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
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
		public int ToArgb() => argb;
		public static implicit operator int(Color c) => c.argb;
		public override string ToString() => "#" + argb.ToString("X8");

		public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);
		public static Color Rgb(int red, int green, int blue) => new Color(red, green, blue);

		// "#RRGGBB" or "#AARRGGBB".
		public static Color ParseColor(string colorString)
		{
			var s = colorString ?? "";
			if (!s.StartsWith("#") || (s.Length != 7 && s.Length != 9) || !uint.TryParse(s.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
				throw new ArgumentException("Unknown color: " + colorString);
			return new Color((int)(s.Length == 7 ? v | 0xFF000000 : v));
		}

		public static Color Red => new Color(255, 0, 0);
		public static Color White => new Color(255, 255, 255);
		public static Color Black => new Color(0, 0, 0);
		public static Color Gray => new Color(0x88, 0x88, 0x88);
		public static Color Transparent => new Color(0);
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
		public void Recycle() => IsRecycled = true;
		public int GetPixel(int x, int y) => pixels[y * Width + x];
		public void SetPixel(int x, int y, int color) => pixels[y * Width + x] = color;
		public override string ToString() => "bitmap " + Width + "x" + Height;

		public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			for (int row = 0; row < height; row++)
				Array.Copy(this.pixels, (y + row) * Width + x, pixels, offset + row * stride, width);
		}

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

		// Always writes a PNG (RGBA, 8 bits).
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			var raw = new MemoryStream();
			using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
			{
				var row = new byte[1 + Width * 4];
				for (int y = 0; y < Height; y++)
				{
					for (int x = 0; x < Width; x++)
					{
						int c = pixels[y * Width + x];
						row[1 + 4 * x] = (byte)(c >> 16);
						row[2 + 4 * x] = (byte)(c >> 8);
						row[3 + 4 * x] = (byte)c;
						row[4 + 4 * x] = (byte)(c >> 24);
					}
					z.Write(row, 0, row.Length);
				}
			}
			stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			var header = new byte[13];
			BigEndian(header, 0, (uint)Width);
			BigEndian(header, 4, (uint)Height);
			header[8] = 8;
			header[9] = 6;
			Chunk(stream, "IHDR", header);
			Chunk(stream, "IDAT", raw.ToArray());
			Chunk(stream, "IEND", new byte[0]);
			return true;
		}

		static void BigEndian(byte[] b, int at, uint v)
		{
			for (int i = 0; i < 4; i++)
				b[at + i] = (byte)(v >> (24 - 8 * i));
		}

		static void Chunk(Stream s, string type, byte[] data)
		{
			var buf = new byte[12 + data.Length];
			BigEndian(buf, 0, (uint)data.Length);
			Encoding.ASCII.GetBytes(type, 0, 4, buf, 4);
			data.CopyTo(buf, 8);
			uint crc = 0xFFFFFFFF;
			for (int i = 4; i < 8 + data.Length; i++)
			{
				crc ^= buf[i];
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			}
			BigEndian(buf, 8 + data.Length, ~crc);
			s.Write(buf, 0, buf.Length);
		}

		public sealed class Config : Java.Lang.Object
		{
			Config() { }
			public static Config Argb8888 { get; } = new Config();
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			CompressFormat() { }
			public static CompressFormat Png { get; } = new CompressFormat();
			public static CompressFormat Jpeg { get; } = new CompressFormat();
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

		public static Bitmap DecodeStream(Stream stream)
		{
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			return DecodeByteArray(ms.GetBuffer(), 0, (int)ms.Length);
		}

		public static Bitmap DecodeFile(string pathName)
		{
			if (!File.Exists(pathName))
				return null;
			var bytes = File.ReadAllBytes(pathName);
			return DecodeByteArray(bytes, 0, bytes.Length);
		}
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
		public float CornerRadius { get; private set; }
		public void SetColor(int argb) => Color = new Color(argb);
		public void SetCornerRadius(float radius) => CornerRadius = radius;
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
		public static int Info(string tag, string msg) => Write("I", tag, msg);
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
