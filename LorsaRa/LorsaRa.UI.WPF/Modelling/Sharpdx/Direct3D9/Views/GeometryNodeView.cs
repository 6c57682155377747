using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Views
{
	/// <summary>
	/// The view of a node that shows a geometry with a material: the geometry viewers of the view
	/// mode that take it make the views of the geometry.
	/// </summary>
	public class GeometryNodeView<V> : SceneNodeViewBase<V>, IGeometryViewsOwner<V>
		where V : struct
	{
		readonly List<IGeometryView<V>> _geometryViews = new List<IGeometryView<V>>();
		IGeometry<V> _geometry;
		IMaterial<V> _material;
		bool _parametersBlockUpdateRequested;

		/// <param name="geometry">The geometry shown; null shows the geometry of a geometry node.</param>
		/// <param name="material">The material; null takes the material of a geometry node.</param>
		public GeometryNodeView(ISceneNode<V> sceneNode, IGeometry<V> geometry, IMaterial<V> material, ISceneNodeViewer<V> sceneNodeViewer, ISceneViewer<V> sceneViewer)
			: base(sceneNode, sceneNodeViewer, sceneViewer)
		{
			_geometry = geometry;
			_material = material;
		}

		public IGeometry<V> Geometry
		{
			get => _geometry ?? (SceneNode as IGeometryNode<V>)?.Geometry;
			set => _geometry = value;
		}

		public IMaterial<V> Material
		{
			get => _material ?? (SceneNode as IGeometryNode<V>)?.Material;
			set => _material = value;
		}

		/// <summary>
		/// The material drawn with: the material of the view as the node is selected and
		/// highlighted, the default material of the view mode when there is none.
		/// </summary>
		public IMaterial<V> ActualMaterial
		{
			get
			{
				var viewMode = SceneViewer?.SceneViewMode;
				return viewMode == null ? Material : viewMode.GetActualMaterial(this, Material);
			}
		}

		public IReadOnlyList<IGeometryView<V>> GeometryViews => _geometryViews;

		IEnumerable<IGeometryView<V>> IGeometryViewsOwner<V>.GeometryViews => _geometryViews;

		protected void InitGeometry(IGeometry<V> geometry)
		{
			_geometry = geometry;
		}

		protected void InitMaterial(IMaterial<V> material)
		{
			_material = material;
		}

		protected override void DoUpdateViews()
		{
			EnsureGeometryViews(true);
		}

		/// <summary>
		/// Makes the views of the geometry for the geometry viewers that take this view and drops
		/// those of the viewers that no longer do; with <paramref name="updateExistingViews"/> the
		/// views kept are updated.
		/// </summary>
		protected virtual void EnsureGeometryViews(bool updateExistingViews)
		{
			var viewers = SceneViewer?.SceneViewMode?.GeometryViewers;
			if (viewers == null || IsDisposed)
			{
				return;
			}
			var compatible = viewers.Where(v => v.IsCompatible(this)).ToList();
			foreach (var geometryView in _geometryViews.Where(g => !compatible.Contains(g.GeometryViewer)).ToList())
			{
				_geometryViews.Remove(geometryView);
				geometryView.Dispose();
			}
			foreach (var viewer in compatible)
			{
				var geometryView = _geometryViews.FirstOrDefault(g => g.GeometryViewer == viewer);
				if (geometryView == null)
				{
					geometryView = viewer.CreateGeometryView(this);
					if (geometryView != null)
					{
						_geometryViews.Add(geometryView);
					}
				}
				else if ((updateExistingViews || _parametersBlockUpdateRequested) && !viewer.UpdateGeometryView(geometryView, this))
				{
					_geometryViews.Remove(geometryView);
					geometryView.Dispose();
				}
			}
			_parametersBlockUpdateRequested = false;
			SceneViewer.ForceRedraw();
		}

		/// <summary>
		/// Drops the views of the geometry; with <paramref name="recreate"/> they are made again
		/// at once, otherwise at the next update of the view.
		/// </summary>
		protected void InvalidateGeometryViews(bool recreate)
		{
			DisposeGeometryViews();
			if (recreate)
			{
				EnsureGeometryViews(false);
			}
			else
			{
				SceneViewer?.EnqueViewUpdate(this);
			}
		}

		protected void DisposeGeometryViews()
		{
			foreach (var geometryView in _geometryViews)
			{
				geometryView.Dispose();
			}
			_geometryViews.Clear();
		}

		/// <summary>
		/// Asks for the values the geometry viewers give the effect for this view to be set again.
		/// </summary>
		protected void EnqueGeometryViewsParametersBlockUpdate()
		{
			_parametersBlockUpdateRequested = true;
			SceneViewer?.EnqueViewUpdate(this);
		}

		protected override void OnIsSelectedChanged()
		{
			// The material drawn with changes: the geometry views are made again.
			InvalidateGeometryViews(false);
		}

		protected override void OnIsHighlightedChanged()
		{
			InvalidateGeometryViews(false);
		}

		public override void Dispose()
		{
			DisposeGeometryViews();
			base.Dispose();
		}
	}
}
