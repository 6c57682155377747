using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Lighting.Properties;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign
{
    /// <summary>
    /// Edits the colour and transparency of a surface material and pushes the result to the model
    /// and optionally to all selected nodes.
    /// </summary>
    public class SurfaceMaterialViewModel : SimpleViewModelBase<SurfaceMaterial<Vector3>>
    {
        #region Fields
        private bool _transparencyEditorVisibile;
        private bool _skipPropertyChange;
        private double _transparency;
        private IColor _color;
        #endregion

        #region Constructor
        public SurfaceMaterialViewModel()
        {
            _transparencyEditorVisibile = true;

            TransparencyViewModel = new UpDownDoubleViewModel();
            // Transparency is edited in steps of 0.05 and shown with two decimals.
            TransparencyViewModel.Step = 0.05;
            TransparencyViewModel.StringFormat = "F2";
            TransparencyViewModel.PropertyChanged += TransparencyViewModelPropertyChanged;

            // By default only the bound material changes, not the selection.
            SetValueToAllSelectedNodes = false;
            NavigationConfiguration.NavigationType = NavigationType.None;
        }
        #endregion
        #region public UpDownDoubleViewModel TransparencyViewModel { get; private set; }
        /// <summary>
        /// Gets the transparency view model.
        /// </summary>
        public UpDownDoubleViewModel TransparencyViewModel { get; private set; }
        #endregion

        #region public bool TransparencyEditorVisible
        /// <summary>
        /// Gets or set whether the transparency editor should be visible.
        /// </summary>
        public bool TransparencyEditorVisibile
        {
            get => _transparencyEditorVisibile;
            set => SetValue(value != _transparencyEditorVisibile, value, ref _transparencyEditorVisibile);
        }
        #endregion

        #region public double Transparency
        /// <summary>
        /// Gets or sets the transparency.
        /// </summary>
        public double Transparency
        {
            get => _transparency;
            set => SetValue(value != _transparency, value, ref _transparency);
        }
        #endregion

        #region public IColor Color
        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        public IColor Color
        {
            get => _color;
            set => SetValue(value != _color, value, ref _color);
        }
        #endregion

        #region public bool SetValueToAllSelectedNodes { get; set; }
        public bool SetValueToAllSelectedNodes { get; set; }
        #endregion

        #region public override void Clear()
        /// <summary>
        /// Clears this instance.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            if (TransparencyViewModel != null)
            {
                TransparencyViewModel.Clear();
                // The handler is removed before the editor is dropped so it no longer calls back
                // into this instance.
                TransparencyViewModel.PropertyChanged -= TransparencyViewModelPropertyChanged;
                TransparencyViewModel = null;
            }
        }
        #endregion

        #region protected override void OnModelChanged(SurfaceMaterial<Vector3> newValue, SurfaceMaterial<Vector3> oldValue)
        /// <summary>
        /// Called when the Model has changed.
        /// </summary>
        /// <param name="newValue">The new model.</param>
        /// <param name="oldValue">The old model.</param>
        protected override void OnModelChanged(SurfaceMaterial<Vector3> newValue, SurfaceMaterial<Vector3> oldValue)
        {
            base.OnModelChanged(newValue, oldValue);

            if (newValue != null)
            {
                SetFromMaterial(newValue);
            }
        }
        #endregion

        #region protected override void DoOnPropertyChanged(string propertyName, object newValue, object oldValue)
        /// <summary>
        /// Called on property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="oldValue">The old value.</param>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            // Set while the model itself is being updated, so the resulting property changes do
            // not start another clone and transaction.
            if (_skipPropertyChange) return;

            if (Model == null) return;

            if (propertyName == nameof(Transparency))
            {
                // Assigning Model raises OnModelChanged, which writes Color and Transparency back;
                // the flag stops that from looping.
                _skipPropertyChange = true;

                // NOTE: All transparency changes from the Slider are now tracked in the Undo-Redo-List!
                using (BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(ActionStack.FormatPropertyChangedActionName(Resources.Transparency)))
                {
                    // Opacity is stored as 1 minus transparency; transparency 0.25 gives opacity
                    // 0.75.
                    Model = Model.CloneWithChange(new ColorBrush(Color, (1 - Transparency), true));
                    // Runs inside the same transaction so the model change and the change of all
                    // selected nodes undo as one step.
                    SetToAllSelectedNodes(Model);
                }

                _skipPropertyChange = false;
            }
            else if (propertyName == nameof(Color))
            {
                _skipPropertyChange = true;

                // A null colour leaves the material unchanged.
                if (newValue is IColor)
                {
                    var col = (newValue as IColor);
                    ColorHelper.ToScRGB(col);

                    using (BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(ActionStack.FormatPropertyChangedActionName(LorsaRa.Common.Properties.Resources.Color)))
                    {
                        Model = Model.CloneWithChange(new ColorBrush(Color, (1 - Transparency), true));
                        SetToAllSelectedNodes(Model);
                    }
                }
                _skipPropertyChange = false;
            }
        }
        #endregion
        
        /// <inheritdoc/>
        protected override void InitCommands()
        {
        }

        #region private void SetFromMaterial(SurfaceMaterial<Vector3> material)
        /// <summary>
        /// Sets the proeprties from the given material.
        /// </summary>
        /// <param name="material">The material.</param>
        private void SetFromMaterial(SurfaceMaterial<Vector3> material)
        {
            if (material == null) return;
            // The previous flag value is restored rather than cleared, so a call from inside
            // DoOnPropertyChanged keeps the suppression active.
            bool oldValue = _skipPropertyChange;
            _skipPropertyChange = true;

            // Non-colour fills give a null colour.
            Color = material.Fill is ColorBrush ? (IColor)(material.Fill as ColorBrush).Color.ToScRGB() : null;

            // Any brush gives its own opacity; a material without a fill counts as opaque.
            double trans = 1 - (material.Fill?.Opacity ?? 1);
            // The editor is only updated when the value differs beyond the relaxed tolerance, so
            // rounding does not raise needless changes.
            if (!DoubleHelper.Equal(trans, TransparencyViewModel.Model, DoubleHelper.MoreRelaxedTolerance))
                TransparencyViewModel.Model = trans;

            _skipPropertyChange = oldValue;
        }
        #endregion

        #region private void TransparencyViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        /// <summary>
        /// Handles the changes of the transparency value of the UpDown-Element
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TransparencyViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(UpDownViewModel<double>.Model))
            {
                // The editor value is clamped to the range 0 to 1 before it becomes Transparency.
                Transparency = Math.Min(1, Math.Max(0, TransparencyViewModel.Model)); 
            }
        }
        #endregion


        #region private void SetToAllSelectedNodes(SurfaceMaterial<Vector3> material)
        /// <summary>
        /// Sets the material to all selected nodes.
        /// </summary>
        /// <param name="material">The material.</param>
        private void SetToAllSelectedNodes(SurfaceMaterial<Vector3> material)
        {
            if (SetValueToAllSelectedNodes == false)
                return;

            // Only applies when the current project is a ProjectViewModel; otherwise nothing
            // happens.
            ProjectViewModel projectViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;
            if (projectViewModel != null)
                SetMaterialToGeometryNodes(material, projectViewModel.SceneManager.SelectedNodes);
        }

        /// <summary>
        /// Sets the given material to the GeometryNodes in the list
        /// </summary>
        /// <param name="material"></param>
        /// <param name="selectedNodes"></param>
        public static void SetMaterialToGeometryNodes(SurfaceMaterial<Vector3> material, IList<ISceneNode<Vector3>> selectedNodes)
        {
            foreach (ISceneNode<Vector3> node in selectedNodes)
            {
                IGeometryNode<Vector3> geometryNode = node as IGeometryNode<Vector3>;

                // checks if node is a GeometryNode. If not, checks if it is a node factory and uses its template.
                if(geometryNode == null)
                {
                    // For a factory node the material goes to its template, so nodes it generates
                    // take the new material.
                    SceneNodeFactory<Vector3> geometryFactoryNode = node as SceneNodeFactory<Vector3>;
                    if(geometryFactoryNode != null)
                        geometryNode = geometryFactoryNode.Template as IGeometryNode<Vector3>;
                }

                // Only nodes that already hold a surface material are changed, and nodes sharing
                // the same instance are skipped.
                if (geometryNode != null && !ReferenceEquals(geometryNode.Material, material) && geometryNode.Material is SurfaceMaterial<Vector3>)
                    geometryNode.Material = material;
            }
        }
        #endregion
    }
}
