/*
 * Maps an angle in radians to a weight clamped to [0, 1] for three window types; the empty window
 * always returns 1.
 */
using LorsaRa.Math;
using System;

namespace LorsaRa.Lighting.Radiosity
{
	public static class WindowCharacteristic
	{
		public static float SimpleWindow(float angle)
		{
			double sin = System.Math.Sin(angle);
			double degrees = AngleHelper.RadianToDegree(angle);
			// At angle 0 this gives 1·(1+0)+1−1 = 1.
			double value = System.Math.Cos(angle) * (1 + sin * sin * sin) + System.Math.Exp(-degrees / 27) - System.Math.Exp(-degrees / 26);
			if (value > 1)
			{
				return 1;
			}
			if (value < 0)
			{
				return 0;
			}
			return (float)value;

		}

		public static float DoubleWindow(float angle)
		{
			double cosinus = System.Math.Cos(angle);
			// At angle 0, cos is 1 and the value is 1·(1.5−0.5) = 1. At π/2 it drops to 0.
			double value = cosinus * (1.5 - (cosinus * cosinus) / 2.0);
			if (value > 1)
			{
				return 1;
			}
			if (value < 0)
			{
				return 0;
			}
			return (float)value;
		}

		public static float EmptyWindow(float angle)
		{
			return 1;
		}
	}
}
