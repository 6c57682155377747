using System;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.Geolocation
{
	/// <summary>
	/// Converts WGS84 latitude and longitude (degrees) to the Czech and Slovak national grid
	/// S-JTSK (Krovak's oblique conformal conic projection on the Bessel ellipsoid), placed in the
	/// scene as the UTM positions are: east along X, north against Z.
	/// </summary>
	public static class GPSToS_JTSKConverter
	{
		const double DegreeToRadian = Math.PI / 180;
		const double SecondToRadian = DegreeToRadian / 3600;

		public static Vector3 GPSToS_JTSK(double latitude, double longitude)
		{
			// WGS84 geodetic position to geocentric coordinates.
			double a = 6378137.0;
			double e2 = 1 - Math.Pow(1 - 1 / 298.257223563, 2);
			double b = latitude * DegreeToRadian;
			double l = longitude * DegreeToRadian;
			double n = a / Math.Sqrt(1 - e2 * Math.Sin(b) * Math.Sin(b));
			double x = n * Math.Cos(b) * Math.Cos(l);
			double y = n * Math.Cos(b) * Math.Sin(l);
			double z = n * (1 - e2) * Math.Sin(b);

			// Helmert transformation from WGS84 to the S-JTSK datum.
			const double dx = -570.69, dy = -85.69, dz = -462.84, m = 3.543e-6;
			const double wx = -4.99821 * SecondToRadian, wy = -1.58676 * SecondToRadian, wz = -5.2611 * SecondToRadian;
			double xs = dx + (1 + m) * (x + wz * y - wy * z);
			double ys = dy + (1 + m) * (-wz * x + y + wx * z);
			double zs = dz + (1 + m) * (wy * x - wx * y + z);

			// Geocentric coordinates to the Bessel ellipsoid.
			double aBessel = 6377397.15508;
			double e2Bessel = 1 - Math.Pow(1 - 1 / 299.152812853, 2);
			double bBessel = aBessel * Math.Sqrt(1 - e2Bessel);
			double ep2 = (aBessel * aBessel - bBessel * bBessel) / (bBessel * bBessel);
			double p = Math.Sqrt(xs * xs + ys * ys);
			double theta = Math.Atan(zs * aBessel / (p * bBessel));
			double latitudeBessel = Math.Atan((zs + ep2 * bBessel * Math.Pow(Math.Sin(theta), 3)) / (p - e2Bessel * aBessel * Math.Pow(Math.Cos(theta), 3)));
			double longitudeBessel = 2 * Math.Atan(ys / (p + xs));

			// Krovak's projection: the ellipsoid onto the Gauss sphere, the sphere onto the
			// oblique cone.
			const double e = 0.081696831215303, alpha = 1.000597498371542, k2 = 1.00685001861538;
			const double cone = 0.97992470462083, rho0 = 12310230.12797036;
			const double sinUQ = 0.863499969506341, cosUQ = 0.504348889819882;
			const double sinVQ = 0.420215144586493, cosVQ = 0.907424504992097;
			double sinB = Math.Sin(latitudeBessel);
			double t = (1 - e * sinB) / (1 + e * sinB);
			t = (1 + sinB) * (1 + sinB) / (1 - sinB * sinB) * Math.Exp(e * Math.Log(t));
			t = k2 * Math.Exp(alpha * Math.Log(t));
			double sinU = (t - 1) / (t + 1);
			double cosU = Math.Sqrt(1 - sinU * sinU);
			double v = alpha * longitudeBessel;
			double cosDV = cosVQ * Math.Cos(v) + sinVQ * Math.Sin(v);
			double sinDV = sinVQ * Math.Cos(v) - cosVQ * Math.Sin(v);
			double sinS = sinUQ * sinU + cosUQ * cosU * cosDV;
			double cosS = Math.Sqrt(1 - sinS * sinS);
			double sinD = sinDV * cosU / cosS;
			double cosD = Math.Sqrt(1 - sinD * sinD);
			double eps = cone * Math.Atan(sinD / cosD);
			double rho = rho0 * Math.Exp(-cone * Math.Log((1 + sinS) / cosS));
			double jtskX = rho * Math.Cos(eps);
			double jtskY = rho * Math.Sin(eps);

			// S-JTSK X runs south and Y west.
			return new Vector3(-jtskY, 0, jtskX);
		}
	}
}
