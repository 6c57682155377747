namespace BuildingDesign.Wdls.EvaluatedPointsGroups
{
  using System.Linq;
  using LorsaRa.Common.MVVM;
  using LorsaRa.Modelling.Scene.Nodes;
  using LorsaRa.Math.LinearAlgebra;
  using BuildingDesign.Project;
  using Helper = BuildingDesign.Project.Helper;

  /// <summary>
  /// Factory for creating daylight ratio on openings groups.
  /// </summary>
  public class DaylightRatioOnOpeningsGroupFactory
    : BuildingDesign.Node.Factories.Factory
  {
    #region Construction

    /// <summary>
    /// Designated constructor.
    /// </summary>
    public DaylightRatioOnOpeningsGroupFactory()
      : base("EvaluatedPointsGroup", BuildingDesign.Daylight.Properties.Resources.DaylightRatioOnOpeningsGroupFactory, LorsaRa.Common.Properties.Resources.Group_General)
    {
    }

    #endregion

    #region overrides

    /// <summary>
    /// ID to define plugins
    /// </summary>
    public override string Id
    {
      get { return "EvaluatedPointsGroups_DaylightRatioOnOpeningsGroupFactory"; }
    }

    /// <summary>
    /// No interaction possible
    /// </summary>
    public override bool IsInteractive
    {
      get { return false; }
    }

    /// <summary>
    /// Returns the id for the user settings used by this nodeFactory
    /// </summary>
    public override string UserSettingsId
    {
      // Shares its user settings id with the general evaluated-points group factory, so both read
      // and write the same settings.
      get { return "EvaluatedPointsGroupFactory"; }
    }

    /// <summary>
    /// Removes the node from the building it belongs to.
    /// </summary>
    /// <param name="nodeParent">Potential parent of node (semantic and from the same type)</param>
    /// <param name="sceneNode">Node to be removed</param>
    public override void RemoveNodeFromParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode)
    {
      // Removal looks up the building from the node itself rather than from nodeParent, so the
      // parent argument is ignored here.
      var building = Helper.Building(sceneNode);

      // A node outside any building is left where it is and the call returns silently.
      if (building != null)
      {
        building.Children.Remove(sceneNode);
      }
    }

    /// <summary>
    /// Adds the node to the building of the given nodeParent.
    /// </summary>
    /// <param name="nodeParent">Potential parent of node</param>
    /// <param name="sceneNode">Node to be added</param>
    /// <param name="index">Index of the node</param>
    public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index)
    {
      var building = Helper.Building(nodeParent);

      if (building == null)
      {
        // When the parent is not inside a building, the first node on the semantic path named
        // "Building" is used instead, so a group can still be attached from a parent that only
        // references one.
        building = Helper.FindSemanticPath(nodeParent, "Building", false).FirstOrDefault();
      }

      // If no building is found by either route, the node is attached nowhere and no error is
      // raised.
      if (building != null)
      {
        building.Children.Add(sceneNode);
      }
    }

    /// <summary>
    /// There is no option to create more than one node.
    /// </summary>
    /// <param name="shadowGroupParents">Potential parents.</param>
    /// <returns>False</returns>
    public override bool SupportsMultiCreation(ISceneNode<Vector3>[] shadowGroupParents)
    {
      return false;
    }

    /// <summary>
    /// Creates a new node.
    /// </summary>
    /// <returns>New node</returns>
    protected override ISceneNode<Vector3> CreateNode()
    {
      // The new group is created on the project's evaluated-points layer; the cast assumes
      // ProjectViewModel wraps a Project model and throws InvalidCastException otherwise.
      return DaylightRatioOnOpeningsGroup.CreateInitialized(((SimpleViewModelBase<BuildingDesign.Project.Project>)ProjectViewModel).Model.GetLayer(BuildingDesign.Project.Project.EvaluatedPointsLayerId));
    }

    #endregion
  }
}
