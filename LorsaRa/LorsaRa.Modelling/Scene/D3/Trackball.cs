using System;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// The ways a <see cref="Trackball"/> moves the view.
	/// </summary>
	public enum TrackballModes
	{
		Pan,
		Zoom,
		Rotate
	}

	/// <summary>
	/// Turns drags of the mouse over a scene viewer host into a transformation of the view: a drag
	/// with the left button pans by the way the cursor moved on the working plane of the trackball.
	/// The owner applies <see cref="Transform"/> when <see cref="TransformChanged"/> is raised.
	/// </summary>
	public class Trackball : ObserverBase<Vector3>
	{
		Vector3 _normal = Vector3.E3;
		double _distance;
		Vector3 _dragStart = Vector3.NaN;

		public override string Name => nameof(Trackball);

		/// <summary>
		/// The modes the trackball may use; all at first.
		/// </summary>
		public IList<TrackballModes> AllowedModes { get; } = new List<TrackballModes> { TrackballModes.Pan, TrackballModes.Zoom, TrackballModes.Rotate };

		/// <summary>
		/// The point the view turns and zooms about.
		/// </summary>
		public Vector3 Center { get; set; }

		/// <summary>
		/// The transformation of the last move.
		/// </summary>
		public MatrixD3 Transform { get; private set; } = MatrixD3.Identity;

		public event EventHandler TransformChanged;

		/// <summary>
		/// The plane the cursor is moved on while panning: the points p with
		/// <paramref name="normal"/> · p = <paramref name="distance"/>.
		/// </summary>
		public void SetWorkingPlane(Vector3 normal, double distance)
		{
			_normal = normal.Normalized;
			_distance = distance;
		}

		protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.SceneViewerMouseLeftButtonDown += OnMouseLeftButtonDown;
			observable.SceneViewerMouseLeftButtonUp += OnMouseLeftButtonUp;
			observable.PropertyChanged += OnObservablePropertyChanged;
		}

		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.SceneViewerMouseLeftButtonDown -= OnMouseLeftButtonDown;
			observable.SceneViewerMouseLeftButtonUp -= OnMouseLeftButtonUp;
			observable.PropertyChanged -= OnObservablePropertyChanged;
			_dragStart = Vector3.NaN;
		}

		void OnMouseLeftButtonDown(object sender, EventArgs e)
		{
			_dragStart = AllowedModes.Contains(TrackballModes.Pan) ? CursorOnPlane() : Vector3.NaN;
		}

		void OnMouseLeftButtonUp(object sender, EventArgs e)
		{
			_dragStart = Vector3.NaN;
		}

		void OnObservablePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (_dragStart.IsNaN() || e.PropertyName != nameof(ISceneViewerHost<Vector3>.CursorPositionInWorld))
			{
				return;
			}
			Vector3 position = CursorOnPlane();
			if (position.IsNaN())
			{
				return;
			}
			Vector3 translation = position - _dragStart;
			if (translation.IsZero)
			{
				return;
			}
			Transform = MatrixD3.Translation(translation);
			_dragStart = position;
			TransformChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Where the ray through the cursor meets the working plane; NaN when it runs along it.
		/// </summary>
		Vector3 CursorOnPlane()
		{
			Observable.RayFromCursorToWorld(out Vector3 start, out Vector3 direction);
			double along = _normal.DotProduct(direction);
			if (System.Math.Abs(along) < 1e-12)
			{
				return Vector3.NaN;
			}
			double t = (_distance - _normal.DotProduct(start)) / along;
			return start + direction * t;
		}
	}
}
