/*
 * Builds the scene geometry of a cone-style luminaire: a flat emitting disk plus three body tubes
 * stacked along the Y axis. InitDimensionProperties exposes Width as a diameter, along with Height
 * and LuminousWidth, and SetLuminaireDimensions fixes both depths at 0. DoCreateLuminaireNode
 * derives every body tube from Width and Height alone.
 */
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using System.Collections.Generic;


namespace BuildingDesign.Velnora.LuminaireModelFactories
{
    public class ConeFactory : Factory
    {
        public ConeFactory() : base("Cone", LorsaRa.Modelling.Properties.Resources.Cone)
        {

        }
        public override bool ShouldRegenerate(string propertyName)
        {
            return
                propertyName == "Width" ||
                propertyName == "Height" ||
                propertyName == "LuminousWidth" ||
                propertyName == "LuminousHeight";
        }
        public override void SetLuminaireDimensions(Luminaire luminaire)
        {
            base.SetLuminaireDimensions(luminaire);
            luminaire.SetValueFast(LorsaRa.Products.Helper.DepthProperty, 0.0);
            luminaire.SetValueFast(LorsaRa.Products.Electrical.Helper.LuminousDepthProperty, 0.0);
        }
        protected override void InitDimensionProperties(List<LorsaRa.Common.PropertyDefinitions.IProperty> dimensionProperties)
        {
            base.InitDimensionProperties(dimensionProperties);
            dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.WidthProperty.Property,
                LorsaRa.Math.Properties.Resources.Diameter, null, null)); 
            dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.HeightProperty.Property,
                null, null, null));
            dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Property,
                LorsaRa.Math.Properties.Resources.Diameter, LorsaRa.Products.Electrical.Properties.Resources.LuminousArea, BuildingDesign.Helper.GreaterThanZeroValidationRule));
        }

        protected override void DoCreateLuminaireNode(ISceneNodeLayer layer, Luminaire luminaire, List<ISceneNode<Vector3>> nodes)
        {
            LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(luminaire, nameof(luminaire));

            //base geometry
            double ledMountWidth = luminaire.Width();
            double height = luminaire.Height();
            // A zero height becomes 0.01 so that the tube lengths, all of which are fractions of
            // height, are not zero. A negative height passes through unchanged.
            if (height == 0) height = 0.01;

            if (ledMountWidth <= 0) return;

            double luminousWidth = luminaire.LuminousWidth();
            if (luminousWidth <= 0) return;

            // The emission disk is built from LuminousWidth and turned a quarter turn about the X
            // axis.
            Ellipse emissionDisk = new Ellipse(luminousWidth);
            emissionDisk.Transform(MatrixD3.Rotation(Vector3.E1, System.Math.PI / 2.0));
            nodes.Add(Factory.CreateLuminescentNode(luminaire, emissionDisk, layer));

            // Each tube is first moved along Z and then rotated from E3 to E2, so its Z offsets
            // end up along Y. This tapering tube gets width/2 and width/6 as its radius arguments,
            // a length of 0.7·height and an offset of 0.08·height. Since 0.08 + 0.7 = 0.78, it
            // meets the next tube.
            PolygonMesh frontCylinder = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTubeMesh(ledMountWidth / 2, ledMountWidth / 2, ledMountWidth / 6.0, ledMountWidth / 6.0, 0.01, 0.01, height * 0.7, 30);
            IGeometryNode<Vector3> frontCylinderNode = Factory.CreateLuminaireBodyNode(luminaire, frontCylinder, layer);
            frontCylinderNode.Transform(MatrixD3.Translation(0, 0, height * 0.08));
            frontCylinderNode.Transform(MatrixD3.RotationFromE3(Vector3.E2));
            nodes.Add(frontCylinderNode);

            //part to which the driver cylinder is fixed
            frontCylinder = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTubeMesh(ledMountWidth / 6.0, ledMountWidth / 6.0, ledMountWidth / 6.0, ledMountWidth / 6.0, 0.01, 0.01, height * 0.2, 30);
            // This narrow tube uses width/6 for all four radius arguments. It is 0.2·height long,
            // starts at 0.78·height and ends at 0.98·height.
            frontCylinderNode = Factory.CreateLuminaireBodyNode(luminaire, frontCylinder, layer);
            frontCylinderNode.Transform(MatrixD3.Translation(0, 0, height * 0.78));
            frontCylinderNode.Transform(MatrixD3.RotationFromE3(Vector3.E2));
            nodes.Add(frontCylinderNode);

            // delta is half the width left around the emission disk. For example, Width 0.1 and
            // LuminousWidth 0.06 give 0.02, and delta goes negative if the disk is wider than the
            // body. This ring tube is 0.1·height long and sits at -0.02·height, so it ends at
            // 0.08·height, where the first tube starts.
            double delta = (ledMountWidth - luminousWidth) / 2.0;
            frontCylinder = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTubeMesh(ledMountWidth / 2, ledMountWidth / 2, ledMountWidth / 2.0, ledMountWidth / 2.0, delta, delta, height * 0.10, 30);
            frontCylinderNode = Factory.CreateLuminaireBodyNode(luminaire, frontCylinder, layer);
            frontCylinderNode.Transform(MatrixD3.Translation(0, 0, -height * 0.02));
            frontCylinderNode.Transform(MatrixD3.RotationFromE3(Vector3.E2));
            nodes.Add(frontCylinderNode);
        }
    }
}
