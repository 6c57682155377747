/*
 * Extends the lit color viewer so that it accepts only illumination materials and skips node views
 * whose mesh property's default context is the illuminated-mesh property. The constructor fixes
 * grey ambient and diffuse levels. Per mesh, UpdateParametersBlock writes the reflectance color,
 * with opacity as alpha, and the world transformation into the effect, but only when the mesh's
 * transparency matches the viewer's mode.
 */
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using SharpDX.Direct3D9;
using LorsaRa.Lighting.Scene.Nodes;

namespace BuildingDesign.Viewers.D3D9
{
	/// <summary>
	/// Represents the Building Design projects default colored geometry with lighting effect viewer.
	/// </summary>
	public class BDColorWithLightingGeometryViewer : ColorWithLightingGeometryViewer
	{
		#region Constructors

		/// <summary>
		/// Creates a new instance of the BDColorWithLightingGeometryViewer.
		/// </summary>
		public BDColorWithLightingGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency)
			: base(effectPath, sortOrder, useWithTransparency)
		{
			// These run after the base constructor, so they replace any light levels it set: 0.3
			// grey ambient and 0.35 grey diffuse.
			AmbientLight = new SharpDX.Mathematics.Interop.RawColor3() { R = 0.3f, G = 0.3f, B = 0.3f };
			DiffuseLight = new SharpDX.Mathematics.Interop.RawColor3() { R = 0.35f, G = 0.35f, B = 0.35f };
		}

		#endregion

		#region Methods

		/// <inheritdoc/>
		public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
		{
			if (!base.IsCompatible(sceneNodeView))
			{
				return false;
			}
			// Views that are not GeometryPropertyNodeView give null here, so they pass this test
			// unless IlluminatedMeshProperty itself is null.
			if ((sceneNodeView as GeometryPropertyNodeView<Vector3>)?.GeometryMeshProperty.DefaultContextProperty == LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty)
			{
				return false;
			}
			return true;
		}

		/// <inheritdoc/>
		public override void UpdateParametersBlock(Mesh<Vector3> mesh, Effect effect)
		{
			var material = mesh.Material as IIlluminationMaterial;
			if (material == null)
			{
				return;
			}
			// This reads as (Opacity < 1) != UseWithTransparency. For example, opacity 0.5 on an
			// opaque viewer gives true != false, so the method returns and leaves the effect
			// unchanged.
			if (material.Opacity < 1 != UseWithTransparency)
			{
				return;
			}
			var color = material.ReflectanceSpectrum.ToSharpDXColor();
			// Opacity becomes alpha, so an opaque material with opacity 1 gets alpha 1.
			color.A = (float)material.Opacity;
			effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.ColorHandle, color);
			effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.WorldHandle, GetTransformation(mesh));
		}

		/// <inheritdoc/>
		protected override bool IsCompatible(IGeometry<Vector3> geometry, IMaterial<Vector3> material)
		{
			if (!base.IsCompatible(geometry, material))
			{
				return false;
			}
			// Only materials that expose IIlluminationMaterial pass, which is also the cast
			// UpdateParametersBlock relies on.
			if (material is not IIlluminationMaterial)
			{
				return false;
			}
			return true;
		}

		#endregion
	}
}
