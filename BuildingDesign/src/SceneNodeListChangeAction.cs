/*
 * Records one insertion or removal of a child under a parent scene node so that it can be undone
 * and redone. The constructor turns the raw child index into a position counted only over children
 * that Helper.IsGenerated rejects. Undo and Redo both walk the current child list with that
 * counter to find where to remove or re-insert SceneNode. Undo and Redo use the same steps with
 * the branches swapped, so they must stay mirror images of each other. Serialize writes both nodes
 * as references, plus the flag and the raw index.
 */
using LorsaRa.Common.Actions;
using System;
using System.Diagnostics;
using System.Linq;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.XML;
using LorsaRa.Common;

namespace BuildingDesign
{
    [DebuggerDisplay("{Name}")]
    public partial class SceneNodeListChangeAction : IAction, ISerializable
    {
        #region public SceneNodeListChangeAction(ISceneNode<Vector3> parentNode, ISceneNode<Vector3> sceneNode, int nodeIndex, bool added)
        /// <summary>
        /// Creates an instance of the class <see cref="SceneNodeListChangeAction"/>.
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="sceneNode"></param>
        /// <param name="nodeIndex"></param>
        /// <param name="added"></param>
        public SceneNodeListChangeAction(ISceneNode<Vector3> parentNode, ISceneNode<Vector3> sceneNode, int nodeIndex, bool added)
        {
            ValidationHelper.ValidateNonNullArgument(parentNode, "parentNode");
            ValidationHelper.ValidateNonNullArgument(sceneNode, "sceneNode");
            // nodeIndex may equal Children.Count, which stands for the slot after the last child.
            if (nodeIndex < 0 || nodeIndex > parentNode.Children.Count)
                throw new ArgumentException($"Changed index value is invalid: {nodeIndex}.");

            SceneNode = sceneNode;
            ParentSceneNode = parentNode;
            NodeWasAdded = added;
            OriginalIndex = nodeIndex;
            // Starts at zero and counts the children before nodeIndex that are not generated. For
            // example, with children [A, G1, B, G2], where G1 and G2 are generated, and nodeIndex
            // 3, the result is 2.
            IndexWithoutGeneratedNodes = 0;

            // The count uses the child list as it is at construction time, so that list must
            // already be in the state that nodeIndex refers to.
            for(int i = 0; i < nodeIndex; i++)
            {
                if (!LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(ParentSceneNode.Children[i]))
                    ++IndexWithoutGeneratedNodes;
            }

        }
        #endregion

        public string Name => nameof(SceneNodeListChangeAction);

        #region public bool NodeWasAdded { get; private set; }
        public bool NodeWasAdded { get; private set; }
        #endregion

        #region public int OriginalIndex { get; private set; }
        public int OriginalIndex { get; private set; }
        #endregion

        #region public int IndexWithoutGeneratedNodes { get; private set; }
        public int IndexWithoutGeneratedNodes { get; private set; }
        #endregion

        #region public ISceneNode<Vector3> SceneNode { get; private set; }
        /// <summary>
        /// Gets the changed <see cref="ISceneNode{Vector3}"/>.
        /// </summary>
        public ISceneNode<Vector3> SceneNode { get; private set; }
        #endregion

        #region public ISceneNode<Vector3> ParentSceneNode { get; private set; }
        /// <summary>
        /// Gets the parent <see cref="ISceneNode{Vector3}"/>.
        /// </summary>
        public ISceneNode<Vector3> ParentSceneNode { get; private set; }
        #endregion

