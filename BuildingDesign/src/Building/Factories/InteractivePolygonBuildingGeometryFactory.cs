/*
 * Builds a building from a polygon drawn interactively, with the scene's extruded-geometry factory
 * producing the shape. After the base class creates the geometry, an extruded polygon gets an
 * offset computed from its points, and that offset is appended as a translation to the building
 * transformation. The extrusion is flipped when its base plane's normal points against E2.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System.Linq;

namespace BuildingDesign.Building.Factories
{
    public class InteractivePolygonBuildingGeometryFactory : InteractiveFactory
    {
        #region Constructor
        public InteractivePolygonBuildingGeometryFactory()
            : base(Properties.Resources.PolygonBuildingFactoryName, Properties.Resources.InteractiveFactories)
        {

        }
        #endregion

        public override string Id
        {
            get
            {
                return "Building_InteractivePolygonBuildingGeometryFactory";
            }
        }

        protected override IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> buildingTransformation)
        {
            IGeometry buildingGeometry = base.CreateBuildingGeometry(out buildingTransformation);

            // Any other geometry type is returned unchanged, together with the base class's
            // transformation.
            if (buildingGeometry is ExtrudedGeometryVector)
            {
                Polygon polygon = ((ExtrudedGeometry)(buildingGeometry as ExtrudedGeometryVector)).Base as Polygon;

                Vector3 vectorTranslation = Helper.FindOffsetAndMinimizeValues(polygon.Points);
                buildingTransformation = buildingTransformation.AppendIfNotNull(MatrixD3.Translation(vectorTranslation));

                // Some messy triangulators can generate faces with wrong normals (pointing down)
                // in those cases, just flip the face on creation
                if (polygon.PlaneNormal.DotProduct(Vector3.E2) < 0)
                    (buildingGeometry as ExtrudedGeometryVector).Flip();
            }

            return buildingGeometry;
        }

        protected override SceneNodeFactory<Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel)
        {
            // Picks the first extruded-geometry factory among the scene editor's factories, or
            // null when none is registered.
            return projectViewModel.SceneEditor.Factories.FirstOrDefault(
                 f => f is LorsaRa.Modelling.Scene.D3.Factories.ExtrudedGeometryVectorNodeFactory);
        }
    }
}
