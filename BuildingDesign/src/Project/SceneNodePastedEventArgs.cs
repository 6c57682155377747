/*
 * Event data pairing a copied scene node with the node pasted from it. The constructor checks both
 * for null through ValidationHelper, and each is exposed read-only.
 */
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Project
{
    public class SceneNodePastedEventArgs : EventArgs
    {
        ISceneNode<Vector3> _copiedNode;
        ISceneNode<Vector3> _pastedNode;

        /// <summary>
        /// Argument order matters: the source node comes first, the resulting pasted node second.
        /// </summary>
        public SceneNodePastedEventArgs(ISceneNode<Vector3> copiedNode, ISceneNode<Vector3> pastedNode)
        {
            ValidationHelper.ValidateNonNullArgument(copiedNode, "copiedNode");
            ValidationHelper.ValidateNonNullArgument(pastedNode, "pastedNode");

            _copiedNode = copiedNode;
            _pastedNode = pastedNode;
        }

        public ISceneNode<Vector3> CopiedNode
        {
            get { return _copiedNode; }
        }

        public ISceneNode<Vector3> PastedNode
        {
            get { return _pastedNode; }
        }
    }
}
