/*
 * Reads the device's last known position from the location service and gives the haversine
 * distance between two points given in degrees.
 */
using System;
using Android.App;
using Android.Content;
using Android.Locations;

namespace Core.GeoLocation
{
	/// <summary>
	/// The device's last known position, from the location service.
	/// </summary>
	public static class GeoLocationListener
	{
		public static bool Initialised
		{
			get { return Application.Context != null; }
		}

		public static Location GetLastKnownLocation()
		{
			var manager = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
			// GPS first, then the network fix; null when neither has one.
			return manager.GetLastKnownLocation(LocationManager.GpsProvider) ?? manager.GetLastKnownLocation(LocationManager.NetworkProvider);
		}

		/// <summary>
		/// Great-circle distance between two points.
		/// </summary>
		public static double DistanceInMetres(double lat1, double long1, double lat2, double long2)
		{
			double toRadians = Math.PI / 180;
			double a = Math.Pow(Math.Sin((lat2 - lat1) * toRadians / 2), 2) + Math.Cos(lat1 * toRadians) * Math.Cos(lat2 * toRadians) * Math.Pow(Math.Sin((long2 - long1) * toRadians / 2), 2);
			// 6371000 is the Earth's mean radius in metres: points one degree of latitude apart
			// give about 111195 m.
			return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
		}
	}
}
