/*
 * Feeds a list into an ArrayAdapter and recolours its rows. The closed spinner view and each
 * drop-down row both pass through Colour, which sets the text colour only when the row is a
 * TextView and TextColor has a value.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// A spinner's rows from a list, each row's text in TextColor.
	/// </summary>
	public class SpinnerAdapter<T> : ArrayAdapter<T>
	{
		public Color? TextColor { get; set; }

		public SpinnerAdapter(List<T> items, Context context, int rowLayoutResId) : base(context, rowLayoutResId, items)
		{
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			return Colour(base.GetView(position, convertView, parent));
		}

		public override View GetDropDownView(int position, View convertView, ViewGroup parent)
		{
			return Colour(base.GetDropDownView(position, convertView, parent));
		}

		View Colour(View row)
		{
			// A row layout whose root is not a TextView is returned unchanged.
			var text = row as TextView;
			if (text != null && TextColor.HasValue)
				text.SetTextColor(TextColor.Value);
			return row;
		}
	}
}
