/*
 * Builds an L-shaped room from a rectangle of RoomWidth by RoomDepth with a cut-out of A by B at
 * the chosen Corner. The static constructor registers one property descriptor per parameter, with
 * display name, group, metre unit and a greater-than-zero rule on the four lengths. It also ranks
 * the parameters for the property grid. The setters check the same rule in code. Unlike the
 * interactive factories, it needs no drawing step: CreateRoomGeometry builds the outline directly
 * from the current values and extrudes it by RoomHeight, with no extra room transformation.
 */
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using System.Collections.Generic;
using System.Windows.Controls;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Math.LinearAlgebra.Geometry.D3.CornerShape;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF.Converters;
using static LorsaRa.Math.LinearAlgebra.Helper;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Room.Factories
{
    public class LShapedFactory : Factory
    {
        /// <summary>
        /// Corner is registered without a unit or validation rule, since it chooses a corner rather
        /// than giving a length.
        /// </summary>
        public static readonly IProperty CornerProperty;

        /// <summary>
        /// Hides the base class's RoomWidthProperty, so code reaching the property through
        /// LShapedFactory gets this descriptor, registered for this type.
        /// </summary>
        public static new readonly IProperty RoomWidthProperty;

        public static readonly IProperty RoomDepthProperty;

        public static readonly IProperty AProperty;

        public static readonly IProperty BProperty;

        private double _roomWidth;
        private double _roomDepth;
        private double _a;
        private double _b;
        /// <summary>
        /// The length fields stay 0 until SetDefaultValues runs; zero would be rejected by the
        /// setters.
        /// </summary>
        private Corner _corner = Corner.LeftTop;

        static LShapedFactory()
        {
            // Each descriptor is bound to LShapedFactory by member name, so renaming a property
            // must keep these strings in step.
            IProperty property = CornerProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedFactory>("Corner", true);
            LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.RoomCorner;
            LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;

            property = RoomWidthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedFactory>(nameof(RoomWidth), true);
            LorsaRa.Common.Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Length;
            LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            property = RoomDepthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedFactory>(nameof(RoomDepth), true);
            LorsaRa.Common.Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Width;
            LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            property = AProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedFactory>(nameof(A), true);
            LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.CornerWidth_Name;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            property = BProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<LShapedFactory>(nameof(B), true);
            LorsaRa.Common.Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            LorsaRa.Common.Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.Metadata.Name[property.Metadata] = Properties.Resources.CornerDepth_Name;
            LorsaRa.Common.WPF.Metadata.ValidationRule[property.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            // These ranks order the properties in the property grid: width 1, depth 2, the
            // inherited height 3, A 4, B 5 and corner 6.
            PropertiesGroupNameComparer.Instance.PropertyMap[RoomWidthProperty.Name] = 1;
            PropertiesGroupNameComparer.Instance.PropertyMap[RoomDepthProperty.Name] = 2;
            PropertiesGroupNameComparer.Instance.PropertyMap[Factory.RoomHeightProperty.Name] = 3;
            PropertiesGroupNameComparer.Instance.PropertyMap[AProperty.Name] = 4;
            PropertiesGroupNameComparer.Instance.PropertyMap[BProperty.Name] = 5;
            PropertiesGroupNameComparer.Instance.PropertyMap[CornerProperty.Name] = 6;
        }

        public LShapedFactory() : base(Properties.Resources.LShapedRoomFactoryName, LorsaRa.Common.Properties.Resources.Group_General)
        {
        }

        public LShapedFactory(string name, string group) : base(name, group)
        {
        }

        public Corner Corner
        {
            get => _corner;
            // SetValue receives the changed flag computed here, so assigning the current corner
            // passes false.
            set => SetValue(nameof(Corner), value != _corner, value, ref _corner);
        }

        public double RoomWidth
        {
            get => _roomWidth;
            set
            {
                // The value is checked as greater than zero before SetValue, so zero and negative
                // widths never reach the field; the same check guards RoomDepth, A and B.
                ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan, nameof(RoomWidth));
                SetValue(nameof(RoomWidth), value != _roomWidth, value, ref _roomWidth);
            }
        }

        public double RoomDepth
        {
            get => _roomDepth;
            set
            {
                ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan, nameof(RoomDepth));
                SetValue(nameof(RoomDepth), value != _roomDepth, value, ref _roomDepth);
            }
        }

        public double A
        {
            get => _a;
            set
            {
                ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan, nameof(A));
                SetValue(nameof(A), value != _a, value, ref _a);
            }
        }

        public double B
        {
            get => _b;
            set
            {
                ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThan, nameof(B));
                SetValue(nameof(B), value != _b, value, ref _b);
            }
        }

        /// <inheritdoc/>
        public override bool IsInteractive => false;

        /// <inheritdoc/>
        public override bool MoveByOthers => true;

        /// <inheritdoc/>
        public override string Id => "Room_LShapedFactory";

        /// <inheritdoc/>
        public override IEnumerable<IProperty> NodeProperties =>
            base.NodeProperties.Concat(new[] { CornerProperty, RoomWidthProperty, RoomDepthProperty, AProperty, BProperty });

        /// <inheritdoc/>
        public override void SetDefaultValues()
        {
            // The defaults are written straight to the fields, so neither validation nor SetValue
            // runs for them. With them, an 8 by 5 room gets a 3 by 2 cut-out at LeftTop.
            base.SetDefaultValues();
            _corner = Corner.LeftTop;
            _roomWidth = 8;
            _roomDepth = 5;
            _a = 3;
            _b = 2;
        }

        /// <inheritdoc/>
        protected override ExtrudedGeometryVector CreateRoomGeometry( out ITransformation<Vector3, double> roomTransformation)
        {
            // The room needs no placement of its own; the outline is built around its centre by
            // the CenterMetric origin.
            roomTransformation = null;
            LShape lShape = new(new Size2(RoomWidth, RoomDepth), new Size2(A, B), Corner, OriginLocation.CenterMetric);
            // A quarter turn of -PI/2 about X moves the outline out of its drawing plane so that
            // it lies horizontally before extrusion.
            lShape.Transform(MatrixD3.Rotation(new Vector3(1, 0, 0), -PI / 2));
            ExtrudedGeometryVector extrudedGeometry = new(lShape, RoomHeight);
            // The extruded solid is flipped before being returned, as in the polygon factory.
            extrudedGeometry.Flip();
            return extrudedGeometry;
        }
    }

}