        #region public bool Undo()
        /// <summary>
        /// Reverts the change of the child list.
        /// </summary>
        public bool Undo()
        {
            // Children is changed in place, and each branch stops at the first match.
            var childrens = ParentSceneNode.Children;

            // Undoing an addition removes whichever non-generated child sits at the stored
            // position. The node there is not checked against SceneNode.
            if(NodeWasAdded)
            {
                int listIndex = 0;
                for(int i=0; i< childrens.Count; i++)
                {
                    if (!LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(childrens[i]))
                    {
                        // listIndex goes up only for non-generated children, so generated children
                        // between them do not shift the target.
                        if(listIndex++==IndexWithoutGeneratedNodes)
                        {
                            childrens.RemoveAt(i);
                            return true;
                        }
                    }
                }
            }
            else
            {
                // Undoing a removal puts SceneNode back in front of the non-generated child that
                // now holds its old position.
                int listIndex = 0;
                for (int i = 0; i < childrens.Count; i++)
                {
                    if (!LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(childrens[i]))
                    {
                        if (listIndex++ == IndexWithoutGeneratedNodes)
                        {
                            childrens.Insert(i, SceneNode);
                            return true;
                        }
                    }
                }
                // No non-generated child matched, but exactly the stored number of them exist, so
                // the node belongs after all of them. For example, with children [A, G1] and a
                // stored position of 1, a "Road" parent gets [A, node, G1], and any other parent
                // gets [A, G1, node].
                if (listIndex == IndexWithoutGeneratedNodes)
                {
                    // For a "Road" parent, listIndex is used as a raw index into Children, which
                    // puts the node before any trailing generated children.
                    if(BuildingDesign.Project.Helper.Semantic(ParentSceneNode)=="Road")
                        childrens.Insert(listIndex, SceneNode);
                    else
                        childrens.Add(SceneNode);

                    return true;
                }
            }

            // Reached when the list has fewer non-generated children than the stored position, or
            // when nothing matched while removing. Nothing is changed in that case.
            return false;
        }
        #endregion

        #region public bool Redo()
        /// <summary>
        /// Applies the change of the child list again.
        /// </summary>
        public bool Redo()
        {
            var childrens = ParentSceneNode.Children;

            // Redoing an addition re-inserts the node in the same way as undoing a removal.
            if (NodeWasAdded)
            {
                int listIndex = 0;
                for (int i = 0; i < childrens.Count; i++)
                {
                    if (!LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(childrens[i]))
                    {
                        if (listIndex++ == IndexWithoutGeneratedNodes)
                        {
                            childrens.Insert(i, SceneNode);
                            return true;
                        }
                    }
                }
                if (listIndex == IndexWithoutGeneratedNodes)
                {
                    if (BuildingDesign.Project.Helper.Semantic(ParentSceneNode) == "Road")
                        childrens.Insert(listIndex, SceneNode);
                    else
                        childrens.Add(SceneNode);

                    return true;
                }
            }
            else
            {
                // Redoing a removal takes out the non-generated child at the stored position, as
                // undoing an addition does.
                int listIndex = 0;
                for (int i = 0; i < childrens.Count; i++)
                {
                    if (!LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(childrens[i]))
                    {
                        if (listIndex++ == IndexWithoutGeneratedNodes)
                        {
                            childrens.RemoveAt(i);
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region public void Serialize(ISerializationData data)
        /// <summary>
        /// Writes the change: the nodes as references, the place and whether the node was added.
        /// </summary>
        public void Serialize(ISerializationData data)
        {
            data.Add(ParentSceneNode, nameof(ParentSceneNode), SerializationType.Reference);
            data.Add(SceneNode, nameof(SceneNode), SerializationType.Reference);
            data.AddValueType(NodeWasAdded, nameof(NodeWasAdded));
            // The raw OriginalIndex is written, not IndexWithoutGeneratedNodes.
            data.AddValueType(OriginalIndex, nameof(OriginalIndex));
        }
        #endregion

        #region public bool Equals(IAction otherAction)
        /// <summary>
        /// Whether the action can be combined with the other action.
        /// </summary>
        /// <param name="otherAction">The action to compare to.</param>
        /// <returns>Whether two actions can be combined.</returns>
        public bool Equals(IAction otherAction) => false;
        #endregion
    }
}
