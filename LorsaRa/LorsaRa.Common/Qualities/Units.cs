namespace LorsaRa.Common.Qualities
{
	/// <summary>
	/// Units outside the SI that the program shows values in.
	/// </summary>
	public static class Units
	{
		public static readonly Quality<double> ArcDegree = Helper.Linear(Quantities.PlaneAngle, "°", System.Math.PI / 180);
		public static readonly Quality<double> MilliMeter = Helper.Linear(Quantities.Length, "mm", 1e-3);
		public static readonly Quality<double> Minute = Helper.Linear(Quantities.Time, "min", 60);
		public static readonly Quality<double> Hour = Helper.Linear(Quantities.Time, "h", 3600);

		/// <summary>
		/// A twelfth of the <see cref="Year"/>.
		/// </summary>
		public static readonly Quality<double> Month = Helper.Linear(Quantities.Time, "month", 365.25 * 24 * 3600 / 12);

		/// <summary>
		/// The Julian year of 365.25 days.
		/// </summary>
		public static readonly Quality<double> Year = Helper.Linear(Quantities.Time, "a", 365.25 * 24 * 3600);
	}
}
