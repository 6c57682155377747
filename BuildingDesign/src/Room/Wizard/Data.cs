/*
 * Holds the state of the new-room wizard and keeps a live room node in the project while the
 * wizard runs. The constructor gathers the extra property groups that active plugins require for
 * rooms. Each time the node is replaced, OnNodeChanged removes the old node from its parent, gives
 * an unnamed new node a default name and position, inserts it after a selected sibling of the same
 * semantic if there is one, and reports it to the project. GetNodeParentFromProject picks where
 * the room goes, and Result gives the later exploded nodes copies of one material before handing
 * back the room.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using BuildingDesign.Room.Factories;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Room.Wizard
{
    /// <summary>
    /// Provides data that is used by a new room wizard
    /// </summary>
    public class Data : BuildingDesign.Node.Wizard.Data
    {
        /// <summary>
        /// Gets data page for dynamic properties
        /// </summary>
        public DynamicPropertiesPageData DynamicPropertiesPage => Pages.OfType<DynamicPropertiesPageData>().FirstOrDefault();

        /// <summary>
        /// Distinct group names in order of first appearance across the active plugins; filled once
        /// in the constructor and read by the dynamic properties page to decide which room
        /// properties it shows.
        /// </summary>
        private IList<string> _requiredRoomAditionalPropertyGroups;

        static Data()
        {
            // Gives the shared node property the display name Room when it is used through this
            // Data type.
            Metadata.Name.SetValue(NodeIProperty.Metadata, Resources.Room, typeof(Data));
        }

        /// <summary>
        /// Construct new instance of the <see cref="Data"/> type and initialize it with provided arguments
        /// </summary>
        /// <param name="projectViewModel">Current project that the data should refers to</param>
        /// <param name="roomParent">Node parent that the current node should be a child of</param>
        public Data(ProjectViewModel projectViewModel, ISceneNode<Vector3> roomParent) : base(projectViewModel, roomParent)
        {
            // Reads the model through ProjectViewModel, so that property must already be set at
            // this point.
            InitRequiredPropertyGroups();
            WindowTitle = Resources.NewRoomName;
        }

        /// <summary>
        /// Gets the result of the wizard
        /// </summary>
        public object Result
        {
            get
            {
                Room room = Node as Room;
                // The material of the exploded node at index 2 is the source; each later node gets
                // the result of CloneOrDefault on it. For example, with six exploded nodes, nodes
                // 3, 4 and 5 each receive one.
                IMaterial<Vector3> wallMaterial = room.ExplodedNodes.ElementAt(2).Material;
                foreach (IGeometryNode<Vector3> wallNode in room.ExplodedNodes.Skip(3))
                {
                    wallNode.Material = wallMaterial.CloneOrDefault(null);
                }
                return room;
            }
        }

        /// <summary>
        /// Context of the data
        /// </summary>
        public override string Context
        {
            get { return "NewRoomWizard"; }
        }

        public IList<string> RequiredRoomAditionalPropertyGroups => _requiredRoomAditionalPropertyGroups;

        /// <summary>
        /// Determines whether wizard can navigate to the next data page or finish
        /// </summary>
        /// <returns>True if the wizard can go to the next page otherwise false</returns>
        public override bool CanGoNext()
        {
            // Only a factory page with no factory chosen blocks navigation; every other page
            // defers to the base rule.
            NodeFactoryPageData nodeFactoryPageData = CurrentPage as NodeFactoryPageData;
            if (!nodeFactoryPageData.IsNull() && nodeFactoryPageData.NodeFactory == null)
                return false;
            return base.CanGoNext();
        }

        /// <summary>
        /// Clears wizard page
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            // The dynamic properties page is cleared as well, which detaches its handlers from
            // this data and its node.
            if (DynamicPropertiesPage != null)
                DynamicPropertiesPage.Clear();
        }

        /// <summary>
        /// Method that will be called when node changes value
        /// </summary>
        /// <param name="oldValue">Old value of the node</param>
        /// <param name="newValue">New value of the node</param>
        protected override void OnNodeChanged(ISceneNode<Vector3> oldValue, ISceneNode<Vector3> newValue)
        {
            base.OnNodeChanged(oldValue, newValue);
            if (NodeParent != null)
            {
                if (oldValue != null)
                {
                    // The previous node is taken out of the parent so that switching options does
                    // not leave stale rooms in the project.
                    NodeFactoryPage.NodeFactory.RemoveNodeFromParent(NodeParent, oldValue);
                }
                if (newValue != null)
                {
                    // Only an unnamed node gets the default name and the next room position under
                    // the parent, in the format stored in application settings; a node that
                    // already has a name keeps its position.
                    if (string.IsNullOrEmpty(newValue.Name))
                    {
                        newValue.Name = Resources.Room;
                        PositionFormat format = ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.RoomPositionFormatProperty);
                        newValue.DP.SetValueFast(BuildingDesign.Project.Helper.PositionProperty, BuildingDesign.Project.Helper.GetNextPosition(NodeParent, nameof(Room), format));
                    }
                    // Stays -1 unless the first selected item is a child of the same parent with
                    // the same semantic. For example, a sibling selected at index 2 yields 3, so
                    // the new room is inserted right after it.
                    int index = -1;
                    ISceneNode<Vector3> node = ProjectViewModel.Model.SelectedItems.FirstOrDefault() as ISceneNode<Vector3>;
                    if (node?.Parent == NodeParent && BuildingDesign.Project.Helper.Semantic(node) == BuildingDesign.Project.Helper.Semantic(newValue))
                    {
                        index = NodeParent.Children.IndexOf(node);
                        if (index >= 0)
                            index++;
                    }
                    NodeFactoryPage.NodeFactory.AddNodeToParent(NodeParent, newValue, index);
                    ProjectViewModel.OnNodeCreated(newValue);
                    // The camera zooms to the new room only for non-interactive or CAD factories.
                    if (!NodeFactoryPage.NodeFactory.IsInteractive || NodeFactoryPage.NodeFactory.IsCADFactory)
                    {
                        ProjectViewModel.ZoomCamera(newValue.GlobalBoundingBox);
                    }
                }
            }
        }

        private void InitRequiredPropertyGroups()
        {
            IList<IPlugin> plugins = ProjectViewModel.Model.Value<IList<IPlugin>>(BuildingDesign.Project.Helper.ActivePluginsProperty);

            _requiredRoomAditionalPropertyGroups = new List<string>();
            foreach (var plugin in plugins)
            {
                // Plugins with a null or empty list add nothing.
                if (!plugin.RequiredRoomAditionalPropertyGroups.IsNullOrEmpty())
                {
                    foreach (string group in plugin.RequiredRoomAditionalPropertyGroups)
                    {
                        // Removes duplicates across plugins: lists {"X","Y"} and {"Y"} give
                        // ["X","Y"].
                        if (!RequiredRoomAditionalPropertyGroups.Contains(group))
                        {
                            RequiredRoomAditionalPropertyGroups.Add(group);
                        }
                    }
                }
            }
        }

        protected override ISceneNode<Vector3> GetNodeParentFromProject()
        {
            // Prefers the current level. Without one, it runs the AddLevel command and uses
            // whatever is then selected as the parent.
            ISceneNode<Vector3> roomParent = ProjectViewModel.CurrentLevel;
            if (roomParent == null)
            {
                ProjectViewModel.ExecuteCommand("AddLevel");
                roomParent = ProjectViewModel.SelectedItem as ISceneNode<Vector3>;
            }
            else
            {
                ISceneNode<Vector3> node = ProjectViewModel.SelectedItem as ISceneNode<Vector3>;
                if (node != null)
                {
                    // Inside a level, a selected apartment, or the apartment that contains the
                    // selected node, becomes the parent; otherwise the level stays.
                    if (BuildingDesign.Project.Helper.IsApartment(node))
                        roomParent = node;
                    else
                    {
                        ISceneNode<Vector3> apartment = BuildingDesign.Project.Helper.Apartment(node);
                        if (apartment != null)
                            roomParent = apartment;
                    }
                }
            }

            return roomParent;
        }
    }
}
