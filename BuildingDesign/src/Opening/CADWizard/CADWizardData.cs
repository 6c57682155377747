/*
 * Runs a one-page wizard that adds an opening, in a wall or in a ceiling, from points picked in
 * CAD. The constructor starts one action-stack transaction and loads the two height values from
 * user settings. Assigning either point array builds a new opening node through Helper, replacing
 * any earlier one. Changing a height moves or resizes an existing wall opening in place. Finish
 * keeps the transaction's changes and hands the opening to the project view model, while Clear
 * removes any opening still held, discards the transaction and saves the heights for next time.
 */
using BuildingDesign.CAD;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using LorsaRa.Common.Collections;
using LorsaRa.UI.WPF.Wizard;
using BuildingDesign.Node.Wizard;

namespace BuildingDesign.Opening.CADWizard
{
    public class CADWizardData : SimpleOnePageWizardDataBase, IHaveAvailableProperties
    {
        #region Fields

        private double _openingInWallHeight;
        private double _openingInWallLiningHeight;
        private Vector3[] _wallOpeningPoints;
        private Vector3[] _ceilingOpeningPoints;
        /// <summary>
        /// The single opening this wizard owns. It is replaced on each point change and set to null
        /// by both Finish and Clear, so Clear only removes an opening that was never finished.
        /// </summary>
        private GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometryVector, Vector3> _openingNode = null;
        private ProjectViewModel _projectViewModel;
        /// <summary>
        /// Begun in the constructor and ended exactly once: disposed in Finish or discarded in
        /// Clear, then nulled so the other path skips it.
        /// </summary>
        private LorsaRa.Common.Actions.ActionStack.NewTransactionRecord _transaction;

        /// <summary>
        /// Descriptors built once in the static constructor and returned by AvailableProperties,
        /// carrying the display name, group, validation and unit for each editable value.
        /// </summary>
        public static readonly IProperty CeilingOpeningPointsIProperty;
        public static readonly IProperty WallOpeningPointsIProperty;
        public static readonly IProperty OpeningInWallHeightIProperty;
        public static readonly IProperty OpeningInWallLiningHeightIProperty;

        #endregion Fields

        #region Constructors

