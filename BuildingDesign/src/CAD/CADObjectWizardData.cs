/*
 * Collects the inputs for placing a CAD-derived solid (height, vertical offset, outline points or
 * four corners) and keeps a preview node under a parent scene node in step with them. Property
 * changes route through DoOnPropertyChanged: four Corners become Points, and Points, Height or
 * VerticalOffset changes rebuild the node in Update. Update removes the previous node before
 * building a new extruded one from the outline. Height and VerticalOffset are read from user
 * settings in the constructor and written back in Clear. After Clear the parent is null, so later
 * changes no longer touch the scene.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.UI.WPF.Wizard;
using BuildingDesign.Project;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.CAD
{
    public class CADObjectWizardData : SimpleOnePageWizardDataBase, IHaveAvailableProperties
    {
        /// <summary>
        /// Property descriptor exposed through AvailableProperties; its metadata is filled in by
        /// the static constructor.
        /// </summary>
        public static readonly IProperty HeightIProperty;

        public static readonly IProperty PointsIProperty;

        public static readonly IProperty CornersIProperty;

        public static readonly IProperty VerticalOffsetIProperty;

        private double _height;
        private double _verticalOffset;
        private Vector3[] _points;
        private IList<Vector3> _corners;
        private ISceneNode<Vector3> _object;
        private ISceneNode<Vector3> _parent;
        private BuildingDesign.Project.Project _project;

        static CADObjectWizardData()
        {
            // Only Height gets a validation rule; VerticalOffset may be zero or negative.
            IProperty property = HeightIProperty =
                LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADObjectWizardData>(nameof(Height));
            LorsaRa.Common.Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Height;
            LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = "F1";
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            property = VerticalOffsetIProperty =
                LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADObjectWizardData>(nameof(VerticalOffset));
            LorsaRa.Common.Metadata.Name[property.Metadata] = "Z";
            LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.Metadata.NumberFormat[property.Metadata] = "F1";

            property = PointsIProperty =
                LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADObjectWizardData>(nameof(Points));
            LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.GetPointsFromCAD;
            LorsaRa.Common.Metadata.Group[property.Metadata] = Properties.Resources.CADGroup;

            property = CornersIProperty =
                LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CADObjectWizardData>(nameof(Corners));
            LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.GetCornersFromCAD;
            LorsaRa.Common.Metadata.Group[property.Metadata] = Properties.Resources.CADGroup;
        }

        /// <summary>
        /// Both arguments are required; the base receives null.
        /// </summary>
        public CADObjectWizardData(Project.Project project, ISceneNode<Vector3> parent) : base(null)
        {
            ValidationHelper.ValidateNonNullArgument(parent, nameof(parent));
            ValidationHelper.ValidateNonNullArgument(project, nameof(project));
            _parent = parent;
            _project = project;
            // Default used when no settings are stored; _verticalOffset stays at its field default
            // of zero in that case.
            _height = 1.0;
            if (
                AppInitialization<BuildingDesignInitialization>.Instance
                                            .UserSettings.TryGetValue(typeof(CADObjectWizardData).Name,
                 out IEnumerable<IUserSettings> settings))
            {
                // Stored settings override the defaults, with 1.0 and 0.0 as fallbacks for missing
                // entries.
                _height = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(settings, nameof(Height), 1.0);
                _verticalOffset = LorsaRa.Common.UserSettings.Helper.GetSettingsValue(settings, nameof(VerticalOffset), 0.0);
            }
        }

        public ISceneNode<Vector3> Parent => _parent;
        public ISceneNode<Vector3> Object
        {
            get => _object;
            set => SetValue(nameof(Object), _object != value, value, ref _object);
        }

        public double Height
        {
            get => _height;
            set => SetValue(nameof(Height), _height != value, value, ref _height);
        }

        public double VerticalOffset
        {
            get => _verticalOffset;
            set => SetValue(nameof(VerticalOffset), _verticalOffset != value, value, ref _verticalOffset);
        }

        public Vector3[] Points
        {
            get => _points;
            set => SetValue(nameof(Points), _points != value, value, ref _points);
        }

        public IList<Vector3> Corners
        {
            get => _corners;
            set => SetValue(nameof(Corners), _corners != value, value, ref _corners);
        }

        public IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                yield return HeightIProperty;
                yield return VerticalOffsetIProperty;
                yield return CornersIProperty;
                yield return PointsIProperty;
            }
        }

        public override bool CanFinish()
        {
            // The node must exist and the height must be positive; Update can still build a node
            // with a fallback height, so the Height check here is separate.
            return Object != null && Height > 0.0;
        }

        public override void Clear()
        {
            // The current values are persisted before base.Clear runs, so the next wizard instance
            // starts from them.
            IUserSettings[] settings =
                           { Height.ToValueUserSettings(nameof(Height)), 
                             VerticalOffset.ToValueUserSettings(nameof(VerticalOffset)) };
            AppInitialization<BuildingDesignInitialization>.Instance.UserSettings[typeof(CADObjectWizardData).Name] = settings;
            _project = null;
            // With _parent null, any later Update returns immediately and the scene is left alone.
            _parent = null;
            base.Clear();
        }

        /// <summary>
        /// Rebuilds the preview node from Points, Height and VerticalOffset, replacing any node
        /// this instance added earlier.
        /// </summary>
        private void Update()
        {
            if (Parent == null)
            {
                return;
            }

            if (Object != null)
            {
                // The old node is always detached first, so every exit below leaves at most one
                // node from this instance under the parent.
                Parent.Children.Remove(Object);
            }

            var points = Points;
            // Fewer than three points cannot form a polygon, so the preview is dropped.
            if (points == null || points.Length < 3)
            {
                Object = null;
                return;
            }
            points.MinMaxCoordinates(out var min, out var max);
            // The anchor is the input point nearest to the corner built from the minimum first two
            // coordinates and the maximum third one; for points (0,0,0), (4,0,0) and (4,0,3) that
            // corner is (0,0,3), and (0,0,0) is chosen.
            var translation = MatrixD3.Translation(points.ClosestTo(new Vector3(min.X1, min.X2, max.X3)));
            // Copy first, so transforming into anchor-relative coordinates does not change the
            // array held in Points.
            var light = points.ToArray();
            translation.Inverse.TransformPoints(light);
            // Set only after the points have been localised, so M42 of the placement comes from
            // VerticalOffset and not from the anchor point.
            translation.M42 = VerticalOffset;
            var polygon = new Polygon(light);
            // Collinear or coincident points give no plane normal; the object stays removed and
            // Object is reset to null.
            if (polygon.PlaneNormal.IsNaN()) { 
                Object = null;
                return;
            }
            // The outline is flipped when its normal points against E2, so the extrusion is always
            // built from a polygon facing the E2 side.
            if (polygon.PlaneNormal.DotProduct(Vector3.E2) < 0.0)
            {
                polygon.Flip();
            }

            var height = Height;
            // A non-positive height falls back to 1.0 so the preview can still be built, though
            // CanFinish stays false.
            if (height <= 0)
            {
                height = 1.0;
            }

            var node = new ExtrudedGeometryVector(polygon, height, false).Node3D(Project.Helper.CreateGeneralObjectIlluminationMaterial());
            node.Name = Properties.Resources.CADObject;
            node.SetSemantic("Object");
            node.Layer = _project.GetLayer(Project.Project.GeneralObjectsLayerId);
            // The parent's inverse global transformation takes the placement into the parent's
            // space; its M42 is cleared so only the translation's M42 (the vertical offset)
            // applies in that component.
            var matrix = Parent.InverseGlobalTransformation.ToMatrixD3();
            ITransformation<Vector3, double> transformation = translation;
            matrix.M42 = 0.0;
            node.Transformation = transformation.Append(matrix);
            // Object is set before the reference-point adjustment and the insertion; Object has no
            // case in DoOnPropertyChanged, so this does not trigger another rebuild.
            Object = node;
            node.ApplyInverseCADReferencePointTransformation(Parent);
            Parent.Children.Add(node);
        }

        private void OnCornersChanged()
        {
            IList<Vector3> corners = Corners;
            // Only exactly four corners are used; any other count leaves Points unchanged.
            if (corners == null || corners.Count != 4)
            {
                return;
            }
            // A fresh array differs by reference from the current Points, so the Points change,
            // and through it Update, always fires.
            Points = corners.ToArray();
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null,
            object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            switch (propertyName)
            {
                case nameof(Corners):
                    OnCornersChanged();
                    break;

                case nameof(Height):
                    // Height and VerticalOffset rebuild only once some points exist; a Points
                    // change always rebuilds, and an empty or short array removes the node.
                    if (!Points.IsNullOrEmpty())
                        Update();
                    break;

                case nameof(Points):
                    Update();
                    break;

                case nameof(VerticalOffset):
                    if (!Points.IsNullOrEmpty())
                        Update();
                    break;
            }
        }
    }
}
