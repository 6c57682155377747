/*
 * Restricts the unlit color viewer in two ways. Materials must have the exact runtime type
 * SurfaceMaterial<Vector3>, and node views must not be drawn by OpeningGlassMeshViewer. Each
 * override first defers to the base check and only adds further rejections.
 */
using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using SharpDX.Direct3D9;

namespace BuildingDesign.Viewers.D3D9
{
	/// <summary>
	/// Represents the Building Design projects default colored geometry without lighting effect viewer.
	/// </summary>
	public class BDColorWithoutLightingGeometryViewer : ColorWithoutLightingGeometryViewer
	{
		#region Constructors

		/// <summary>
		/// Creates a new instance of the BDColorWithoutLightingGeometryViewer.
		/// </summary>
		public BDColorWithoutLightingGeometryViewer(string effectPath, int sortOrder, bool useWithTransparency)
			: base(effectPath, sortOrder, useWithTransparency)
		{
		}

		#endregion

		#region Methods

		/// <inheritdoc/>
		public override bool IsCompatible(ISceneNodeView<LorsaRa.Math.LinearAlgebra.Vector3> sceneNodeView)
		{
			if (!base.IsCompatible(sceneNodeView))
			{
				return false;
			}
			// Views owned by OpeningGlassMeshViewer are rejected even when the base viewer accepts
			// them.
			if (sceneNodeView.SceneNodeViewer is OpeningGlassMeshViewer)
			{
				return false;
			}
			return true;
		}

		/// <inheritdoc/>
		protected override bool IsCompatible(IGeometry<LorsaRa.Math.LinearAlgebra.Vector3> geometry, IMaterial<Vector3> material)
		{
			if (!base.IsCompatible(geometry, material))
			{
				return false;
			}
			// This is an exact type comparison, so subclasses of SurfaceMaterial<Vector3> are
			// rejected. A null material yields null, which never equals _type, so it returns
			// false.
			return _type == material?.GetType();
		}

		#endregion

		#region Fields

		/// <summary>
		/// The material type this viewer accepts, compared by identity in IsCompatible.
		/// </summary>
		private static Type _type = typeof(SurfaceMaterial<Vector3>);

		#endregion
	}
}
