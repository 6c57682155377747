/*
 * Exposes the project's snapper settings and working plane geometry as one flat property list for
 * a settings view. Both sources are read through the ProjectViewModel passed to the constructor.
 * Clear releases that reference.
 */
using System.Collections.Generic;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling;
using LorsaRa.Modelling.WorkingPlane;
using BuildingDesign.Project;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene;

namespace BuildingDesign
{
    public class SnapperSettingsViewModel : SimpleViewModelBase<object>
    {
        #region fields
        /// <summary>
        /// Set only by the constructor and cleared to null by Clear.
        /// </summary>
        private ProjectViewModel _projectViewModel;
        #endregion

        #region constructor
        public SnapperSettingsViewModel(ProjectViewModel projectViewModel)
        {
            ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));
            _projectViewModel = projectViewModel;
        }
        #endregion

        /// <summary>
        /// Each access goes back through the project view model, so both properties follow whatever
        /// snapper and working plane the project holds at that moment.
        /// </summary>
        public SnapperSettings<Vector3> SnapperSettings => _projectViewModel.Snapper.Settings;
        public IWorkingPlaneGeometry<Vector3> WorkingPlaneGeometry => _projectViewModel.SceneEditor.WorkingPlane.Geometry;
        

        #region public IEnumerable<IProperty> Properties { get; }
        /// <summary>
        /// Gets a list of properties from all objects.
        /// </summary>
        public IEnumerable<IProperty> Properties
        {
            // The getter is an iterator, so its body runs only when the result is enumerated, and
            // it reads the project view model at that time. The snapper settings properties come
            // first, then the working plane properties.
            get
            {
                var snapperSettingsProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SnapperSettingsViewModel>(nameof(SnapperSettings));
                var workingPlaneProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SnapperSettingsViewModel>(nameof(WorkingPlaneGeometry));

                foreach (var availableProperty in SnapperSettings.AvailableProperties)
                {
                    // Each available property is wrapped by SubProperty under the matching
                    // property of this view model.
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(snapperSettingsProperty, availableProperty);
                }

                foreach(var availableProperty in WorkingPlaneGeometry.AvailableProperties)
                {
                    yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(workingPlaneProperty, availableProperty);
                }
            }
        }
        #endregion

        #region public override void Clear()
        /// <summary>
        ///  Clears this instance.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            // The reference is dropped after the base cleanup. After this, the properties above
            // have no project view model to read from.
            _projectViewModel = null;
        }
        #endregion

        #region protected override void InitCommands()
        /// <summary>
        /// inits the commands.
        /// </summary>
        protected override void InitCommands()
        {

        }
        #endregion
    }
}
