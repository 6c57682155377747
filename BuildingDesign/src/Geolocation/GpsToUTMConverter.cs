using System;

namespace BuildingDesign.Geolocation
{
	/// <summary>
	/// Converts WGS84 latitude and longitude (degrees) to Universal Transverse Mercator
	/// coordinates (metres) in the zone of the longitude.
	/// </summary>
	public class GpsToUTMConverter
	{
		/// <summary>
		/// A position in a UTM zone.
		/// </summary>
		public struct UTMResult
		{
			public double Easting;
			public double Northing;
			public int Zone;
			public bool IsNorthernHemisphere;
		}

		// The WGS84 ellipsoid and the UTM scale on the central meridian.
		const double SemiMajorAxis = 6378137.0;
		const double Flattening = 1 / 298.257223563;
		const double ScaleFactor = 0.9996;
		const double FalseEasting = 500000.0;
		const double FalseNorthingSouth = 10000000.0;

		public UTMResult GpsToUtm(double latitude, double longitude)
		{
			int zone = (int)Math.Floor((longitude + 180) / 6) + 1;
			if (zone > 60)
			{
				zone = 60;
			}
			double centralMeridian = (zone - 1) * 6 - 180 + 3;

			double e2 = Flattening * (2 - Flattening);
			double ep2 = e2 / (1 - e2);
			double phi = latitude * Math.PI / 180;
			double lambda = (longitude - centralMeridian) * Math.PI / 180;

			double sin = Math.Sin(phi);
			double cos = Math.Cos(phi);
			double tan = Math.Tan(phi);
			double n = SemiMajorAxis / Math.Sqrt(1 - e2 * sin * sin);
			double t = tan * tan;
			double c = ep2 * cos * cos;
			double a = cos * lambda;

			// The length of the meridian arc from the equator to the latitude.
			double e4 = e2 * e2;
			double e6 = e4 * e2;
			double m = SemiMajorAxis * ((1 - e2 / 4 - 3 * e4 / 64 - 5 * e6 / 256) * phi
				- (3 * e2 / 8 + 3 * e4 / 32 + 45 * e6 / 1024) * Math.Sin(2 * phi)
				+ (15 * e4 / 256 + 45 * e6 / 1024) * Math.Sin(4 * phi)
				- 35 * e6 / 3072 * Math.Sin(6 * phi));

			double easting = ScaleFactor * n * (a + (1 - t + c) * Math.Pow(a, 3) / 6
				+ (5 - 18 * t + t * t + 72 * c - 58 * ep2) * Math.Pow(a, 5) / 120) + FalseEasting;
			double northing = ScaleFactor * (m + n * tan * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * Math.Pow(a, 4) / 24
				+ (61 - 58 * t + t * t + 600 * c - 330 * ep2) * Math.Pow(a, 6) / 720));
			if (latitude < 0)
			{
				northing += FalseNorthingSouth;
			}

			return new UTMResult { Easting = easting, Northing = northing, Zone = zone, IsNorthernHemisphere = latitude >= 0 };
		}
	}
}
