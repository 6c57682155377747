/*
 * Holds one pole's bottom and top points and two arrays of luminaire and mounting positions. The
 * arrays are kept by reference, unchecked, and only the constructor can replace them.
 */
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign.Velnora.Roads
{
	public class LuminairePoleData
	{
		public LuminairePoleData(Vector3 poleBottomPoint, Vector3 poleTopPoint, Vector3[] luminairePositions, Vector3[] luminaireMountingPositions)
		{
			PoleBottomPoint = poleBottomPoint;
			PoleTopPoint = poleTopPoint;
			LuminairePositions = luminairePositions;
			LuminaireMountingPositions = luminaireMountingPositions;
		}

		public Vector3 PoleBottomPoint { get; set; }

		public Vector3 PoleTopPoint { get; set; }

		public Vector3[] LuminairePositions { get; private set; }

		public Vector3[] LuminaireMountingPositions { get; private set; }
	}
}
