/*
 * Turns a polygon drawn with the polygon node factory into an extruded room.
 * ComputeRoomTransformation estimates how the outline is rotated about the vertical axis and
 * undoes that rotation on the points. It then returns a transformation that carries the aligned
 * outline back into place. CreateRoomGeometry makes the polygon face up before extruding it by
 * RoomHeight.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using static LorsaRa.Math.LinearAlgebra.Helper;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Room.Factories
{
    public class InteractivePolygonFactory : InteractiveFactory
    {
        public InteractivePolygonFactory() : base(Properties.Resources.PolygonRoomFactoryName,Properties.Resources.InteractiveFactories) { }

        /// <inheritdoc/>
        public override string Id => "Room_InteractivePolygonFactory";

        public static ITransformation<Vector3, double> ComputeRoomTransformation(IList<Vector3> polygonPoints, ITransformation<Vector3,double> nodeTransformation)
        {
            ITransformation<Vector3, double> roomTransformation;
            // A zero angle means the outline is treated as already axis-aligned, and only the
            // offset is added to the node transformation.
            var angle = polygonPoints.FindProbableRotation();
            if (angle != 0)
            {
                Vector3 turningPoint = polygonPoints.FindOffsetAndMinimizeValues();
                var rotationMatrix = MatrixD3.Rotation(Vector3.E2, angle);
                var inverseMatrix = rotationMatrix.Inverse;
                // TransformPoints receives the caller's list itself and its result is not kept, so
                // the following offset is read from that same list after un-rotating.
                inverseMatrix.TransformPoints(polygonPoints);

                // The product combines the aligned outline's offset, the rotation about E2, the
                // turning point recorded before un-rotating, and the drawn node's own
                // transformation.
                roomTransformation = MatrixD3.Translation(polygonPoints.FindOffsetAndMinimizeValues()) * 
                                     rotationMatrix * 
                                     MatrixD3.Translation(turningPoint)* 
                                     nodeTransformation.ToMatrixD3();
            }
            else
                roomTransformation = MatrixD3.Translation(polygonPoints.FindOffsetAndMinimizeValues()) * nodeTransformation.ToMatrixD3();

            return roomTransformation;
        }

        /// <inheritdoc/>
        protected override ExtrudedGeometryVector CreateRoomGeometry(IGeometry<Vector3> geometry, ITransformation<Vector3, double> transformation, out ITransformation<Vector3, double> roomTransformation)
        {
            var polygon = geometry as Polygon;
            roomTransformation = ComputeRoomTransformation(polygon.Points, transformation);
            // A normal with a negative component along E2 is flipped so the base polygon faces +E2
            // before extrusion; the points were already passed to ComputeRoomTransformation above.
            if (polygon.PlaneNormal.DotProduct(Vector3.E2) < 0)
                polygon.Flip();

            // The polygon is extruded by the inherited RoomHeight and the solid is flipped, the
            // same final step the L-shaped factories take.
            ExtrudedGeometryVector extrudedGeometry = new(polygon, RoomHeight);
            extrudedGeometry.Flip();
            return extrudedGeometry;
        }

        /// <inheritdoc/>
        protected override ISceneNodeFactory<Vector3> SelectGeometryFactory(ISceneManager<Vector3> sceneManager, IEnumerable<SceneNodeFactory<Vector3>> sceneNodeFactories)
        {
            // Yields null when no PolygonNodeFactory is registered.
            return sceneNodeFactories.FirstOrDefault(f => f is PolygonNodeFactory);
        }
    }
}
