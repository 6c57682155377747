using System;
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Views;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// Shows the scene of a scene manager through a camera: it keeps a view of each node of the
	/// scene that a viewer of its view mode takes, and follows the nodes as they change.
	/// </summary>
	public interface ISceneViewer<V> : INotifyPropertyChanged
		where V : struct
	{
		ISceneManager<V> SceneManager { get; }

		ICameraNode<V> Camera { get; set; }

		/// <summary>
		/// The viewers that make the views of the nodes.
		/// </summary>
		ISceneViewMode<V> SceneViewMode { get; }

		/// <summary>
		/// The surface the scene is drawn on; null before the viewer is put in a render window.
		/// </summary>
		IRenderWindowHost RenderWindowHost { get; set; }

		/// <summary>
		/// From the space of the root to the space of the camera.
		/// </summary>
		ITransformation<V, double> View { get; }

		/// <summary>
		/// From the space of the root to the viewport (the depth in the last coordinate).
		/// </summary>
		ITransformation<V, double> WorldToViewport { get; }

		ITransformation<V, double> ViewportToWorld { get; }

		/// <summary>
		/// The share of the size of a box that is added around it when the viewer zooms to it.
		/// </summary>
		V Padding { get; set; }

		/// <summary>
		/// The box of the nodes of the scene that have a view, in the space of the root; null
		/// when there is none.
		/// </summary>
		IBoundingBox<V> SceneBoundingBox { get; }

		/// <summary>
		/// Tells which nodes are shown; null shows all.
		/// </summary>
		Predicate<ISceneNode<V>> VisibleNodePredicate { get; set; }

		/// <summary>
		/// The offset added to the points before they are drawn, keeping the drawn coordinates
		/// small far from the origin.
		/// </summary>
		V RenderingOffset { get; }

		void SetRenderingOffset(V offset);

		/// <summary>
		/// Moves the camera so that it shows <paramref name="boundingBox"/> with the padding.
		/// </summary>
		void Zoom(IBoundingBox<V> boundingBox, SizeModes3D mode, double aspectRatio);

		/// <summary>
		/// Brings the views of <paramref name="node"/> up to date.
		/// </summary>
		void EnqueViewUpdate(ISceneNode<V> node);

		void EnqueViewUpdate(ISceneNodeView<V> view);

		/// <summary>
		/// Makes the views of <paramref name="node"/> and its children again.
		/// </summary>
		void EnqueViewRecreation(ISceneNode<V> node);

		/// <summary>
		/// Makes all the views again.
		/// </summary>
		void ForceCompleteViewRecreation();

		/// <summary>
		/// Asks the render window to draw the scene again.
		/// </summary>
		void ForceRedraw();
	}
}
