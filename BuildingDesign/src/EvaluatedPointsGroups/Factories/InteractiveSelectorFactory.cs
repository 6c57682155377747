/*
 * Builds an evaluated points group from planar geometry picked interactively. DoActivate enables
 * the scene editor's planar geometry selector and highlighting. When the selector switches itself
 * off, the handler keeps its node, resets the selector and schedules
 * StartEvaluatedPointsGroupFactory on the main-thread scheduler. CreateNode then turns the kept
 * node into a result once and returns null after that.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using ComputationProgressViewModel = BuildingDesign.Computations.ComputationProgressViewModel;
using Helper = BuildingDesign.Helper;

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
    public class InteractiveSelectorFactory : InteractiveFactory
    {
        private IGeometryNode<Vector3> _node;

        public InteractiveSelectorFactory()
            : base(Resources.GroupBySelectionFactoryName, Resources.InteractiveFactories)
        {
        }

        public override string Id
        {
            get
            {
                return "EvaluatedPointsGroups_InteractiveSelectorFactory";
            }
        }

        protected override void DoActivate()
        {
            var planarGeometrySelector = ProjectViewModel.SceneEditor.Observers.OfType<PlanarGeometrySelector>().FirstOrDefault();
            // With no selector among the observers, activation does nothing, so no node is ever
            // captured and CreateNode returns null.
            if (!TypeHelper.IsNull(planarGeometrySelector))
            {
                planarGeometrySelector.IsEnabled = true;
                planarGeometrySelector.PropertyChanged += OnSelectorPropertyChanged;
                ProjectViewModel.Model.ViewMode3D().EnableHighlighting = true;
            }
        }

        protected override ISceneNode<Vector3> CreateNode()
        {
            if (TypeHelper.IsNull(ProjectViewModel) || TypeHelper.IsNull(_node))
            {
                return null;
            }

            var result = CreateNode(_node, ProjectViewModel);
            // Resetting the field makes each captured node usable once, so a second call returns
            // null.
            _node = null;
            return result;
        }

        private void OnSelectorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEnabled")
            {
                var selector = sender as PlanarGeometrySelector;

                // Only IsEnabled turning false, which ends the selection, is acted on; turning
                // true is ignored.
                if (!selector.IsEnabled)
                {
                    // The node is taken through CloneOrDefault before the selector's reference is
                    // cleared. Unsubscribing here means the next activation subscribes afresh
                    // instead of running this handler twice.
                    _node = selector.PlanarGeometryNode.CloneOrDefault();
                    selector.PlanarGeometryNode = null;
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
