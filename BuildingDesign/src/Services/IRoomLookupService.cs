/*
 * Finds a node's spatial room parent and reports both the old and the new parent through out
 * parameters.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Services
{
    public interface IRoomLookupService
    {
        void FindSpatialRoomParent(ISceneNode<Vector3> node, out ISceneNode<Vector3> oldParent, out ISceneNode<Vector3> newParent);
    }
}
