using System;
using System.Collections.Generic;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Views;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// What a scene viewer shows and how: the viewers that make the views of the nodes and of
	/// their geometries, and the materials of the nodes without one.
	/// </summary>
	public interface ISceneViewMode<V>
		where V : struct
	{
		IReadOnlyList<ISceneNodeViewer<V>> SceneNodeViewers { get; }

		IReadOnlyList<IGeometryViewer<V>> GeometryViewers { get; }

		IMaterial<V> DefaultMaterial { get; }

		TextMaterial<V> DefaultTextMaterial { get; }

		/// <summary>
		/// Raised when the viewers were replaced: the views are made again.
		/// </summary>
		event EventHandler ViewersChanged;

		void SetViewers(ISceneNodeViewer<V>[] sceneNodeViewers, IGeometryViewer<V>[] geometryViewers);

		/// <summary>
		/// The material a view draws with: <paramref name="material"/> as the view is selected
		/// and highlighted.
		/// </summary>
		IMaterial<V> GetActualMaterial(ISceneNodeView<V> sceneNodeView, IMaterial<V> material);
	}
}
