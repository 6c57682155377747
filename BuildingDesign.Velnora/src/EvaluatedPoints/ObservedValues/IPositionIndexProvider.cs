using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// Gives the position index of a light seen by an observer looking at the given angles.
	/// </summary>
	public interface IPositionIndexProvider
	{
		double PositionIndex(Vector3 observerPosition, Vector3 lightPosition, Vector2 lookAngle);
	}
}
