/*
 * Builds a 3D view mode for reports from an existing one. It copies that mode's item lists,
 * default materials and project view model, draws nodes whose semantic maps to the "Wall" key with
 * one shared black curve material, and removes the working-plane viewers that the base class adds.
 * CreateCurveMaterial looks up a per-semantic allocator and falls back to the scene's default
 * curve material.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Common;
using LorsaRa.Common.Colors;

namespace BuildingDesign.Project.ViewMode
{
	public class ReportViewMode : ViewMode3D
	{
		CurveMaterial<Vector3> _wallMaterial;

		public ReportViewMode(ViewMode3D viewMode)
			: base(viewMode.ViewModeItems.CloneOrDefault(), viewMode.AdditionalViewModeItems.CloneOrDefault(), viewMode.HiddenViewModeItems.CloneOrDefault(),
				viewMode.DefaultMaterial, viewMode.DefaultTextMaterial)
		{
			_wallMaterial = Helper.CreateCurveMaterialFromApplicationSettings(Colors.Black, 1.5, true);
			this.ProjectViewModel = viewMode.ProjectViewModel;
			CurveMaterialAllocators = new Dictionary<string, Func<ISceneNodeView<Vector3>, SurfaceMaterial<Vector3>, CurveMaterial<Vector3>>>();
			// Every wall node gets the same material instance, which is created once in this
			// constructor.
			CurveMaterialAllocators["Wall"] = (sceneNodeView, surfaceMaterial) =>
				_wallMaterial;
		}

		public Dictionary<string, Func<ISceneNodeView<Vector3>, SurfaceMaterial<Vector3>, CurveMaterial<Vector3>>> CurveMaterialAllocators
		{
			get;
			private set;
		}

		/// <summary>
		/// The semantic is passed through CheckWallSemantic before the dictionary lookup, so it is
		/// that result that must equal a key such as "Wall". Nodes without a semantic skip the
		/// lookup.
		/// </summary>
		public override void CreateCurveMaterial(ISceneNodeView<Vector3> sceneNodeView, SurfaceMaterial<Vector3> material, ref CurveMaterial<Vector3> curveMaterial)
		{
			var semantic = Helper.Semantic(sceneNodeView.SceneNode);
			Func<ISceneNodeView<Vector3>, SurfaceMaterial<Vector3>, CurveMaterial<Vector3>> allocator;
			if (semantic != null)
			{
				if (CurveMaterialAllocators.TryGetValue(Helper.CheckWallSemantic(semantic), out allocator))
				{
					curveMaterial = allocator(sceneNodeView, material);
				}
			}
			// Because curveMaterial is passed by ref, a non-null value from the caller is kept
			// when no allocator matches. The default is used only when both give nothing.
			if (curveMaterial == null)
			{
				curveMaterial = LorsaRa.Modelling.Scene.Helper.DefaultCurveMaterial(this);
			}
		}

		protected override void AddDefaultViewers()
		{
			base.AddDefaultViewers();
			// Both working-plane viewers are removed only after the base class has filled the
			// buffers, so they are not rendered in this mode.
			SceneNodeViewersBuffer.Remove(WorkingPlaneNodeViewer);
			GeometryViewersBuffer.Remove(WorkingPlaneGeometryViewer);
		}
	}
}
