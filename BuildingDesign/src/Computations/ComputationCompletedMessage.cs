/*
 * Defines messenger payloads saying that a computation finished or was cleared for a project,
 * optionally limited to one scene node. Both message types carry the same data and differ only by
 * type, so recipients pick one by the type they register for.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BuildingDesign.Computations
{
    public class ComputationMessageData
    {
        /// <summary>
        /// Both message constructors pass null here when no node is given, so SceneNode may be
        /// null.
        /// </summary>
        public ComputationMessageData(Project.Project project, ISceneNode<Vector3> sceneNode)
        {
            Project = project;
            SceneNode = sceneNode;
        }
        public Project.Project Project { get; }
        public ISceneNode<Vector3>? SceneNode { get; }
    }

    public class ComputationCompletedMessage : ValueChangedMessage<ComputationMessageData>
    {
        /// <summary>
        /// Without sceneNode, recipients read Value.SceneNode as null.
        /// </summary>
        public ComputationCompletedMessage(Project.Project project, ISceneNode<Vector3>? sceneNode = null) : base(new ComputationMessageData(project, sceneNode))
        {
        }
    }

    public class ComputationClearedMessage : ValueChangedMessage<ComputationMessageData>
    {
        public ComputationClearedMessage(Project.Project project, ISceneNode<Vector3>? sceneNode = null) : base(new ComputationMessageData(project, sceneNode))
        {
        }
    }
}
