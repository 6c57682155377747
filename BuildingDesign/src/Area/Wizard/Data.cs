/*
 * Drives the new-area wizard. The constructor sets the title and collects the distinct property
 * group names required by every active plugin of the current project. DynamicPropertiesPageData
 * then yields the node's available properties in those groups. When the wizard's node changes, the
 * old node is removed from the parent. The new node is named, inserted after a selected sibling
 * with the same semantic when there is one, reported as created, and zoomed to unless its factory
 * is interactive.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Area.Factories;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Area.Wizard
{
    /// <summary>The area wizard data</summary>
    public class Data : BuildingDesign.Node.Wizard.Data
    {
        #region Ctor

        /// <summary>
        /// Runs once per type before first use and sets the display name of the NodeIProperty
        /// metadata for Data to the Area resource.
        /// </summary>
        static Data()
        {
            LorsaRa.Common.Metadata.Name.SetValue(NodeIProperty.Metadata, Resources.Area, typeof(Data));
        }

        /// <summary>Ctor with area project and parent</summary>
        /// <param name="projectViewModel">The area project</param>
        /// <param name="areaParent">The area parent</param>
        public Data(ProjectViewModel projectViewModel, ISceneNode<Vector3> areaParent)
            : base(projectViewModel, areaParent)
        {
            WindowTitle = Resources.NewArea;
            // The groups are read from the current project at construction, so a project with its
            // active-plugins value must already exist.
            InitRequiredPropertyGroups();
        }

        #endregion Ctor

        #region Page

        public DynamicPropertiesPageData DynamicPropertiesPage
        {
            get
            {
                // Returns the first page of this type, or null when the wizard has none; Clear
                // checks for that.
                return Pages.OfType<DynamicPropertiesPageData>().FirstOrDefault();
            }
        }

        #endregion Page

        #region RequiredAreaAditionalPropertyGroups

        public IList<string> RequiredAreaAditionalPropertyGroups
        {
            get
            {
                return _requiredAreaAditionalPropertyGroups;
            }
        }

        /// <summary>
        /// Filled once by InitRequiredPropertyGroups; the property exposes this same list, not a
        /// copy.
        /// </summary>
        private IList<string> _requiredAreaAditionalPropertyGroups;

        #endregion RequiredAreaAditionalPropertyGroups

        #region Context

        public override string Context
        {
            get
            {
                return "NewAreaWizard";
            }
        }

        #endregion Context

        #region Logic

        /// <summary>Can go next</summary>
        /// <returns>Can we go next</returns>
        public override bool CanGoNext()
        {
            // Stops the wizard on a factory page until a factory is chosen; other pages fall
            // through to the base rule.
            var nodeFactoryPage = CurrentPage as NodeFactoryPageData;
            if (!nodeFactoryPage.IsNull() && nodeFactoryPage.NodeFactory.IsNull())
            {
                return false;
            }

            return base.CanGoNext();
        }

        /// <summary>Clear the data</summary>
        public override void Clear()
        {
            // The base data is cleared first, then the dynamic page if there is one.
            base.Clear();

            if (DynamicPropertiesPage.NotNull())
            {
                DynamicPropertiesPage.Clear();
            }
        }

        private void InitRequiredPropertyGroups()
        {
            var activePlugins = (AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project)
                .Value<IList<IPlugin>>(Project.Helper.ActivePluginsProperty);

            // A fresh list is built on each call, so groups never accumulate across calls.
            _requiredAreaAditionalPropertyGroups = new List<string>();
            foreach (var activePlugin in activePlugins)
            {
                // Reads RequiredRoomAditionalPropertyGroups from each plugin and skips plugins
                // whose list is null or empty.
                if (!activePlugin.RequiredRoomAditionalPropertyGroups.IsNullOrEmpty())
                {
                    foreach (var group in activePlugin.RequiredRoomAditionalPropertyGroups)
                    {
                        // Duplicates are skipped and first-seen order is kept; for example,
                        // plugins giving [A, B] and [B, C] produce [A, B, C].
                        if (!RequiredAreaAditionalPropertyGroups.Contains(group))
                        {
                            RequiredAreaAditionalPropertyGroups.Add(group);
                        }
                    }
                }
            }
        }

        /// <summary>Overriden on node changed</summary>
        /// <param name="oldValue">The old value</param>
        /// <param name="newValue">The new value</param>
        protected override void OnNodeChanged(ISceneNode<Vector3> oldValue, ISceneNode<Vector3> newValue)
        {
            // Base handling runs first; placement below only happens when the wizard has a parent.
            base.OnNodeChanged(oldValue, newValue);

            if (NodeParent.NotNull())
            {
                if (oldValue.NotNull())
                {
                    // The old node is removed through the same factory that placed it.
                    NodeFactoryPage.NodeFactory.RemoveNodeFromParent(NodeParent, oldValue);
                }

                if (newValue.NotNull())
                {
                    // The new node gets a default "Area" name that is unique within the parent.
                    newValue.Name = Project.Helper.GetDefaultName(NodeParent, "Area", Resources.Area, true);

                    // -1 is the default index. Factory.AddNodeToParent uses the index only on its
                    // move-by-others path.
                    var index = -1;
                    var selectedNode = ProjectViewModel.Model.SelectedItems.FirstOrDefault() as ISceneNode<Vector3>;
                    if (selectedNode?.Parent == NodeParent &&
                        Project.Helper.Semantic(selectedNode) == Project.Helper.Semantic(newValue))
                    {
                        // A selected sibling at index 2 places the new node at 3; if IndexOf gives
                        // -1, the index stays -1.
                        index = NodeParent.Children.IndexOf(selectedNode);
                        if (index >= 0)
                        {
                            index += 1;
                        }
                    }

                    NodeFactoryPage.NodeFactory.AddNodeToParent(NodeParent, newValue, index);

                    ProjectViewModel.OnNodeCreated(newValue);
                    // Interactive factories skip the zoom, because the user has just drawn the
                    // node in view.
                    if (!NodeFactoryPage.NodeFactory.IsInteractive)
                    {
                        ProjectViewModel.ZoomCamera(newValue.GlobalBoundingBox, null);
                    }
                }
            }
        }

        #endregion Logic
    }

    /// <summary>A simple wizard sub data base</summary>
    public class DynamicPropertiesPageData
        : SimpleWizardSubDataBase<Data>

    {
        #region Ctor

        public DynamicPropertiesPageData(Data parentData)
            : base(parentData)
        {
        }

        #endregion Ctor

        #region Properties

        /// <summary>Gets the available properties</summary>
        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                if (ParentData.Node.NotNull())
                {
                    // The cast assumes every wizard node implements IHaveAvailableProperties;
                    // otherwise it throws InvalidCastException.
                    var node = (IHaveAvailableProperties)ParentData.Node;
                    var availableProperties = node.AvailableProperties;

                    if (!availableProperties.IsNullOrEmpty())
                    {
                        // Output follows the order of the group list, then the property order
                        // within each group; a property can appear only under a group equal to its
                        // group text.
                        foreach (var group in ParentData.RequiredAreaAditionalPropertyGroups)
                        {
                            // Each matching property is wrapped as a sub-property of NodeIProperty
                            // and then of ParentDataProperty; the query runs lazily.
                            var subprops = availableProperties
                                .Where<IProperty>(p => group.Equals(p.GetGroupText()))
                                .Select(p => ParentDataProperty.SubProperty(
                                    Data.NodeIProperty.SubProperty
                                    (p as IProperty)));

                            if (!subprops.IsNullOrEmpty())
                            {
                                foreach (var item in subprops)
                                {
                                    yield return item;
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion Properties
    }
}
