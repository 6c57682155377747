using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace BuildingDesign.EvaluatedPoints.ObservedValues
{
    /// <summary>
    /// A viewmodel used to set normal direction.
    /// </summary>
    public class DirectionEditorViewModel: ViewModelBase<Vector3>
    {
        /// <summary>
        /// Directions.
        /// </summary>
        public enum Directions : byte
        {
            /// <summary>
            /// Normal is perpendicular to surface.
            /// </summary>
            Perpendicular,
            /// <summary>
            /// Normal is always pointed up.
            /// </summary>
            Vertical,
            /// <summary>
            /// Normal is custom defined.
            /// </summary>
            Custom
        }
        /// <summary>
        /// Definition of <see cref="DirectionType"/> property.
        /// </summary>
        public static readonly DependencyProperty DirectionTypeProperty = DependencyProperty.Register("DirectionType", typeof(Directions), typeof(DirectionEditorViewModel),
            new PropertyMetadata(Directions.Perpendicular, OnDirectionTypeChanged));
        /// <summary>
        /// Definition of <see cref="Angle1"/> property.
        /// </summary>
        public static readonly DependencyProperty Angle1Property = DependencyProperty.Register("Angle1", typeof(double), typeof(DirectionEditorViewModel),
            new PropertyMetadata(0.0, OnAngleChanged));
        /// <summary>
        /// Definition of <see cref="Angle2"/> property.
        /// </summary>
        public static readonly DependencyProperty Angle2Property = DependencyProperty.Register("Angle2", typeof(double), typeof(DirectionEditorViewModel),
            new PropertyMetadata(0.0, OnAngleChanged));
        /// <summary>
        /// Definition of <see cref="AnglesEditorVisibility"/> property.
        /// </summary>
        public static readonly DependencyProperty AnglesEditorVisibilityProperty = DependencyProperty.Register("AnglesEditorVisibility", typeof(Visibility), 
            typeof(DirectionEditorViewModel), new PropertyMetadata(Visibility.Collapsed));
        /// <summary>
        /// Definition of <see cref="EvaluatedPointsGroupTransformation"/> property.
        /// </summary>
        public static readonly DependencyProperty EvaluatedPointsGroupTransformationProperty = DependencyProperty.Register("EvaluatedPointsGroupTransformation", typeof(ITransformation<Vector3, double>),
            typeof(DirectionEditorViewModel), new PropertyMetadata());
        /// <summary>
        /// Value converter for direction type.
        /// </summary>
        public static readonly IValueConverter DirectionsConverter = LorsaRa.Common.WPF.Converters.EnumToTextConverter.Create<Directions>(
            Resources.NormalDirections_Perpendicular,
            Resources.NormalDirections_Vertical,
            Resources.NormalDirections_Custom
            );
        /// <summary>
        /// Property-descriptor wrapping <see cref="Angle1"/> property.
        /// </summary>
        public static readonly IProperty Angle1IProperty;
        /// <summary>
        /// Property-descriptor wrapping <see cref="Angle2"/> property.
        /// </summary>
        public static readonly IProperty Angle2IProperty;
        /// <summary>
        /// Flag used for preventing event for being fired repeatedly.
        /// </summary>
        private bool _skipChange = false;
        /// <summary>
        /// Initializes angle property descriptors.
        /// </summary>
        static DirectionEditorViewModel()
        {
            // Angle descriptors are built once per type and shared by every editor; the 'true'
            // flag's meaning is defined by the helper, not here.
            Angle1IProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DirectionEditorViewModel>("Angle1", true);
            Metadata.Name.SetValue(Angle1IProperty.Metadata, new ResourceValue<string>(nameof(Resources.NormalEditorAngle1)), null, null);
            // Angles are tagged as radians, so any user-facing unit conversion comes from this
            // quality rather than from the view.
            Metadata.Quality[Angle1IProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
            Metadata.NumberFormat[Angle1IProperty.Metadata] = "F1";
            Angle2IProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<DirectionEditorViewModel>("Angle2", true);
            Metadata.Name.SetValue(Angle2IProperty.Metadata, new ResourceValue<string>(nameof(Resources.NormalEditorAngle2)), null, null);
            Metadata.Quality[Angle2IProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
            Metadata.NumberFormat[Angle2IProperty.Metadata] = "F1";
        }
        /// <summary>
        /// Gets all available direction types.
        /// </summary>
        public Array AllDirectionTypes => Enum.GetValues(typeof(Directions));
        /// <summary>
        /// Gets or sets type of direction.
        /// </summary>
        public Directions DirectionType
        {
            get => (Directions)GetValue(DirectionTypeProperty);
            set => SetValue(DirectionTypeProperty, value);
        }
        /// <summary>
        /// Gets or sets rotation angle around E2 axis.
        /// </summary>
        public double Angle1
        {
            get => (double)GetValue(Angle1Property);
            set => SetValue(Angle1Property, value);
        }
        /// <summary>
        /// Gets or sets rotation angle around E3 axis.
        /// </summary>
        public double Angle2
        {
            get => (double)GetValue(Angle2Property);
            set => SetValue(Angle2Property, value);
        }
        /// <summary>
        /// Gets or sets visibility of angle editor.
        /// </summary>
        public Visibility AnglesEditorVisibility
        {
            get => (Visibility)GetValue(AnglesEditorVisibilityProperty);
            set => SetValue(AnglesEditorVisibilityProperty, value);
        }
        /// <summary>
        /// Gets or sets transformation of the associated evaluated points group.
        /// </summary>
        public ITransformation<Vector3, double> EvaluatedPointsGroupTransformation
        {
            get => (ITransformation<Vector3, double>)GetValue(EvaluatedPointsGroupTransformationProperty);
            set => SetValue(EvaluatedPointsGroupTransformationProperty, value);
        }
        /// <summary>
        /// Gets angle properties.
        /// </summary>
        public IEnumerable<IProperty> AngleProperties
        {
            get
            {
                yield return Angle1IProperty;
                yield return Angle2IProperty;
            }
        }
        /// <inheritdoc/>
        protected override void OnModelChanged(DependencyPropertyChangedEventArgs e)
        {
            // The base handler always runs; only reclassifying the new vector is suppressed while
            // the editor itself writes Model.
            base.OnModelChanged(e);
            if (_skipChange)
                return;
            _skipChange = true;
            var direction = (Vector3)e.NewValue;
            // Setting DirectionType here fires OnDirectionTypeChanged, which may overwrite Model
            // with the canonical vector for that type.
            DirectionType = Convert(direction);
            _skipChange = false;
        }
        /// <inheritdoc/>
        protected override void InitCommands()
        {
        }
        /// <summary>
        /// Sets direction from input angles.
        /// </summary>
        private void SetDirectionFromAngles()
        {
            // Custom direction starts from E2 and applies Angle2 first, then Angle1; swapping the
            // order gives a different vector whenever both angles are non-zero.
            var normal = Vector3.E2;
            // A zero angle skips building a rotation, so E2 passes through unchanged when both
            // angles are zero.
            if (Angle2 != 0.0)
                MatrixD3.Rotation(Vector3.E3Negated, Angle2)
                    .TransformVector(ref normal);
            if (Angle1 != 0.0)
                MatrixD3.Rotation(Vector3.E2, Angle1)
                    .TransformVector(ref normal);
            // The flag stops OnModelChanged from reclassifying the vector, which could otherwise
            // switch a Custom result back to Perpendicular or Vertical.
            _skipChange = true;
            Model = normal;
            _skipChange = false;
        }
        /// <summary>
        /// Sets angles for vertical normal direction.
        /// </summary>
        private void SetAnglesToPointUp()
        {
            // Vertical means world up; taking E2 through the inverse group transformation gives
            // the local normal that ends up pointing up once the group transformation is applied.
            var normal = Vector3.E2;
            var transformation = GetTransformation();
            // With no transformation found, local and world up coincide and the normal stays E2.
            transformation?.Inverse.TransformVector(ref normal);
            _skipChange = true;
            Model = normal;
            // Angles are refreshed while the flag is set, so OnAngleChanged does not rebuild the
            // Model from them.
            SetAngles(normal);
            _skipChange = false;
        }
        /// <summary>
        /// Sets angles for perpendicular direction.
        /// </summary>
        private void SetAnglesToPerpendicular()
        {
            // Perpendicular is stored as local E2, the same vector Convert checks first.
            var normal = Vector3.E2;
            _skipChange = true;
            Model = normal;
            SetAngles(normal);
            _skipChange = false;
        }
        /// <summary>
        /// Gets active transformation.
        /// </summary>
        /// <returns></returns>
        private ITransformation<Vector3, double>? GetTransformation()
        {
            // The transformation is resolved lazily and cached in the dependency property once
            // found through the parent view model.
            var transformation = EvaluatedPointsGroupTransformation;
            // The lookup needs ViewHost; before the view is attached, null is returned and the
            // next call tries again.
            if (transformation is null && ViewHost != null)
            {
                var parent = LorsaRa.UI.WPF.MVVM.Helper.FindParentViewModel<ObjectPropertiesViewModel>(ViewHost);
                var parentNode = parent?.Tag as ISceneNode<Vector3>;
                var parentTransformation = parentNode?.Transformation;
                EvaluatedPointsGroupTransformation = transformation = parentTransformation;
            }
            return transformation;
        }
        /// <summary>
        /// Converts normal direction into <see cref="Directions"/> and sets rotation angles.
        /// </summary>
        private Directions Convert(Vector3 normal)
        {
            // The local check comes first, so a group whose transformation maps E2 onto itself is
            // reported as Perpendicular, not Vertical.
            if (normal.VectorEqual(Vector3.E2))
                return Directions.Perpendicular;
            var transformation = GetTransformation();
            // A copy of the normal is moved into world space before the vertical test; without a
            // transformation it is compared as is.
            var world = normal;
            transformation?.TransformVector(ref world);
            if (world.VectorEqual(Vector3.E2))
                return Directions.Vertical;
            // Angles are set only for Custom, so switching to Perpendicular or Vertical leaves the
            // shown angles to the Set methods.
            SetAngles(normal);
            return Directions.Custom;
        }
        /// <summary>
        /// Sets rotation angles.
        /// </summary>
        private void SetAngles(Vector3 normal)
        {
            // Angle1 is measured in the X1–X3 plane from E1; a normal along ±E2 projects to zero
            // and gets Angle1 = 0.
            var top = new Vector3(normal.X1, 0.0, normal.X3);
            if (!top.IsZero)
            {
                var angle = top.Angle(Vector3.E1);
                if (top.X3 > 0.0)
                    angle = -angle;
                Angle1 = angle;
            }
            else
                Angle1 = 0.0;
            if (!normal.IsZero)
            {
                // Angle gives an unsigned value; the cross product with -E3 chooses its sign, so
                // for example a normal tilted toward +E1 by 30° yields Angle2 = +30° or -30°
                // depending on the X2 of that product.
                var angle = normal.Angle(Vector3.E2);
                var dir = normal.CrossProduct(Vector3.E3Negated);
                // A zero X2 (normal parallel to E3 or along E2) counts as negative, so the sign is
                // always defined.
                if (dir.X2 <= 0.0)
                    angle = -angle;
                Angle2 = angle;
            }
            else
                Angle2 = 0.0;
        }
        /// <summary>
        /// Updates <see cref="AnglesEditorVisibility"/> property.
        /// </summary>
        private void UpdateAnglesEditorVisibility()
        {
            AnglesEditorVisibility = (DirectionType != Directions.Custom) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Handles <see cref="DirectionTypeProperty"/> changes.
        /// </summary>
        private static void OnDirectionTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // raised when direction type is changed
            var editor = d as DirectionEditorViewModel;
            // Visibility is updated before and after the switch, keeping the angle editor shown
            // only for Custom even if setting the Model changes DirectionType again.
            editor.UpdateAnglesEditorVisibility();
            // The Set methods clear the flag themselves, so it is set again here only to guard the
            // part outside them; Custom leaves the Model and angles unchanged.
            editor._skipChange = true;
            switch ((Directions)e.NewValue)
            {
                case Directions.Perpendicular:
                    editor.SetAnglesToPerpendicular();
                    break;
                case Directions.Vertical:
                    editor.SetAnglesToPointUp();
                    break;
                default:
                    break;
            }
            editor.UpdateAnglesEditorVisibility();
            editor._skipChange = false;
        }
        /// <summary>
        /// Handles angle changes.
        /// </summary>
        private static void OnAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // raised when any angle is changed
            var editor = d as DirectionEditorViewModel;
            // Angle changes made by code while the flag is set are ignored; only user edits
            // recompute the Model.
            if (editor._skipChange)
                return;
            editor._skipChange = true;
            editor.SetDirectionFromAngles();
            editor._skipChange = false;
        }
    }
}
