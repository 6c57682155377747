/*
 * Event data carrying one scene node, which the constructor checks for null through
 * ValidationHelper before storing it for read-only access.
 */
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Project
{
    public class SceneNodeEventArgs : EventArgs
    {
        private ISceneNode<Vector3> _sceneNode;

        public SceneNodeEventArgs(ISceneNode<Vector3> sceneNode)
        {
            ValidationHelper.ValidateNonNullArgument(sceneNode, "sceneNode");

            _sceneNode = sceneNode;
        }

        public ISceneNode<Vector3> SceneNode
        {
            get { return _sceneNode; }
        }
    }
}
