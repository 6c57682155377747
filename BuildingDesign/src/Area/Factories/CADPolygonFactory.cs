/*
 * Turns a polygon drawn with the CAD polygon editor factory into a thin extruded area slab.
 * SelectGeometryFactory supplies that editor factory. When drawing finishes, InteractiveFactory
 * passes the drawn geometry and its global transformation to CreateGeometry. CreateGeometry adds
 * the offset found for the points to that transformation, lowers it by GeometryHeight, orients the
 * polygon along E2 and extrudes it.
 */
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using WW.Cad.Model.Entities;

namespace BuildingDesign.Area.Factories
{
    /// <summary>A cad polygon factory</summary>
    public class CADPolygonFactory : InteractiveFactory
    {
        #region Ctor

        /// <summary>The default ctor</summary>
        public CADPolygonFactory()
            : base(Properties.Resources.PolygonAreaFactoryName, Properties.Resources.CADFactories)
        {
        }

        #endregion Ctor

        #region Properties

        public override string Id
        {
            get { return "Area_CADPolygonFactory"; }
        }

        protected override bool ApplyCADDrawingOffset
        {
            get { return true; }
        }

        #endregion Properties

        #region Logic

        protected override IGeometry CreateGeometry(IGeometry geometry, ref MatrixD3 transformation)
        {
            // The drawn geometry must be a D3 Polygon; its points, normal and orientation are used
            // directly below.
            var polygon = geometry as LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon;

            var offset = Helper.FindOffsetAndMinimizeValues(polygon.Points);
            // The offset from the helper is added to the transformation together with a downward
            // shift of GeometryHeight (0.05) along the Y axis.
            transformation.Translate(offset + new Vector3(0, -GeometryHeight, 0));

            // A normal pointing against E2 gives a negative dot product, for example (0,-1,0)·E2 =
            // -1, so the polygon is flipped and every extrusion starts from a polygon facing E2.
            if (polygon.PlaneNormal.DotProduct(Vector3.E2) < 0)
            {
                polygon.Flip();
            }

            var extrudedGeometry = new ExtrudedGeometryVector(polygon, GeometryHeight, flipped: false);

            return extrudedGeometry;
        }

        protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(
            ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories)
        {
            // A new CAD polygon editor factory is built on the scene manager; the editor's factory
            // list is not consulted.
            return new BuildingDesign.CAD.CADPolygonFactory(sceneManager);
        }

        #endregion Logic
    }
}
