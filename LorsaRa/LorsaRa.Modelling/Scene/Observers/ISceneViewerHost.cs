using System;
using System.ComponentModel;
using LorsaRa.Common.Events;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// What the scene observers (factories, manipulators, measurements, the snapper) watch: the
	/// scene, the cursor in the world, the working plane and the mouse buttons of the viewers.
	/// </summary>
	public interface ISceneViewerHost<V> : INotifyPropertyChanged
		where V : struct
	{
		ISceneManager<V> SceneManager { get; }

		/// <summary>
		/// The render windows showing the scene.
		/// </summary>
		RenderWindow<V>[] RenderWindows { get; }

		/// <summary>
		/// The render window the cursor is in, or the last one it was in.
		/// </summary>
		RenderWindow<V> CurrentRenderWindow { get; }

		/// <summary>
		/// The cursor in the space of the root, already snapped; a change raises PropertyChanged.
		/// </summary>
		V CursorPositionInWorld { get; set; }

		/// <summary>
		/// The normal of the surface or plane the cursor is on, in the space of the root.
		/// </summary>
		V CursorNormalInWorld { get; set; }

		/// <summary>
		/// The cursor in the viewport of the current render window, before any snapping.
		/// </summary>
		Vector2 CursorPositionOnViewportWithoutSnap { get; set; }

		/// <summary>
		/// The geometry the cursor is moved on when it is over no node.
		/// </summary>
		WorkingPlane<V> WorkingPlane { get; set; }

		event EventHandler SceneViewerMouseLeftButtonDown;

		event EventHandler SceneViewerMouseLeftButtonUp;

		event EventHandler<ValueEventArgs<RenderWindow<V>>> RenderWindowAdded;

		event EventHandler<ValueEventArgs<RenderWindow<V>>> RenderWindowRemoved;

		/// <summary>
		/// The ray from the eye through the cursor, in the space of the root; the direction is
		/// normalized.
		/// </summary>
		void RayFromCursorToWorld(out V start, out V direction);
	}
}
