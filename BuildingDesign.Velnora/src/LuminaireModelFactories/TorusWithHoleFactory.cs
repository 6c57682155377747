/*
 * Builds a flat ring luminaire out of two tubes with outer diameter Width and a hole of
 * HoleDiameter. One is a thin luminous ring turned to point down, and one is a body as tall as the
 * luminaire, turned up, so both start at the origin plane. SetLuminaireDimensions pins the
 * dimensions the ring does not use. The dimension list offers only the width (under the name of a
 * diameter), the height and the hole diameter, the same three names ShouldRegenerate answers for.
 */
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.LuminaireModelFactories
{
	/// <summary>
	/// Ring body: a round luminaire of the luminaire width with a hole of
	/// <see cref="HoleDiameterProperty"/> in the middle; the luminous ring is its bottom face.
	/// </summary>
	public class TorusWithHoleFactory : Factory
	{
		public static readonly DynamicProperty HoleDiameterProperty;

		static TorusWithHoleFactory()
		{
			// Registered once for the type as a double defaulting to 0 (no hole). It must be zero
			// or more, steps by 0.1 and is measured in metres.
			HoleDiameterProperty = DynamicProperty.Register<double>("HoleDiameter", 0.0, true, null, true);
			LorsaRa.Common.Metadata.Name[HoleDiameterProperty.Metadata] = new ResourceValue<string>("HoleDiameter");
			LorsaRa.Common.Metadata.Group[HoleDiameterProperty.Metadata] = new ResourceValue<string>("Group_Dimensions");
			LorsaRa.Common.WPF.Metadata.ValidationRule[HoleDiameterProperty.Metadata] = BuildingDesign.Helper.GreaterThanOrZeroValidationRule;
			LorsaRa.Common.Metadata.StepChange[HoleDiameterProperty.Metadata] = 0.1;
			LorsaRa.Common.Metadata.Quality[HoleDiameterProperty.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
		}

		public TorusWithHoleFactory() : base("TorusWithHole", Properties.Resources.TorusWithHole) { }

		public override bool ShouldRegenerate(string propertyName)
		{
			return
				propertyName == "Width" ||
				propertyName == "Height" ||
				propertyName == HoleDiameterProperty.Name;
		}

		public override void SetLuminaireDimensions(Luminaire luminaire)
		{
			base.SetLuminaireDimensions(luminaire);
			// Depth and luminous depth become 0 and the luminous width follows the width, so a
			// ring 0.6 wide gets a luminous width of 0.6.
			luminaire.SetValueFast(LorsaRa.Products.Helper.DepthProperty, 0.0);
			luminaire.SetValueFast(LorsaRa.Products.Electrical.Helper.LuminousDepthProperty, 0.0);
			luminaire.SetValueFast(LorsaRa.Products.Electrical.Helper.LuminousWidthProperty, luminaire.Width());
		}

		protected override void InitDimensionProperties(List<IProperty> dimensionProperties)
		{
			dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.WidthProperty.Property, LorsaRa.Math.Properties.Resources.Diameter, null, null));
			dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.HeightProperty.Property, null, null, null));
			dimensionProperties.Add(HoleDiameterProperty.Property);
		}

		protected override void DoCreateLuminaireNode(ISceneNodeLayer layer, Luminaire luminaire, List<ISceneNode<Vector3>> nodes)
		{
			LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(luminaire, nameof(luminaire));

			double width = luminaire.Width();
			double height = luminaire.Height();
			double hole = luminaire.Value<double>(HoleDiameterProperty);
			// A hole as wide as the ring or wider leaves no material, so no node is made, not even
			// the luminous one.
			if (width <= 0 || hole >= width) return;
			// A missing or negative height falls back to 0.01 rather than dropping the body.
			if (height <= 0) height = 0.01;

			// The radius is half the width and the thickness half the difference of width and
			// hole. Width 0.6 with hole 0.2 gives radius 0.3 and thickness 0.2, and radius −
			// thickness = 0.1 is half the hole.
			double radius = width / 2.0, thickness = (width - hole) / 2.0;
			// The tube meshes are built along E3 and turned to the vertical axis.
			var ring = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTubeMesh(radius, radius, radius, radius, thickness, thickness, 0.001, 30);
			// Turned to −E2, the 0.001-long luminous ring reaches just below the origin plane. The
			// body below is turned to E2, so it rises from the same plane.
			ring.Transform(MatrixD3.RotationFromE3(Vector3.E2Negated));
			nodes.Add(Factory.CreateLuminescentNode(luminaire, ring, layer));

			// Same radius and thickness as the luminous ring, but as long as the luminaire height.
			var body = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreateTubeMesh(radius, radius, radius, radius, thickness, thickness, height, 30);
			body.Transform(MatrixD3.RotationFromE3(Vector3.E2));
			nodes.Add(Factory.CreateLuminaireBodyNode(luminaire, body, layer));
		}
	}
}
