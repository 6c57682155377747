/*
 * Builds the scene geometry of a column luminaire: a cylindrical body of diameter Width and total
 * Height, with a luminous band of LuminousWidth by LuminousHeight that sits
 * LuminousAreaOffsetFromTop below the top. The static constructor registers that offset as an
 * extra dynamic property, InitDimensionProperties exposes it alongside the other dimensions, and
 * ShouldRegenerate returns true for the same property names. DoCreateLuminaireNode stacks the
 * pieces along Y: the base body, then the band, then a body piece above the band when the offset
 * is positive.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.Properties;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using p = LorsaRa.Math.Properties;


namespace BuildingDesign.Velnora.LuminaireModelFactories
{
    public class ColumnFactory : Factory
    {
        #region Properties
        #region LuminousAreaOffsetFromTop

        /// <summary>
        /// Distance in meters from the top of the luminaire down to the top of the luminous band.
        /// Its default of 0.0 puts the band flush with the top.
        /// </summary>
        public static readonly DynamicProperty LuminousAreaOffsetFromTopProperty;

        private const string LuminousAreaOffsetFromTop = nameof(LuminousAreaOffsetFromTop);

        #endregion
        #endregion

        #region Constructors

        static ColumnFactory()
        {
            LuminousAreaOffsetFromTopProperty = DynamicProperty.Register<double>(nameof(LuminousAreaOffsetFromTop), 0.0, true, null, true);
            LorsaRa.Common.Metadata.Name[LuminousAreaOffsetFromTopProperty.Metadata] = Resources.LuminousAreaOffsetFromTop;
            LorsaRa.Common.Metadata.Group[LuminousAreaOffsetFromTopProperty.Metadata] = LorsaRa.Products.Electrical.Properties.Resources.LuminousArea;
            LorsaRa.Common.WPF.Metadata.ValidationRule[LuminousAreaOffsetFromTopProperty.Metadata] = BuildingDesign.Helper.GreaterThanOrZeroValidationRule;
            LorsaRa.Common.Metadata.StepChange[LuminousAreaOffsetFromTopProperty.Metadata] = 0.1;
            LorsaRa.Common.Metadata.Quality[LuminousAreaOffsetFromTopProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
        }

        public ColumnFactory() : base("Column", Resources.ColumnLuminaire) { }
        #endregion

        #region Public methods

        /// <summary>
        /// Depth and LuminousDepth are not listed because SetLuminaireDimensions always sets both
        /// to 0.
        /// </summary>
        public override bool ShouldRegenerate(string propertyName)
        {
            return
                propertyName == "Width" ||
                propertyName == "Height" ||
                propertyName == "LuminousWidth" ||
                propertyName == "LuminousHeight" ||
                propertyName == nameof(LuminousAreaOffsetFromTop);
        }

        public override void SetLuminaireDimensions(Luminaire luminaire)
        {
            // The model is round, so once the base class has set the dimensions, both depths are
            // cleared and Width serves as the diameter.
            base.SetLuminaireDimensions(luminaire);
            luminaire.SetValueFast(LorsaRa.Products.Helper.DepthProperty, 0.0);
            luminaire.SetValueFast(LorsaRa.Products.Electrical.Helper.LuminousDepthProperty, 0.0);
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Width and LuminousWidth are shown under the Diameter label, and the luminous pair are
        /// grouped under LuminousArea. The offset property is added exactly as it was registered.
        /// </summary>
        protected override void InitDimensionProperties(List<IProperty> dimensionProperties)
        {
            dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.WidthProperty.Property, p.Resources.Diameter, null, null));
            dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.HeightProperty.Property, null, null, null));
            dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Property,
                p.Resources.Diameter, LorsaRa.Products.Electrical.Properties.Resources.LuminousArea, BuildingDesign.Helper.GreaterThanZeroValidationRule));
            dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Electrical.Helper.LuminousHeightProperty.Property, null,
                LorsaRa.Products.Electrical.Properties.Resources.LuminousArea, BuildingDesign.Helper.GreaterThanOrZeroValidationRule));
            dimensionProperties.Add(LuminousAreaOffsetFromTopProperty.Property);
        }

        protected override void DoCreateLuminaireNode(ISceneNodeLayer layer, Luminaire luminaire, List<ISceneNode<Vector3>> nodes)
        {
            LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(luminaire, nameof(luminaire));

            //base geometry
            double width = luminaire.Width();
            double height =  luminaire.Height();

            double luminousHeight = luminaire.LuminousHeight();
            double luminousWidth = luminaire.LuminousWidth();
            double areaOffsetFromTop = luminaire.Value<double>(LuminousAreaOffsetFromTopProperty);

            // A non-positive value in any of these four dimensions produces no nodes at all. The
            // offset is not checked here; only its sign matters below.
            if (width <= 0 || height <= 0 || luminousHeight <= 0 || luminousWidth <= 0) return;

            //base
            double baseHeight = height - luminousHeight - areaOffsetFromTop;

            // baseHeight is the Y value where the band starts. For example, Height 3,
            // LuminousHeight 0.5 and offset 0.2 give 2.3, so the band spans 2.3 to 2.8 and the top
            // body piece spans 2.8 to 3.0. If the band plus the offset exceed Height, baseHeight
            // goes negative.
            if (areaOffsetFromTop > 0)
            {
                // When the band is no wider than the body, only the cylinder's side surface glows.
                // The end ellipses are left out.
                if (luminousWidth <= width)
                {
                    Cylinder cylinder = new Cylinder(luminousWidth, luminousHeight, false);
                    cylinder.Transform(MatrixD3.Translation(0, baseHeight, 0));

                    foreach (ISurface<Vector3> s in cylinder.Border.Where(b => !(b is Ellipse))) //ellipses are also created later when creating the body
                    {
                        nodes.Add(Factory.CreateLuminescentNode(luminaire, s, layer));
                    }
                }
                else
                {
                    // When the band is wider than the body, it becomes a tube mesh. For example,
                    // LuminousWidth 0.4 and Width 0.3 give d 0.2 and h 0.1. The mesh is mapped
                    // from the XY plane to the XZ plane and then moved up to luminousHeight +
                    // baseHeight.
                    double d = luminousWidth / 2.0;
                    double h = luminousWidth - width;
                    PolygonMesh tubeMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTubeMesh(d, d, d, d, h, h, luminousHeight, 30);
                    tubeMesh.Transform(MatrixD3.XYToXZ);
                    tubeMesh.Transform(MatrixD3.Translation(0, luminousHeight + baseHeight, 0));
                    nodes.Add(Factory.CreateLuminescentNode(luminaire, tubeMesh, layer));
                }

                //part between luminous area and reduction of actual luminaire size
                Cylinder luminousPart = new Cylinder(width, areaOffsetFromTop, false);
                // This body piece is as tall as the offset and is moved to the top of the band, so
                // it fills the span up to Height.
                IGeometryNode<Vector3> luminaireBodyNode = Factory.CreateLuminaireBodyNode(luminaire, luminousPart, layer);
                luminaireBodyNode.Transform(MatrixD3.Translation(0, luminousHeight + baseHeight, 0));
                nodes.Add(luminaireBodyNode);
            }
            else
            {
                // With no positive offset, the band reaches the top. Besides the side surface,
                // only the ellipse whose normal points up Y (dot product with E2 above 0.9) is
                // kept, and it glows as a top cap. The bottom cap is dropped.
                Cylinder luminousCylinder = new Cylinder(luminousWidth, luminousHeight, false);
                luminousCylinder.Transform(MatrixD3.Translation(0, baseHeight, 0));
                foreach (ISurface<Vector3> s in ((IGeometryWithSurfaceBorder)luminousCylinder).Border.Where(
                    b => {
                    Ellipse elps = b as Ellipse;
                    return elps == null || elps.PlaneNormal.DotProduct(Vector3.E2) > 0.9;
                }))
                {
                    nodes.Add(Factory.CreateLuminescentNode(luminaire, s, layer));
                }
            }
            //part under luminous area
            if (baseHeight > 0)
            {
                // The base body is not translated, while the band cylinder is moved up by
                // baseHeight, so the base fills the span below the band. It is skipped when the
                // band and offset take up the whole Height.
                Cylinder cylinder = new Cylinder(width, baseHeight, false);
                ISceneNode<Vector3> node = Factory.CreateLuminaireBodyNode(luminaire, cylinder, layer);
                nodes.Add(node);
            }
        }
        #endregion
    }
}
