/*
 * Wizard data for creating building geometry. A static constructor registers this type's display
 * name. The instance constructor sets the window title and collects the room property groups that
 * active plugins require. When the wizard's node is replaced, the old node is detached from
 * NodeParent through the page's factory. The new node is then named, attached, announced to the
 * project view model and, for a non-interactive factory, framed by the camera.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Project;
using BuildingDesign.Plugin;
using System.Collections.Generic;

namespace BuildingDesign.Building.Wizard;

public class Data : Node.Wizard.Data
{
    #region Fields

    /// <summary>
    /// Union of group names across the active plugins, in first-seen order and without duplicates.
    /// It is filled once, from the constructor.
    /// </summary>
    private IList<string> _requiredRoomAditionalPropertyGroups;

    #endregion

    static Data()
    {
        Metadata.Name.SetValue(NodeIProperty.Metadata, Properties.Resources.BuildingGeometry, typeof(Data));
    }

    #region Constructors

    public Data(ProjectViewModel projectViewModel, ISceneNode<Vector3> buildingParent) : base(projectViewModel, buildingParent)
    {
        WindowTitle = Properties.Resources.NewBuildingGeometry;

        InitRequiredRoomPropertyGroups();
    }

    #endregion

    #region Properties

    public IList<string> RequiredRoomAditionalPropertyGroups => _requiredRoomAditionalPropertyGroups;

    #endregion

    public override string Context => "NewBuildingGeometryWizard";

    protected override void OnNodeChanged(ISceneNode<Vector3> oldValue, ISceneNode<Vector3> newValue)
    {
        base.OnNodeChanged(oldValue, newValue);
        // Without a parent there is nowhere to attach or detach, so only the base handling runs.
        if (NodeParent == null)
            return;

        if (oldValue != null)
            NodeFactoryPage.NodeFactory.RemoveNodeFromParent(NodeParent, oldValue);

        if (newValue != null)
        {
            // The default name is derived under NodeParent from the "BuildingGeometry" key and the
            // localized label. It is set before the node is added to the parent.
            newValue.Name = Project.Helper.GetDefaultName(NodeParent, "BuildingGeometry", Properties.Resources.BuildingGeometry, true);
            NodeFactoryPage.NodeFactory.AddNodeToParent(NodeParent, newValue);
            ProjectViewModel.OnNodeCreated(newValue);

            // The camera zooms to the new node's global bounding box only when the factory is not
            // interactive.
            if (!NodeFactoryPage.NodeFactory.IsInteractive)
                ProjectViewModel.ZoomCamera(newValue.GlobalBoundingBox);
        }
    }

    private void InitRequiredRoomPropertyGroups()
    {
        // Reads the active plugin list from the project model. Plugins whose group list is null or
        // empty add nothing.
        var activePlugins = ProjectViewModel.Model.Value<IList<IPlugin>>(Project.Helper.ActivePluginsProperty);
        _requiredRoomAditionalPropertyGroups = new List<string>();
        foreach (var plugin in activePlugins)
        {
            if (plugin.RequiredRoomAditionalPropertyGroups.IsNullOrEmpty())
                continue;

            foreach (var grpName in plugin.RequiredRoomAditionalPropertyGroups)
            {
                // The Contains check keeps each name once, even when several plugins require the
                // same group.
                if (!RequiredRoomAditionalPropertyGroups.Contains(grpName))
                    RequiredRoomAditionalPropertyGroups.Add(grpName);
            }
        }
    }
}
