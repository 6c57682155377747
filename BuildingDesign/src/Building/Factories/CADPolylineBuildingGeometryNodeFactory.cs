/*
 * Extrudes CAD-picked points like the polygon factory, differing only in display name and Id.
 */
namespace BuildingDesign.Building.Factories
{
	public class CADPolylineBuildingGeometryNodeFactory : CADPolygonBuildingGeometryNodeFactory
	{
		public CADPolylineBuildingGeometryNodeFactory()
			: base(BuildingDesign.Properties.Resources.PolylineBuildingFactoryName)
		{
		}

		public override string Id => "Building_CADPolylineBuildingGeometryNodeFactory";
	}
}
