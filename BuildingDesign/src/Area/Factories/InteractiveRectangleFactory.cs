/*
 * Builds a box-shaped area from an interactively drawn rectangle. CreateGeometry lays the
 * rectangle flat, adjusts the caller's transformation to match, and returns a cuboid of
 * GeometryHeight. SelectGeometryFactory picks which scene node factory supplies the rectangle.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Area.Factories
{
    public class InteractiveRectangleFactory : InteractiveFactory
    {
        public InteractiveRectangleFactory() : base(Properties.Resources.TwoPointsRectangleAreaFactoryName, Properties.Resources.InteractiveFactories)
        {
        }

        public override string Id => "Area_InteractiveRectangleFactory";

        /// <summary>
        /// The input must be a Rectangle: for any other geometry the as cast gives null and the
        /// Transform call throws.
        /// </summary>
        protected override IGeometry CreateGeometry(IGeometry geometry, ref MatrixD3 transformation)
        {
            Rectangle rectangle = geometry as Rectangle;

            // Rotating by -π/2 about X turns the rectangle in place; rot.Inverse is then
            // multiplied in front of the transformation to compensate.
            MatrixD3 rot = MatrixD3.Rotation(new Vector3(1, 0, 0), -Math.PI / 2);
            rectangle.Transform(rot);

            transformation.Translate(new Vector3(0, -GeometryHeight, 0));
            transformation = rot.Inverse * transformation;

            // Half sizes are doubled into full extents: half size 5 by 3 gives a cuboid 10 wide,
            // GeometryHeight high and 6 deep.
            return new Cuboid(rectangle.HalfSize.Width * 2, GeometryHeight, rectangle.HalfSize.Height * 2) { OriginLocation = OriginLocation3D.OnBottomCenter };
        }

        protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories)
        {
            // Null when no D3 RectangleNodeFactory is among the candidates.
            return sceneNodeFactories.FirstOrDefault(f => f is LorsaRa.Modelling.Scene.D3.Factories.RectangleNodeFactory);
        }
    }
}
