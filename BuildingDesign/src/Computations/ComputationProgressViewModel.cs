/*
 * Drives the progress display of a running computation for one project. The constructor registers
 * the view model on the project and Clear unregisters it. On completion it clears itself and, when
 * requested and the project is still current, opens the computation overview. For a
 * MultiComputation it follows stage changes and sets Header from the current stage's computation,
 * unsubscribing when the computation is replaced.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.Common;
using LorsaRa.Common.Computations;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.Collections;
using LorsaRa.Common.WPF;
using LorsaRa.Lighting;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.UI.WPF;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using SharpDX.Direct3D9;
using BuildingDesign.Project;
using BuildingDesign.Properties;
using System.Windows.Input;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Computations
{
    public class ComputationProgressViewModel : LorsaRa.UI.WPF.ComputationProgressViewModel
    {
        private ProjectViewModel _projectViewModel;
        private bool _openComputationWindowWhenDone;

        public ComputationProgressViewModel(ProjectViewModel projectViewModel, IComputation computation, bool openComputationWindowWhenDone)
        {
            ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));
            _projectViewModel = projectViewModel;
            Computation = computation;
            // Registration on the project is undone in Clear, which sets the project's
            // ComputationViewModel back to null.
            projectViewModel.ComputationViewModel = this;
            _openComputationWindowWhenDone = openComputationWindowWhenDone;
        }

        public override void Clear()
        {
            base.Clear();

            if (_projectViewModel != null)
            {
                _projectViewModel.ComputationViewModel = null;
            }
            // After this the instance refers to no project, so a second Clear only repeats
            // base.Clear.
            _projectViewModel = null;
        }

        public override void Cancel()
        {
            var computation = Computation;
            if (computation != null)
            {
                // AllowCancel is turned off and PreparingProgress on before the asynchronous
                // cancel is requested; with no computation the call changes nothing.
                AllowCancel = false;
                PreparingProgress = true;
                computation.CancelAsync();
            }
        }

        protected override void OnComputationChanged(IComputation oldValue, IComputation newValue)
        {
            base.OnComputationChanged(oldValue, newValue);

            // The header is set as soon as the new computation is subscribed, so it is right
            // before the first progress event. The old computation is unsubscribed so it no longer
            // updates this view model.
            if (newValue is MultiComputation)
            {
                var multiComputation = newValue as MultiComputation;
                multiComputation.ComputationProgressChanged += OnMultiComputationComputationProgressChanged;
                SetHeaderFromComputation(multiComputation);
            }
            if (oldValue is MultiComputation)
            {
                (oldValue as MultiComputation).ComputationProgressChanged -= OnMultiComputationComputationProgressChanged;
            }
        }

        protected override void OnComputationCompleted(object sender, EventArgs e)
        {
            Computation = null;

            if (_openComputationWindowWhenDone)
            {
                // The project view model is captured before Clear, which nulls the field. The
                // overview opens only if that project is still the current one.
                var projectViewModel = _projectViewModel;
                Clear();

                if (ReferenceEquals(BuildingDesignInitialization.Instance.ProjectsViewModel.CurrentProjectViewModel, projectViewModel))
                {
                    projectViewModel.ExecuteCommand("ShowComputationOverview", null);
                }
            }
            else
            {
                Clear();
            }

            // Makes WPF re-query CanExecute of all commands once the computation has ended.
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnMultiComputationComputationProgressChanged(Object sender, ComputationProgressEventArgs e)
        {
            SetHeaderFromComputation(sender as MultiComputation);
        }

        private void SetHeaderFromComputation(MultiComputation multiComputation)
        {
            // The progress value becomes a zero-based index clamped at zero: progress 0 or 1 gives
            // index 0, and progress 3 gives index 2.
            var stage = Math.Max(multiComputation.ComputationProgress - 1, 0);
            var computation = multiComputation.Computations[stage];

            // Only radiosity and evaluated-points computations set Header; any other computation
            // type leaves the previous header in place.
            if (computation is RadiosityComputation)
            {
                Header = ((RadiosityComputation)computation).ComputedNode.GetNameWithPosition();
            }

            if (computation is EvaluatedPointsComputation)
            {
                Header = EvaluatedPointsGroups.Helper.GetFormatedName(((EvaluatedPointsComputation)computation).EvaluatedPointsGroup);
            }
        }
    }
}
