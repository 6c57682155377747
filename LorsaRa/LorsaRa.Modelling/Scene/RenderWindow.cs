using System;
using System.ComponentModel;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// The surface a scene is drawn on (a control of the user interface).
	/// </summary>
	public interface IRenderWindowHost : INotifyPropertyChanged
	{
		/// <summary>
		/// Asks for the surface to be drawn again.
		/// </summary>
		bool NeedsRedraw { get; set; }

		/// <summary>
		/// True when the surface can be drawn on: it is shown and has a size.
		/// </summary>
		bool IsReady { get; }

		/// <summary>
		/// The size of the surface in pixels; a change raises PropertyChanged.
		/// </summary>
		Size2 Size { get; }

		/// <summary>
		/// True when the surface has a width and a height.
		/// </summary>
		bool HasSize { get; }

		/// <summary>
		/// The width of the surface to its height.
		/// </summary>
		double AspectRatio { get; }

		/// <summary>
		/// The colour the surface is cleared with before the scene is drawn.
		/// </summary>
		IColor BackgroundColor { get; set; }

		/// <summary>
		/// Raised before the scene is drawn, when the viewers may still change what they draw.
		/// </summary>
		event EventHandler BeforeRendering;

		event EventHandler AfterRendering;
	}

	/// <summary>
	/// A surface with the viewer of the scene and the viewer of the 2D overlay drawn over it.
	/// </summary>
	public class RenderWindow<V>
		where V : struct
	{
		public RenderWindow(IRenderWindowHost host, ISceneViewer<V> sceneViewer, ISceneViewer<Vector2> sceneViewer2D)
		{
			Host = host;
			SceneViewer = sceneViewer;
			SceneViewer2D = sceneViewer2D;
			// The viewers draw on the surface of the window.
			if (sceneViewer != null)
			{
				sceneViewer.RenderWindowHost = host;
			}
			if (sceneViewer2D != null)
			{
				sceneViewer2D.RenderWindowHost = host;
			}
		}

		public IRenderWindowHost Host { get; }

		public ISceneViewer<V> SceneViewer { get; }

		/// <summary>
		/// The viewer of the overlay (dimensions, labels) in the coordinates of the viewport.
		/// </summary>
		public ISceneViewer<Vector2> SceneViewer2D { get; }
	}
}
