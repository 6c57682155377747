using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;

using BuildingDesign.Project;
using BuildingDesign.Room;

using System.Linq;

namespace BuildingDesign.Services
{
    /// <summary>
    /// Default implementation of <see cref="IRoomLookupService"/>.
    /// </summary>
    public class RoomLookupService : IRoomLookupService
    {
        /// <summary>
        /// Finds new parent for a spatial element node based on its location.
        /// </summary>
        /// <param name="node">The spatial element node.</param>
        /// <param name="oldParent">The spatial element's old parent node.</param>
        /// <param name="newParent">The new parent node.</param>
        public void FindSpatialRoomParent(ISceneNode<Vector3> node, out ISceneNode<Vector3> oldParent, out ISceneNode<Vector3> newParent)
        {
            ValidationHelper.ValidateNonNullArgument(node, "node");
            // Both out values stay null when the node has no Room or Area ancestor.
            oldParent = node.FindSemanticParent("Room", "Area");
            newParent = null;

            if (oldParent == null)
                return;

            // Bounding box is in global coordinates so it can be compared against room volumes.
            OrientedBoundingBox<Vector3> nodeBoundingBox = node.CreateOrientedBoundingBox(node.GlobalTransformation);

            //for nodes placed on a surface use the bounding box of the surface node
            if (node is GridNodeOnSurfaceFactory gridNodeOnSurface && gridNodeOnSurface.SurfaceNode is IGeometryNode<Vector3> surfaceNode)
            {
                // Surface transform is combined with the node's own transform to place the surface
                // box in world space.
                MatrixD3 globalTransformationOfSurface = surfaceNode.GlobalTransformation.ToMatrixD3() * node.GlobalTransformation.ToMatrixD3();
                nodeBoundingBox = surfaceNode.CreateOrientedBoundingBox(globalTransformationOfSurface);
            }

            if (nodeBoundingBox == null)
                return;

            Vector3[] nodeCorners = nodeBoundingBox.Corners;

            //the node stays in its old room if any of its corners lies inside it
            if (oldParent is BuildingDesign.Room.Room room)
            {
                IIntersectable<Vector3> oldRoomBoundingBox = room.GetRoomInterectable();
                if (oldRoomBoundingBox == null) return;

                // Any one corner inside the old room keeps the node there, making moves out of a
                // room deliberate.
                foreach (Vector3 corner in nodeCorners)
                {
                    // 0.01 is the containment tolerance used for every corner test.
                    if (oldRoomBoundingBox.SolidContains(corner, 0.01))
                        return;
                }
            }

            //try to find a new parent
            foreach (BuildingDesign.Room.Room newRoom in (node.Root() as ISceneNode<Vector3>).FindSemanticPath("Room", true))
            {
                // Hidden rooms and the current room are skipped.
                if (newRoom != oldParent && newRoom.IsVisibleInStructure())
                {
                    IIntersectable<Vector3> roomBoundingBox = newRoom.GetRoomInterectable();

                    if (roomBoundingBox == null) continue;

                    bool allCornersAreInside = nodeCorners.All(c => roomBoundingBox.SolidContains(c, 0.01));

                    if (allCornersAreInside)
                    {
                        newParent = newRoom;
                        return;
                    }
                }
            }
        }
    }
}
