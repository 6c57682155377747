namespace LorsaRa.Math.LinearAlgebra.Geometry.Channels
{
	/// <summary>
	/// Whether a point of a mesh lies inside: the values of the "IsInside" channel, one byte each,
	/// that files written before version 39 carry.
	/// </summary>
	public enum IsInsideEnum : byte
	{
		Outside,
		Inside,
	}
}
