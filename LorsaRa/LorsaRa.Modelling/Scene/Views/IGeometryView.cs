using System;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.Scene.Views
{
	/// <summary>
	/// The view of a geometry of a node view, made and drawn by a geometry viewer.
	/// </summary>
	public interface IGeometryView<V> : IDisposable
		where V : struct
	{
		ISceneNodeView<V> SceneNodeView { get; }

		IGeometryViewer<V> GeometryViewer { get; }
	}
}
