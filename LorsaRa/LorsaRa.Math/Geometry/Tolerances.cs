namespace LorsaRa.Math.Geometry
{
	/// <summary>
	/// Tolerances used when geometry is compared, merged or optimized: a distance, an angle (radians)
	/// and an area.
	/// </summary>
	public class Tolerances
	{
		public Tolerances(double distanceTolerance, double angleTolerance = 1e-6, double areaTolerance = 0.0)
		{
			DistanceTolerance = distanceTolerance;
			AngleTolerance = angleTolerance;
			AreaTolerance = areaTolerance;
		}

		public double DistanceTolerance { get; }

		public double AngleTolerance { get; }

		public double AreaTolerance { get; }
	}
}
