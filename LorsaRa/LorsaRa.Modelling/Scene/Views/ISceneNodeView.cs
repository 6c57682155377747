using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.Scene.Views
{
	/// <summary>
	/// The view of a node in a scene viewer, made by a node viewer; it follows the node.
	/// </summary>
	public interface ISceneNodeView<V> : IDisposable
		where V : struct
	{
		ISceneNode<V> SceneNode { get; }

		ISceneNodeViewer<V> SceneNodeViewer { get; }

		ISceneViewer<V> SceneViewer { get; }

		bool IsEnabled { get; }

		bool IsSelected { get; }

		bool IsHighlighted { get; }

		/// <summary>
		/// From the space of the node to the space of the root.
		/// </summary>
		ITransformation<V, double> GetNodeTransformation();

		/// <summary>
		/// Brings the view and the views of its geometries up to date.
		/// </summary>
		void UpdateViews();
	}
}
