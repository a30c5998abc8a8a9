using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// Styling of cells from their node's tags, and image loading for cells.
	/// </summary>
	public static class BrowserViewHelper
	{
		/// <summary>
		/// A cell's style tags; each is "" when the node does not set it.
		/// </summary>
		public class CellStyle
		{
			public string strStyleCellFontSize;
			public string strStyleCellForegroundColor;
			public string strStyleCellBackgroundColor;
			public string strStyleCellHideLabel;
			public string strStyleCellHideNativeWidgets;
			public string strStyleCellTextAlign;
			public string strStyleCellMargin;
			public string strStyleCellPadding;

			public CellStyle(INode node)
			{
				strStyleCellFontSize = Tag(node, "Style.Cell.FontSize");
				strStyleCellForegroundColor = Tag(node, "Style.Cell.ForegroundColor");
				strStyleCellBackgroundColor = Tag(node, "Style.Cell.BackgroundColor");
				strStyleCellHideLabel = Tag(node, "Style.Cell.HideLabel");
				strStyleCellHideNativeWidgets = Tag(node, "Style.Cell.HideNativeWidgets");
				strStyleCellTextAlign = Tag(node, "Style.Cell.TextAlign");
				strStyleCellMargin = Tag(node, "Style.Cell.Margin");
				strStyleCellPadding = Tag(node, "Style.Cell.Padding");
			}

			static string Tag(INode node, string key)
			{
				return node != null && node.HasTag(key) ? node.Tags[key] : string.Empty;
			}
		}

		/// <summary>
		/// Applies the cell's background colour, margin and padding to its container and returns
		/// the width left inside them: the parent's width when given, else the screen's.
		/// </summary>
		public static int SetContainerStyles(ABS_Browser_Activity activity, CellStyle style, View container, string nodeID, float parentWidthPx = 0)
		{
			float widthPx = parentWidthPx > 0 ? parentWidthPx : activity.activityWidthPx;
			if (!string.IsNullOrEmpty(style.strStyleCellBackgroundColor))
				container.SetBackgroundColor(Utilities.GetColorFromHexString(style.strStyleCellBackgroundColor));

			var margin = HandsetSpacingSet(activity.activityWidthPx, style.strStyleCellMargin);
			var layoutParams = container.LayoutParameters as ViewGroup.MarginLayoutParams;
			if (margin != null)
			{
				if (layoutParams == null)
					container.LayoutParameters = layoutParams = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
				layoutParams.SetMargins(margin.Item1, margin.Item2, margin.Item3, margin.Item4);
				widthPx -= margin.Item1 + margin.Item3;
			}

			var padding = HandsetSpacingSet(activity.activityWidthPx, style.strStyleCellPadding);
			if (padding != null)
			{
				container.SetPadding(padding.Item1, padding.Item2, padding.Item3, padding.Item4);
				widthPx -= padding.Item1 + padding.Item3;
			}
			return (int)widthPx;
		}

		/// <summary>
		/// Reads "left top right bottom" spacing (one value for all sides, two for horizontal and
		/// vertical, three for left, vertical and right). A value is pixels, or with "%" a share
		/// of the screen width. Null when there is no spacing.
		/// </summary>
		public static Tuple<int, int, int, int> HandsetSpacingSet(float activityWidthPx, string spacing)
		{
			if (string.IsNullOrWhiteSpace(spacing))
				return null;
			var px = spacing.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.EndsWith("%") ? (int)(float.Parse(v.TrimEnd('%'), CultureInfo.InvariantCulture) * activityWidthPx / 100) : (int)float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
			switch (px.Length)
			{
				case 1:
					return Tuple.Create(px[0], px[0], px[0], px[0]);
				case 2:
					return Tuple.Create(px[0], px[1], px[0], px[1]);
				case 3:
					return Tuple.Create(px[0], px[1], px[2], px[1]);
				default:
					return Tuple.Create(px[0], px[1], px[2], px[3]);
			}
		}

		/// <summary>
		/// The text size in sp from a font size tag such as "18" or "18sp".
		/// </summary>
		public static float GetFontSizeInSp(string fontSize)
		{
			float size;
			return float.TryParse(new string(fontSize.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()), NumberStyles.Float, CultureInfo.InvariantCulture, out size) ? size : 14f;
		}

		static string CachePath(string uri)
		{
			var name = string.Concat(SHA1.HashData(Encoding.UTF8.GetBytes(uri)).Select(b => b.ToString("x2")));
			return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImageCache", name);
		}

		/// <summary>
		/// The image's bytes, from the image cache or downloaded (and then kept in the cache when
		/// asked).
		/// </summary>
		public static byte[] GetImageBytes(string uri, bool cacheImage)
		{
			var path = CachePath(uri);
			if (File.Exists(path))
				return File.ReadAllBytes(path);
			var data = Communications.DownloadFile(uri);
			if (cacheImage)
			{
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				File.WriteAllBytes(path, data);
			}
			return data;
		}

		/// <summary>
		/// Loads the image into the view at the given size (a height of 0 keeps its aspect).
		/// </summary>
		public static async Task GetImageViewImage(ABS_Browser_Activity activity, ImageView imageView, string uri, int widthPx, int heightPx, bool cacheImage)
		{
			try
			{
				var data = await Task.Run(() => GetImageBytes(uri, cacheImage));
				var bitmap = await BitmapFactory.DecodeByteArrayAsync(data, 0, data.Length);
				if (bitmap == null)
					return;
				if (widthPx > 0)
					bitmap = Bitmap.CreateScaledBitmap(bitmap, widthPx, heightPx > 0 ? heightPx : bitmap.Height * widthPx / bitmap.Width, true);
				activity.RunOnUiThread(() => imageView.SetImageBitmap(bitmap));
			}
			catch (Exception ex)
			{
				Utilities.ConsoleLog(ex);
			}
		}

		/// <summary>
		/// Queues the images of the nodes for the prefetch service.
		/// </summary>
		public static void AddUriToAppImagePrefetchUriHashSet(IEnumerable<INode> nodes, Activity activity)
		{
			var app = (CoreApplication)activity.Application;
			lock (app.ImagePrefetchUris)
			{
				foreach (var image in nodes.OfType<Node.Media.Image>().Where(i => !string.IsNullOrEmpty(i.Uri)))
					app.ImagePrefetchUris.Add(image.Uri);
			}
		}
	}
}
