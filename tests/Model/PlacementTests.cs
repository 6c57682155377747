using LorsaRa.Math.LinearAlgebra;
using Xunit;

namespace BuildingDesign.Tests.Model
{
	public class PlacementTests
	{
		// An exploded solid keeps the node of a face whose placement moved by less than the
		// tolerance (ExplodedSolidNode.FindOldNode), so its settings survive a regeneration.
		[Fact]
		public void PlacementsAreEqualOnlyWithinTheTolerance()
		{
			var placement = MatrixD3.Rotation(Vector3.E2, System.Math.PI / 2) * MatrixD3.Translation(1, 0, 2);
			var nudged = placement * MatrixD3.Translation(1e-7, 0, 0);

			Assert.True(placement.Equals(nudged, 1e-6));
			Assert.False(placement.Equals(nudged));
			Assert.False(placement.Equals(placement * MatrixD3.Translation(0, 0, 1e-5), 1e-6));
		}
	}
}
