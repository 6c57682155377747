/*
 * Creates daylight-ratio evaluation point groups as scene nodes and attaches them only beneath a
 * room node. When the given parent is not a room, the first room found by a semantic path lookup
 * from that parent replaces it. New groups are initialized with the project's evaluated-points
 * layer.
 */
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Daylight.Properties;
using BuildingDesign.Node.Factories;
using BuildingDesign.Project;
using System.Linq;
using NodeHelper = BuildingDesign.Project.Helper;


namespace BuildingDesign.Wdls.EvaluatedPointsGroups;

public class DaylightRatioInRoomGroupFactory :
    Factory
{
    #region Construction

    public DaylightRatioInRoomGroupFactory()
        : base("EvaluatedPointsGroup",
                Resources.DaylightRatioInRoomGroupFactory,
                LorsaRa.Common.Properties.Resources.Group_General)
    {
    }

    #endregion

    #region Properties

    /// <inheritdoc />
    public override string Id => "EvaluatedPointsGroups_DaylightRatioInRoomGroupFactory";

    /// <inheritdoc />
    public override bool IsInteractive => false;

    /// <inheritdoc />
    public override string UserSettingsId => "EvaluatedPointsGroupFactory";

    #endregion

    #region Methodes

    /// <inheritdoc/>
    public override void AddNodeToParent(
        ISceneNode<Vector3> nodeParent,
        ISceneNode<Vector3> sceneNode,
        int index = -1)
    {
        if (!NodeHelper.IsRoom(nodeParent))
        {
            // The parent keeps its original value when the lookup yields no node, so the room test
            // below decides the outcome.
            var roomCandidate = NodeHelper.FindSemanticPath(nodeParent, "Room", false).FirstOrDefault();

            if (roomCandidate != null)
            {
                nodeParent = roomCandidate;
            }
        }

        // Checked again because the lookup may find nothing; in that case the node is silently not
        // added.
        if (NodeHelper.IsRoom(nodeParent))
        {
            base.AddNodeToParent(
                nodeParent,
                sceneNode,
                index);
        }
    }

    /// <inheritdoc/>
    protected override ISceneNode<Vector3> CreateNode()
    {
        // The layer is fetched from the current project model each time a node is created.
        var isExchangeRequirementLayer = ProjectViewModel.Model.GetLayer(Project.Project.EvaluatedPointsLayerId);

        return DaylightRatioInRoomGroup.CreateInitialized(
            isExchangeRequirementLayer);
    }

    #endregion
}
