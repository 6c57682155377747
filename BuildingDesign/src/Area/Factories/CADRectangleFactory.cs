/*
 * Turns a rectangle drawn with the CAD rectangle editor factory into a centred cuboid slab
 * GeometryHeight thick. SelectGeometryFactory creates the editor factory. CreateGeometry rotates
 * the drawn rectangle and folds the inverse rotation and its middle point into the transformation,
 * so the cuboid can be built around the origin and still be placed where the rectangle was drawn.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using BuildingDesign.CAD;
using WW.Cad.Model.Entities;

namespace BuildingDesign.Area.Factories
{
    /// <summary>A cad rectange factory</summary>
    public class CADRectangleFactory : InteractiveFactory
    {
        #region Ctor

        /// <summary>The default ctor</summary>
        public CADRectangleFactory()
            : base(Properties.Resources.TwoPointsRectangleAreaFactoryName, Properties.Resources.CADFactories)
        {
        }

        #endregion Ctor

        #region Properties

        public override string Id
        {
            get { return "Area_CADRectangleFactory"; }
        }

        protected override bool ApplyCADDrawingOffset
        {
            get { return true; }
        }

        #endregion Properties

        #region Logic
        protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(
            ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories)
        {
            // A new CAD rectangle editor factory is built on the scene manager; the editor's
            // factory list is ignored.
            return new BuildingDesign.CAD.CADRectangleFactory(sceneManager);
        }

        protected override IGeometry CreateGeometry(IGeometry geometry, ref MatrixD3 transformation)
        {
            var rectangle = geometry as LorsaRa.Math.LinearAlgebra.Geometry.D3.Rectangle;
            // With a centred origin, HalfSize is measured from the middle, which the cuboid below
            // relies on.
            rectangle.OriginLocation = OriginLocation.Center;

            // Rotating the rectangle by -π/2 about the X axis turns it into the plane the cuboid's
            // width and depth lie in.
            var rotation = MatrixD3.Rotation(new Vector3(1, 0, 0), -System.Math.PI / 2.0);
            rectangle.Transform(rotation);
            // The result composes the inverse rotation, a translation by minus NonTransformMiddle
            // and the incoming transformation. This undoes the rotation applied to the rectangle
            // and carries the origin-centred cuboid back to the rectangle's position.
            transformation = rotation.Inverse.Append(MatrixD3
                    .Translation(-rectangle.NonTransformMiddle).Append(transformation)
                    .ToMatrixD3())
                .ToMatrixD3();
            // The slab is lowered by GeometryHeight (0.05) along the Y axis.
            transformation.Translate(new Vector3(0, -GeometryHeight, 0));

            // Full sizes are twice the half sizes; for example, half size 2 by 1.5 gives a cuboid
            // 4 wide, 0.05 high and 3 deep. The rectangle's height becomes the cuboid's depth.
            var result = new Cuboid(rectangle.HalfSize.Width * 2, GeometryHeight,
                                   rectangle.HalfSize.Height * 2)
            {
                OriginLocation = OriginLocation3D.Center
            };

            return result;
        }

        #endregion Logic
    }
}
