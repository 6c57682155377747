using LorsaRa.Math.LinearAlgebra;
using System;

namespace LorsaRa.Lighting.Radiosity
{
	/// <summary>
	/// Normalized sky luminance models as a function of angle from zenith; angles past the horizon
	/// (pi/2) give zero.
	/// </summary>
	public static class Sky
	{
		/// <summary>
		/// Computes Chandrasekhar's (Snow) sky formula (normalized)
		/// </summary>
		/// <param name="gamma">Angle between [0, ?] where ? is the angle between source of light and zenith.</param>
		/// <returns>Normalized value of luminascence of the sky</returns>
		public static float SnowySky(float gamma)
		{
			if (gamma > (MathConstants.Pi / 2.0f))
			{
				return 0;
			}
			// At gamma 0 this gives 0.6 * 2 = 1.2; at the horizon it gives 0.6.
			return 0.6f * (1.0f + 1.0f * (float)System.Math.Sin((MathConstants.Pi / 2.0f) - gamma));
		}

		/// <summary>
		/// Computes Ovecasta sky formula (normalized)
		/// </summary>
		/// <param name="gamma">Angle between [0, ?] where ? is the angle between source of light and zenith.</param>
		/// <returns>Normalized value of luminascence of the sky</returns>
		public static float OvecastSky(float gamma)
		{
			if (gamma > (MathConstants.Pi / 2.0f))
			{
				return 0;
			}
			// At gamma 0 this gives 3/7 * 3 = 9/7; at the horizon it gives 3/7.
			return (3.0f / 7.0f) * (1.0f + 2.0f * (float)System.Math.Sin((MathConstants.Pi / 2.0f) - gamma));
		}
	}
}
