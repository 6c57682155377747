/*
 * Builds a box luminaire model. A downward luminous rectangle lies at the origin. When all body
 * sizes are positive, a body rests on that plane. Plainly it is a cuboid. With SlantBottomEdges
 * set, it is instead a frustum narrowing from the full width and depth at the top to the luminous
 * rectangle at the bottom. The dimension list offers writable copies of the three body sizes and
 * the two luminous sizes, plus the slant flag. ShouldRegenerate answers true for those same six
 * names.
 */
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.LuminaireModelFactories
{
	/// <summary>
	/// Box body with the luminous rectangle on its bottom, facing down; with slanted bottom edges
	/// the sides of the box narrow down to the luminous rectangle. The model of a luminaire that
	/// names no other.
	/// </summary>
	public class CuboidFactory : Factory
	{
		public static readonly DynamicProperty SlantBottomEdgesProperty;

		static CuboidFactory()
		{
			// Registered once for the type as a bool defaulting to false, named from resources and
			// placed in the luminous area group.
			SlantBottomEdgesProperty = DynamicProperty.Register<bool>("SlantBottomEdges", false, true, null, true);
			LorsaRa.Common.Metadata.Name[SlantBottomEdgesProperty.Metadata] = new ResourceValue<string>("SlantBottomEdges");
			LorsaRa.Common.Metadata.Group[SlantBottomEdgesProperty.Metadata] = LorsaRa.Products.Electrical.Properties.Resources.LuminousArea;
		}

		/// <summary>
		/// The protected constructor lets subclasses reuse this geometry under their own id and
		/// name.
		/// </summary>
		public CuboidFactory() : this("Cuboid", LorsaRa.Math.Properties.Resources.Cuboid) { }

		protected CuboidFactory(string id, string name) : base(id, name) { }

		public override bool ShouldRegenerate(string propertyName)
		{
			return
				propertyName == "Width" ||
				propertyName == "Height" ||
				propertyName == "Depth" ||
				propertyName == "LuminousWidth" ||
				propertyName == "LuminousDepth" ||
				propertyName == SlantBottomEdgesProperty.Name;
		}

		protected override void InitDimensionProperties(List<IProperty> dimensionProperties)
		{
			dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.WidthProperty.Property, null, null, null));
			dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.DepthProperty.Property, null, null, null));
			dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Helper.HeightProperty.Property, null, null, null));
			// The luminous sizes must be greater than zero and join the luminous area group. The
			// body sizes keep their own names and groups.
			dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Electrical.Helper.LuminousWidthProperty.Property, null,
				LorsaRa.Products.Electrical.Properties.Resources.LuminousArea, BuildingDesign.Helper.GreaterThanZeroValidationRule));
			dimensionProperties.Add(CloneAndMakeWritable(LorsaRa.Products.Electrical.Helper.LuminousDepthProperty.Property, null,
				LorsaRa.Products.Electrical.Properties.Resources.LuminousArea, BuildingDesign.Helper.GreaterThanZeroValidationRule));
			dimensionProperties.Add(SlantBottomEdgesProperty.Property);
		}

		protected override void DoCreateLuminaireNode(ISceneNodeLayer layer, Luminaire luminaire, List<ISceneNode<Vector3>> nodes)
		{
			LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(luminaire, nameof(luminaire));

			double width = luminaire.Width(), depth = luminaire.Depth(), height = luminaire.Height();
			double luminousWidth = luminaire.LuminousWidth(), luminousDepth = luminaire.LuminousDepth();
			// Without a luminous area no node is made, not even a body.
			if (luminousWidth <= 0 || luminousDepth <= 0) return;

			// The luminous rectangle lies in the horizontal plane at the origin and faces down.
			var emission = new Rectangle(luminousWidth, luminousDepth);
			emission.Transform(MatrixD3.Rotation(Vector3.E1, System.Math.PI / 2.0));
			nodes.Add(CreateLuminescentNode(luminaire, emission, layer));

			// The luminous rectangle is already added, so a luminaire with only a luminous area
			// still gets its emitting surface, without a body.
			if (width <= 0 || depth <= 0 || height <= 0) return;

			if (luminaire.Value<bool>(SlantBottomEdgesProperty))
			{
				// The frustum's bottom is the luminous rectangle and its top the full width ×
				// depth at the body height. A 0.5 × 0.5 luminous area under a 0.6 × 0.6 × 0.1 body
				// gives sides sloping 0.05 inward over 0.1 of height.
				nodes.Add(CreateLuminaireBodyNode(luminaire, CreateFrustum(luminousWidth, luminousDepth, width, depth, height), layer));
				return;
			}
			var body = new Cuboid(width, height, depth);
			// Lifted by half its height so that, centred on the origin, it spans 0 to height; 0.1
			// high spans 0 to 0.1.
			body.Transform(MatrixD3.Translation(0, height / 2.0, 0));
			nodes.Add(CreateLuminaireBodyNode(luminaire, body, layer));
		}

		/// <summary>
		/// A box with the bottom face <paramref name="bottomWidth"/> x <paramref name="bottomDepth"/>
		/// at height 0 and the top face <paramref name="topWidth"/> x <paramref name="topDepth"/> at
		/// <paramref name="height"/>.
		/// </summary>
		private static PolygonMesh CreateFrustum(double bottomWidth, double bottomDepth, double topWidth, double topDepth, double height)
		{
			// Corners of a w × d rectangle centred on the vertical axis at height y, listed in
			// order around it.
			Vector3[] Face(double w, double d, double y) => new[]
			{
				new Vector3(-w / 2, y, -d / 2), new Vector3(w / 2, y, -d / 2), new Vector3(w / 2, y, d / 2), new Vector3(-w / 2, y, d / 2)
			};
			var b = Face(bottomWidth, bottomDepth, 0);
			var t = Face(topWidth, topDepth, height);
			var mesh = new PolygonMesh();
			mesh.AddSurfacePart(new[] { b[0], b[1], b[2], b[3] }, null, null, null);
			// The top cap lists the corners in reverse order, giving it the opposite winding to
			// the bottom cap.
			mesh.AddSurfacePart(new[] { t[3], t[2], t[1], t[0] }, null, null, null);
			for (int i = 0; i < 4; i++)
			{
				// j wraps 3 back to 0 to close the fourth side. Each side joins the bottom edge
				// i–j to the top edge above it.
				int j = (i + 1) % 4;
				mesh.AddSurfacePart(new[] { b[j], b[i], t[i], t[j] }, null, null, null);
			}
			return mesh;
		}
	}
}