        /// <exclude/>
        static CADWizardData()
        {
            // These locals only hold property descriptors while their metadata is set; the
            // instance fields of the same names are not touched here.
            var _wallOpeningPoints =
                LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADWizardData>(nameof(WallOpeningPoints));
            IProperty desc = _wallOpeningPoints;
            WallOpeningPointsIProperty = _wallOpeningPoints;
            Metadata.Name[desc.Metadata] =
                $"{CAD.Properties.Resources.GetPointsFromCAD} (2 - 3)";
            Metadata.Group[desc.Metadata] = BuildingDesign.Properties.Resources.AddOpeningToWall;

            var _ceilingOpeningPoints = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADWizardData>(nameof(CeilingOpeningPoints));
            desc = _ceilingOpeningPoints;
            CeilingOpeningPointsIProperty = _ceilingOpeningPoints;
            Metadata.Name[desc.Metadata] =
                $"{CAD.Properties.Resources.GetPointsFromCAD} (2)";
            Metadata.Group[desc.Metadata] = BuildingDesign.Properties.Resources.AddOpeningToCeiling;

            var _openingInWallHeight = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADWizardData>(nameof(OpeningInWallHeight));
            desc = _openingInWallHeight;
            OpeningInWallHeightIProperty = _openingInWallHeight;
            Metadata.Name[desc.Metadata] = LorsaRa.Common.Properties.Resources.Height;
            Metadata.Group[desc.Metadata] = BuildingDesign.Properties.Resources.AddOpeningToWall;
            // The height must be above zero, because a zero-height rectangle would give no
            // opening.
            LorsaRa.Common.WPF.Metadata.ValidationRule[desc.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;
            // Both heights are in meters, matching the 1.5 and 0.9 defaults in the constructor.
            Metadata.Quality[desc.Metadata] = Base.Meter;

            var _openingInWallLiningHeight = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADWizardData>(nameof(OpeningInWallLiningHeight));
            desc = _openingInWallLiningHeight;
            OpeningInWallLiningHeightIProperty = _openingInWallLiningHeight;
            Metadata.Name[desc.Metadata] = BuildingDesign.Properties.Resources.LiningHeight;
            Metadata.Group[desc.Metadata] = BuildingDesign.Properties.Resources.AddOpeningToWall;
            // The lining height is limited to the range from zero to positive infinity, so an
            // opening may start at floor level.
            LorsaRa.Common.WPF.Metadata.ValidationRule[desc.Metadata] = new LorsaRa.Common.WPF.RangeValidationRule<double>(0, double.PositiveInfinity, true);
            Metadata.Quality[desc.Metadata] = Base.Meter;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CADWizardData"/> class.
        /// </summary>
        /// <param name="projectViewModel"></param>
        public CADWizardData(ProjectViewModel projectViewModel)
            : base(null)
        {
            ValidationHelper.ValidateNonNullArgument((object)projectViewModel, nameof(projectViewModel));
            if (projectViewModel != null)
            {
                ValidationHelper.ValidateNonNullArgument((object)projectViewModel.Model, $"{nameof(projectViewModel)}.Model");
            }
            _projectViewModel = projectViewModel;
            // Every model change the wizard makes from here on, such as adding, moving or resizing
            // the opening, falls inside this one transaction until Finish or Clear ends it.
            _transaction = _projectViewModel.Model.ActionStack.BeginTransaction(BuildingDesign.Properties.Resources.AddRectangleOpening);
            // The values saved by Clear under this key are read back here, with 1.5 and 0.9 as
            // fallbacks. No opening exists yet, so the change handlers these setters trigger do
            // nothing.
            if (AppInitialization<BuildingDesignInitialization>.Instance.UserSettings.TryGetValue("CADOpeningWizardData", out var openingData))
            {
                OpeningInWallHeight = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(openingData, "OpeningInWallHeight", 1.5);
                OpeningInWallLiningHeight = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(openingData, "OpeningInWallLiningHeight", 0.9);
            }
            else
            {
                OpeningInWallHeight = 1.5;
                OpeningInWallLiningHeight = 0.9;
            }
        }

        #endregion Constructors

        #region Properties

        /// <exclude/>
        public ISceneNode<Vector3> Opening => _openingNode;

        public double OpeningInWallHeight
        {
            get => _openingInWallHeight;
            set
            {
                SetValue(nameof(OpeningInWallHeight), _openingInWallHeight != value, value, ref _openingInWallHeight);
            }
        }

        public double OpeningInWallLiningHeight
        {
            get => _openingInWallLiningHeight;
            set
            {
                SetValue(nameof(OpeningInWallLiningHeight), _openingInWallLiningHeight != value, value, ref _openingInWallLiningHeight);
            }
        }

        public Vector3[] WallOpeningPoints
        {
            get => _wallOpeningPoints;
            set
            {
                // Arrays compare by reference here, so only a new array counts as a change.
                // Editing the current array in place does not rebuild the opening.
                SetValue(nameof(WallOpeningPoints), _wallOpeningPoints != value, value, ref _wallOpeningPoints);
            }
        }

        public Vector3[] CeilingOpeningPoints
        {
            get => _ceilingOpeningPoints;
            set
            {
                SetValue(nameof(CeilingOpeningPoints), _ceilingOpeningPoints != value, value, ref _ceilingOpeningPoints);
            }
        }

        /// <inheritdoc/>
        public IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                yield return OpeningInWallHeightIProperty;
                yield return OpeningInWallLiningHeightIProperty;
                yield return WallOpeningPointsIProperty;
                yield return CeilingOpeningPointsIProperty;
            }
        }

        #endregion Properties

        #region Methods

        /// <inheritdoc/>
        public override bool CanFinish()
        {
            // Finishing is allowed only once a point change has produced an opening, which needs
            // Helper to have returned a node.
            return Opening != null;
        }

        /// <inheritdoc/>
        public override void Finish()
        {
            base.Finish();
            // The new opening becomes the selection, and the project is told that a node was
            // created and the wizard succeeded.
            _projectViewModel.Model.SelectedItems.SetFrom(Opening);
            _projectViewModel.OnNodeCreated(Opening);
            _projectViewModel.OnWizardFinished(this, true);
            if (_transaction != null)
            {
                // Disposing, rather than discarding, keeps the opening and its later edits in the
                // model.
                _transaction.Dispose();
                _transaction = null;
            }

            // Dropping the reference means a later Clear will not remove the opening that was just
            // finished.
            _openingNode = null;
        }

        /// <inheritdoc/>
        public override void Clear()
        {
            if (_openingNode != null)
            {
                // The building is read while the node is still attached, so it can be regenerated
                // after the node is removed.
                var building = _openingNode.Building();

                _openingNode.RemoveFromParent();
                _projectViewModel.RegenerateBuildingAfterTransactionEnds(null, building);
            }
            _projectViewModel.OnWizardFinished(this, false);
            if (_transaction != null)
            {
                // Discarding the transaction rolls back the wizard's changes, and any queued
                // buildings are then regenerated.
                _transaction.Discard();
                _transaction = null;
                _projectViewModel.RegenerateBuildingsToRegenerate();
            }
            // The heights are stored whether the wizard finished or was cancelled, under the names
            // the constructor reads.
            var settings = new LorsaRa.Common.UserSettings.IUserSettings[]
            {
                LorsaRa.Common.UserSettings.Helper.ToValueUserSettings(OpeningInWallHeight, "OpeningInWallHeight"),
                LorsaRa.Common.UserSettings.Helper.ToValueUserSettings(OpeningInWallLiningHeight, "OpeningInWallLiningHeight"),
            };
            AppInitialization<BuildingDesignInitialization>.Instance.UserSettings["CADOpeningWizardData"] = settings;
            // Both references are released, so nothing here may use the view model after Clear.
            _projectViewModel = null;
            _openingNode = null;
        }

