/*
 * Creates RoomInsolationGroup nodes on the current project's evaluated-points layer and attaches
 * them only to rooms. A parent that is not a room is replaced by the first Room found under it. If
 * no room is found, the node is not added.
 */
using BuildingDesign.EvaluatedPointsGroups.Factories;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Common.MVVM;
using LorsaRa.Modelling.Scene;
using System.Linq;
using BuildingDesign.Project;
using BuildingDesign.EvaluatedPointsGroups;
using LorsaRa.Common;

namespace BuildingDesign.Mimetra.EvaluatedPointsGroups
{
    public class RoomInsolationGroupFactory : Factory
    {
        public RoomInsolationGroupFactory(string name) : base(name, LorsaRa.Common.Properties.Resources.Group_General)
        {
        }

        public override string Id => "RoomInsolationGroupFactory";

        public override bool IsInteractive => false;

        public override string UserSettingsId => "EvaluatedPointsGroupFactory";

        public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index)
        {
            if (!Project.Helper.IsRoom(nodeParent))
            {
                // Searches below the given parent. If the parent holds several rooms, the group
                // goes into the first one returned.
                var room = nodeParent.FindSemanticPath("Room", false).FirstOrDefault();
                if (room != null)
                    nodeParent = room;
            }
            if (Project.Helper.IsRoom(nodeParent))
            {
                base.AddNodeToParent(nodeParent, sceneNode, index);
            }
        }

        protected override ISceneNode<Vector3> CreateNode()
        {
            // The factory's Name becomes the name of the group's initial Insolation value.
            return new RoomInsolationGroup(Name, ProjectViewModel.Model.GetLayer(Project.Project.EvaluatedPointsLayerId));
        }
    }
}
