/*
 * A non-interactive factory that builds an L-shaped building from numbers: overall width and
 * depth, the corner position, and two corner sizes A and B. The static constructor registers each
 * parameter as a property with a display name, the geometry group and, for the numeric ones, a
 * meter unit, a positive-value rule and a one-decimal format; it also sets their display order.
 * Setters validate values and apply them through SetValue, and SetDefaultValues seeds starting
 * values. CreateBuildingGeometry turns the current values into an L shape extruded by the base
 * class's building height.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using BuildingDesign.Project;
using System.Collections.Generic;
using static LorsaRa.Common.ValidationHelper;
using Corner = LorsaRa.Math.LinearAlgebra.Geometry.D3.CornerShape.Corner;

namespace BuildingDesign.Building.Factories
{
    public class LShapedBuildingGeometryNodeFactory : BuildingGeometryNodeFactory
    {
        #region Properties
        /// <summary>
        /// Descriptors shared by every instance. They are built once in the static constructor and
        /// exposed through NodeProperties.
        /// </summary>
        public static readonly IProperty BuildingWidthProperty;
        public static readonly IProperty BuildingDepthProperty;
        public static readonly IProperty CornerProperty;
        public static readonly IProperty AProperty;
        public static readonly IProperty BProperty;
        #endregion

        #region Fields
        /// <summary>
        /// Numeric fields start at zero, a value the setters reject; SetDefaultValues gives them
        /// positive starting values.
        /// </summary>
        private double _buildingWidth;
        private double _buildingDepth;
        private double _a;
        private double _b;
        private Corner _corner = Corner.TopLeft;
        #endregion

        #region Static constructor
        static LShapedBuildingGeometryNodeFactory()
        {
            IProperty property;

            BuildingWidthProperty = property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedBuildingGeometryNodeFactory>("BuildingWidth", true, false, null);

            Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Length;
            Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = Helper.GreaterThanZeroValidationRule;
            // "F1" shows one decimal place, so 12.34 is displayed as 12.3.
            Metadata.NumberFormat[property.Metadata] = "F1";

            BuildingDepthProperty = property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedBuildingGeometryNodeFactory>("BuildingDepth", true, false, null);

            Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Width;
            Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = Helper.GreaterThanZeroValidationRule;
            Metadata.NumberFormat[property.Metadata] = "F1";

            // The corner property gets only a name and a group: no unit, validation rule or number
            // format.
            CornerProperty = property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedBuildingGeometryNodeFactory>("Corner", true, false, null);
            Metadata.Name[property.Metadata] = Properties.Resources.BuildingCorner;
            Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;

            AProperty = property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedBuildingGeometryNodeFactory>(nameof(A), true, false, null);

            Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            Metadata.Name[property.Metadata] = Properties.Resources.CornerWidth_Name;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = Helper.GreaterThanZeroValidationRule;
            Metadata.NumberFormat[property.Metadata] = "F1";

            BProperty = property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedBuildingGeometryNodeFactory>(nameof(B), true, false, null);

            Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            Metadata.Name[property.Metadata] = Properties.Resources.CornerDepth_Name;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = Helper.GreaterThanZeroValidationRule;
            Metadata.NumberFormat[property.Metadata] = "F1";

            #region AddToFactoriesComparer
            // Gives each property name a rank in the shared comparer's map: width 1, depth 2, the
            // base class's height 3, then A 4, B 5 and corner 6.
            PropertiesGroupNameComparer.Instance.PropertyMap[BuildingWidthProperty.Name] = 1;
            PropertiesGroupNameComparer.Instance.PropertyMap[BuildingDepthProperty.Name] = 2;
            PropertiesGroupNameComparer.Instance.PropertyMap[BuildingHeightProperty.Name] = 3;
            PropertiesGroupNameComparer.Instance.PropertyMap[AProperty.Name] = 4;
            PropertiesGroupNameComparer.Instance.PropertyMap[BProperty.Name] = 5;
            PropertiesGroupNameComparer.Instance.PropertyMap[CornerProperty.Name] = 6;

            #endregion
        }
        #endregion

        #region Constructors
        public LShapedBuildingGeometryNodeFactory()
            : base(Properties.Resources.LShapedBuildingGeometryNodeFactoryName, LorsaRa.Common.Properties.Resources.Group_General)
        { }

        /// <summary>
        /// Lets derived factories pass their own display name while keeping the general group.
        /// </summary>
        protected LShapedBuildingGeometryNodeFactory(string name)
            : base(name, LorsaRa.Common.Properties.Resources.Group_General)
        { }

        #endregion

        public double BuildingWidth
        {
            get { return _buildingWidth; }
            set
            {
                // Zero and negative values are rejected before SetValue. The second argument tells
                // SetValue whether the value actually changed; for example, setting 20 when the
                // width is already 20 passes false.
                ValidateArgument(value, 0, ComparisonOperators.Greater, nameof(BuildingWidth));
                SetValue(nameof(BuildingWidth), value != _buildingWidth, value, ref _buildingWidth);
            }
        }

        public double BuildingDepth
        {
            get { return _buildingDepth; }
            set
            {
                ValidateArgument(value, 0, ComparisonOperators.Greater, nameof(BuildingDepth));
                SetValue(nameof(BuildingDepth), value != _buildingDepth, value, ref _buildingDepth);
            }
        }

        public Corner Corner
        {
            get { return _corner; }
            set
            {
                // Any enum value is accepted; only the change check applies.
                SetValue(nameof(Corner), value != _corner, value, ref _corner);
            }
        }

        public double A
        {
            get { return _a; }
            set
            {
                ValidateArgument(value, 0, ComparisonOperators.Greater, nameof(A));
                SetValue(nameof(A), value != _a, value, ref _a);
            }
        }

        public double B
        {
            get { return _b; }
            set
            {
                ValidateArgument(value, 0, ComparisonOperators.Greater, nameof(B));
                SetValue(nameof(B), value != _b, value, ref _b);
            }
        }

        public override IEnumerable<IProperty> NodeProperties
        {
            get
            {
                // Appends the five L-shape properties after the base class's properties, in the
                // order corner, width, depth, A, B.
                return base.NodeProperties.Concat(
                    CornerProperty, BuildingWidthProperty, BuildingDepthProperty, AProperty, BProperty);
            }
        }

        public override bool IsInteractive
        {
            // False because the shape is built entirely from the property values.
            get { return false; }
        }

        public override string Id
        {
            get
            {
                return "Building_LShapedBuildingGeometryNodeFactory";
            }
        }
        #region Defaults

        /// <summary>
        /// Base defaults are applied first. The fields are then assigned directly, so neither
        /// validation nor SetValue runs for these defaults. The result is a 20 by 10 outline with
        /// corner sizes 5 and 3 at the top left.
        /// </summary>
        public override void SetDefaultValues()
        {
            base.SetDefaultValues();
            _buildingWidth = 20;
            _buildingDepth = 10;
            _corner = Corner.TopLeft;
            _a = 5;
            _b = 3;
        }
        #endregion

        #region Building methods

        protected override IGeometry CreateBuildingGeometry(out ITransformation<Vector3, double> buildingTransformation)
        {
            // The caller always gets a null transformation. The shape's placement comes only from
            // its bottom-center origin and the rotation below.
            buildingTransformation = null;

            LShape lShape = new LShape(new Size2(BuildingWidth, BuildingDepth), new Size2(A, B), Corner, OriginLocation.BottomCenter);

            // Turns the outline a quarter turn (−π/2) about the E1 axis before it is extruded by
            // BuildingHeight. With the defaults, the 20 by 10 L outline is rotated about E1 and
            // then extruded.
            lShape.Transform(MatrixD3.Rotation(Vector3.E1, -MathHelper.PIHalf));

            return new ExtrudedGeometryVector(lShape, BuildingHeight);
        }
        #endregion
    }
}