        /// <exclude/>

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(OpeningInWallHeight))
            {
                OnOpeningInWallHeightChanged(this);
            }
            else if (propertyName == nameof(OpeningInWallLiningHeight))
            {
                // Only this handler receives the old and new values, because it moves the node by
                // their difference.
                OnOpeningInWallLiningHeightChanged(this, newValue, oldValue);
            }
            else if (propertyName == nameof(WallOpeningPoints))
            {
                OnWallOpeningPointsChanged(this);
            }
            else if (propertyName == nameof(CeilingOpeningPoints))
            {
                OnCeilingOpeningPointsChanged(this);
            }
        }

        /// <exclude/>
        private static void OnWallOpeningPointsChanged(CADWizardData data)
        {
            ValidationHelper.ValidateNonNullArgument(data, nameof(data));
            // The previous opening is detached first, so that changing the points leaves one
            // opening rather than adding a second.
            if (data.Opening != null && data.Opening.Parent != null)
            {
                data.Opening.Parent.Children.Remove(data.Opening); // Detach from previously added
            }
            // The current height and lining height are passed in, so a rebuilt wall opening keeps
            // the values already entered.
            data._openingNode = Helper.AddWindowToWall(data.WallOpeningPoints, data.OpeningInWallHeight, data.OpeningInWallLiningHeight, data._projectViewModel);
            data._projectViewModel.RegenerateBuildingsToRegenerate();
        }

        /// <exclude/>
        private static void OnCeilingOpeningPointsChanged(CADWizardData data)
        {
            ValidationHelper.ValidateNonNullArgument(data, nameof(data));
            if (data.Opening != null && data.Opening.Parent != null)
            {
                data.Opening.Parent.Children.Remove(data.Opening); // Detach from previously added
            }
            data._openingNode = Helper.AddWindowToCeiling(data.CeilingOpeningPoints, data._projectViewModel);
            data._projectViewModel.RegenerateBuildingsToRegenerate();
        }

        /// <exclude/>
        private static void OnOpeningInWallHeightChanged(CADWizardData data)
        {
            ValidationHelper.ValidateNonNullArgument(data, nameof(data));
            // Only openings whose parent is not marked "Ceiling" are adjusted. Ceiling openings
            // are built from points alone and have no wall height.
            if(!data._openingNode.IsNull() && data._openingNode.Parent.Semantic() != "Ceiling")
            {
                var rectangle = data._openingNode.Geometry.Base as LorsaRa.Math.LinearAlgebra.Geometry.D3.Rectangle;
                // Example: with an old height of 1.5 the half-height is 0.75. A new height of 2.0
                // sets the half-height to 1.0 and moves the node by 2.0 − 2×0.75 = 0.5.
                var oldHalfHeight = rectangle.HalfSize.Height;
                rectangle.HalfSize = new Size2(rectangle.HalfSize.Width, data.OpeningInWallHeight / 2);
                // The flipped rectangle keeps its top where it was, so the node is moved up by the
                // change in height to keep its bottom at the sill height.
                data._openingNode.Transform(MatrixD3.Translation(0, data.OpeningInWallHeight - 2 * oldHalfHeight, 0));
                data._projectViewModel.RegenerateBuildingsToRegenerate();
            }
        }

        /// <exclude/>
        private static void OnOpeningInWallLiningHeightChanged(CADWizardData data, object newValue, object oldValue)
        {
            ValidationHelper.ValidateNonNullArgument(data, nameof(data));
            if(!data._openingNode.IsNull() && data._openingNode.Parent.Semantic() != "Ceiling")
            {
                // The values arrive boxed from DoOnPropertyChanged. Example: changing the lining
                // height from 0.9 to 1.2 moves the opening up by 0.3 without changing its size.
                double oldv = (double) oldValue;
                double newv = (double) newValue;
                data._openingNode.Transform(MatrixD3.Translation(0, newv - oldv, 0));
                data._projectViewModel.RegenerateBuildingsToRegenerate();
            }
        }
        #endregion Methods
    }
}
