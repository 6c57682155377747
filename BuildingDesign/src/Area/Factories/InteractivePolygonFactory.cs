/*
 * Interactive area factory that reuses the editor's own polygon node factory. It extrudes whatever
 * polygon is drawn into a slab GeometryHeight thick and leaves the transformation unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;

namespace BuildingDesign.Area.Factories
{
    /// <summary>An interactive polygon factory</summary>
    public class InteractivePolygonFactory : InteractiveFactory
    {
        #region Ctor

        /// <summary>The default ctor</summary>
        public InteractivePolygonFactory()
            : base(Properties.Resources.PolygonAreaFactoryName, Properties.Resources.InteractiveFactories)
        {
        }

        #endregion Ctor

        #region Properties

        public override string Id
        {
            get { return "Area_InteractivePolygonFactory"; }
        }

        #endregion Properties

        #region Logic

        protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(
            ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories)
        {
            // Takes the first PolygonNodeFactory in the editor's list, or returns null when the
            // list has none.
            return sceneNodeFactories.FirstOrDefault(f => f is PolygonNodeFactory);
        }

        protected override IGeometry CreateGeometry(IGeometry geometry, ref MatrixD3 transformation)
        {
            // Unlike the CAD variant, it neither flips the geometry nor changes the
            // transformation; the drawn geometry must be IExtrudable.
            return new ExtrudedGeometryVector(geometry as IExtrudable, GeometryHeight, flipped: false);
        }
        #endregion Logic
    }
}
