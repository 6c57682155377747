namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// Constants in single precision, for the computations that run in floats.
	/// </summary>
	public static class MathConstants
	{
		public const float Pi = System.MathF.PI;
	}
}
