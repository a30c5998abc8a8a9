using System;
using System.Collections.Generic;
using System.Globalization;

namespace Core
{
	public static class ExtensionMethods
	{
		/// <summary>
		/// Reads a "u" format time ("2026-12-14 10:00:00Z") as UTC; other forms go through
		/// DateTime.Parse.
		/// </summary>
		public static DateTime ToUTCDateTime(this string value)
		{
			DateTime result;
			if (DateTime.TryParseExact(value, "u", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
				return result;
			return DateTime.Parse(value, CultureInfo.InvariantCulture);
		}

		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}
	}
}
