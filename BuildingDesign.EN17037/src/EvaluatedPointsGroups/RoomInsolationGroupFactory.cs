/*
 * Creates RoomInsolationGroup nodes on the project's evaluated-points layer without user
 * interaction. It attaches them only under a room. A target inside a room is replaced by the first
 * "Room" node on its semantic path. If no room is found, the node is not added at all.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.EvaluatedPointsGroups.Factories;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using System.Linq;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPointsGroups;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling;
using Props = LorsaRa.Common.Properties.Resources;
using Resources = BuildingDesign.EN17037.Properties.Resources;

namespace BuildingDesign.EN17037.EvaluatedPointsGroups
{
  public class RoomInsolationGroupFactory : Factory
  {
    public RoomInsolationGroupFactory(string name) : base(name, Props.Group_General)
    {
    }

    public override string Id => "RoomInsolationGroupFactory_EN17037";

    public override bool IsInteractive => false;

    public override string UserSettingsId => "EvaluatedPointsGroupFactory";

    public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index = -1)
    {
      // get room node in case we're adding it to some child node
      if (!nodeParent.IsRoom())
      {
        var room = nodeParent.FindSemanticPath("Room", false).FirstOrDefault();
        if (room != null)
          nodeParent = room;
      }

      // Re-checked because the lookup may have found nothing.
      if (nodeParent.IsRoom())
        base.AddNodeToParent(nodeParent, sceneNode, index);
    }

    protected override ISceneNode<Vector3> CreateNode()
    {
      // The factory's Name becomes the group's observed value name.
      return new RoomInsolationGroup(Name, ProjectViewModel.Model.GetLayer(Project.Project.EvaluatedPointsLayerId));
    }
  }
}
