/*
 * Non-interactive area factory that builds a box from two editable dimensions. The static
 * constructor creates property descriptors for AreaWidth and AreaDepth and sets their display
 * name, geometry group and metre quality. NodeProperties exposes these descriptors, and
 * SetDefaultValues fills in 25 and 15. CreateAreaGeometry turns the current values into a cuboid
 * of GeometryHeight and pairs it with a downward translation.
 */
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using System.Collections.Generic;
using static LorsaRa.Common.PropertyDefinitions.Helper;

namespace BuildingDesign.Area.Factories
{
    public class RectangleFactory : Factory
    {
        public static readonly IProperty AreaWidthProperty;
        public static readonly IProperty AreaDepthProperty;

        /// <summary>
        /// Runs once before the type is first used, so both static descriptors exist before any
        /// instance yields them from NodeProperties.
        /// </summary>
        static RectangleFactory()
        {
            IProperty property;
            property = AreaWidthProperty = PropertyOf<RectangleFactory>(nameof(RectangleFactory.AreaWidth));
            Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Length;
            Metadata.Group[property.Metadata] =  LorsaRa.Math.Properties.Resources.Geometry;
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;

            property = AreaDepthProperty = PropertyOf<RectangleFactory>(nameof(RectangleFactory.AreaDepth));
            Metadata.Name[property.Metadata] = LorsaRa.Common.Properties.Resources.Width;
            Metadata.Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
            Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
        }

        public RectangleFactory(): base(Properties.Resources.RectangleAreaFactoryName, LorsaRa.Common.Properties.Resources.Group_General)
        {
        }

        protected RectangleFactory(string name, string group): base(name, group)
        {
        }

        private double _areaWidth;
        public double AreaWidth
        {
            get => _areaWidth;
            // The second argument passes whether the new value differs from the stored one.
            set => SetValue(nameof(AreaWidth), value != _areaWidth, value, ref _areaWidth);
        }

        private double _areaDepth;
        public double AreaDepth
        {
            get => _areaDepth;
            set => SetValue(nameof(AreaDepth), value != _areaDepth, value, ref _areaDepth);
        }

        public override bool IsInteractive => false;
        public override string Id => "Area_RectangleFactory";

        public override IEnumerable<IProperty> NodeProperties
        {
            get
            {
                // Depth is yielded before width.
                yield return AreaDepthProperty;
                yield return AreaWidthProperty;
            }
        }

        public override void SetDefaultValues()
        {
            // Base defaults are applied first, then width 25 and depth 15 overwrite their fields.
            base.SetDefaultValues();

            AreaWidth = 25;
            AreaDepth = 15;
        }
        protected override IGeometry CreateAreaGeometry(out ITransformation<Vector3, double> areaTransformation)
        {
            // The cuboid's origin is its bottom centre, and the translation moves it down by
            // GeometryHeight; with the defaults the box is 25 wide, GeometryHeight high and 15
            // deep.
            areaTransformation =  MatrixD3.Translation(0, -GeometryHeight, 0);
            return new Cuboid(AreaWidth, GeometryHeight, AreaDepth) { OriginLocation = OriginLocation3D.OnBottomCenter };
        }
    }
}
