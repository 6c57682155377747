/*
 * Builds a stairs evaluated points group from either an interactively picked stairs node or the
 * current selection. DoActivate enables the stairs selector and highlighting and clears the
 * selection. When the selector switches off, the handler keeps its StairsNode and schedules
 * StartEvaluatedPointsGroupFactory on the main-thread scheduler. CreateNode prefers that kept node
 * and otherwise uses a single selected node, and the static CreateNode detaches the node and wraps
 * it in a StairsEvaluatedPointsGroup.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Properties;
using BuildingDesign.Project;
using ComputationProgressViewModel = BuildingDesign.Computations.ComputationProgressViewModel;
using Helper = BuildingDesign.Helper;

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
    public class StairsEvaluatedPointsGroupFactory : InteractiveFactory
    {
        private ISceneNode<Vector3> _node;

        public StairsEvaluatedPointsGroupFactory() : base(Resources.StairsEvaluatedPointsGroupFactory, Resources.InteractiveFactories)
        {
        }

        public override string Id
        {
            get
            {
                return "EvaluatedPointsGroups_StairsEvaluatedPointsGroupFactory";
            }
        }

        protected override void DoActivate()
        {
            // First requires a StairsSelector among the project observers and throws
            // InvalidOperationException when there is none.
            var stairsSelector = ProjectViewModel.Observers.OfType<StairsSelector>().First();

            stairsSelector.IsEnabled = true;
            ProjectViewModel.Model.ViewMode3D().EnableHighlighting = true;

            stairsSelector.PropertyChanged += OnSelectorPropertyChanged;

            ProjectViewModel.Model.SelectedItems.Clear();
        }

        protected override ISceneNode<Vector3> CreateNode()
        {
            if (TypeHelper.IsNull(ProjectViewModel))
            {
                return null;
            }

            // A node captured from the selector takes precedence over the selection, and it is
            // used once because the field is reset.
            if (_node != null)
            {
                var node = CreateNode(_node, ProjectViewModel);
                _node = null;
                return node;
            }

            // Falls back to exactly one selected node: the node is used if it is a stairs node,
            // otherwise its parent is tried. For example, two selected nodes, or a single node
            // whose parent is not stairs, give null.
            if (ProjectViewModel.SceneManager.SelectedNodes.Count == 1)
            {
                var selectedNode = ProjectViewModel.SceneManager.SelectedNodes[0];

                if (StairsSelector.IsStairsNode(selectedNode))
                    return CreateNode(selectedNode, ProjectViewModel);

                selectedNode = selectedNode.Parent;

                if (selectedNode != null && StairsSelector.IsStairsNode(selectedNode))
                    return CreateNode(selectedNode, ProjectViewModel);
            }

            return null;
        }

        protected static ISceneNode<Vector3> CreateNode(ISceneNode<Vector3> geometryNode, ProjectViewModel projectViewModel)
        {
            var project = projectViewModel.Model;

            // The node loses its interactive-factory property and is removed from the root's
            // children and from the selection before it is handed to the new group.
            geometryNode.DP.ClearValueFast(BuildingDesign.Helper.InteractiveFactoryProperty);

            projectViewModel.SceneEditor.SceneManager.Root.Children.Remove(geometryNode);
            projectViewModel.SceneEditor.SceneManager.SelectedNodes.Remove(geometryNode);

            // The group gets a value factory from the project and a new EvaluatedPoint placed on
            // the evaluated points layer.
            var factory = project.CreateUsingFactory<IEvaluatedPointValue>();
            return new StairsEvaluatedPointsGroup(geometryNode, factory, new EvaluatedPoint(project.GetLayer(Project.Project.EvaluatedPointsLayerId)));
        }

        private void OnSelectorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEnabled")
            {
                var selector = sender as StairsSelector;

                if (!selector.IsEnabled)
                {
                    // The selector's StairsNode reference is kept as it is and then cleared on the
                    // selector. Unsubscribing stops the handler from running twice after the next
                    // activation.
                    _node = selector.StairsNode;
                    selector.StairsNode = null;
                    selector.PropertyChanged -= OnSelectorPropertyChanged;
                    ProjectViewModel.Model.ViewMode3D().EnableHighlighting = false;
                    
                    ProjectViewModel.ProcessAsync(
                        vm =>
                            {
                                vm.StartEvaluatedPointsGroupFactory(this, Project.Project.EvaluatedPointsLayerId);
                            },
                        AppInitialization.Instance.MainThreadTaskScheduler,
                        false);
                }
            }
        }
    }
}
