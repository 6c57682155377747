using System;
using System.Windows.Input;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes.D3;

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// What the trackball may do or does.
	/// </summary>
	public enum TrackballModes
	{
		None,
		Pan,
		Rotate,
		Zoom,
		CameraEdit,
		Animated,
	}

	/// <summary>
	/// Moves the view with the mouse: the middle button pans, the right button turns the view
	/// about <see cref="Center"/>, the wheel zooms. Each move is given in <see cref="Transform"/>,
	/// the change of the scene in the space of the camera, and announced by
	/// <see cref="TransformChanged"/>; the listener moves the camera by its inverse.
	/// </summary>
	public class Trackball : ObserverBase<Vector3>
	{
		Vector3 _planeNormal = Vector3.E3;
		double _planeDistance = 1.0;
		Vector2? _lastPosition;
		TrackballModes _dragMode;

		public Trackball()
			: this(Vector3.Zero, Vector3.E2)
		{
		}

		/// <param name="center">The point the view turns about, in the space of the camera.</param>
		/// <param name="up">The direction the view turns about horizontally, in the space of the camera.</param>
		public Trackball(Vector3 center, Vector3 up)
		{
			Center = center;
			Up = up;
			AllowedModes.Add(TrackballModes.Pan);
			AllowedModes.Add(TrackballModes.Rotate);
			AllowedModes.Add(TrackballModes.Zoom);
		}

		public event EventHandler TransformChanged;

		public override string Name => "Trackball";

		/// <summary>
		/// The trackball listens to the host as long as it is subscribed.
		/// </summary>
		protected override bool SubscribeOnEnabled => false;

		public NotifyChangeList<TrackballModes> AllowedModes { get; } = new NotifyChangeList<TrackballModes>();

		public TrackballModes ActiveMode { get; private set; }

		/// <summary>
		/// The last change of the scene in the space of the camera.
		/// </summary>
		public MatrixD3 Transform { get; private set; } = MatrixD3.Identity;

		public Vector3 Center { get; set; }

		public Vector3 Up { get; set; }

		/// <summary>
		/// True turns and zooms by whole steps for each notch of the wheel and each step of the mouse.
		/// </summary>
		public bool UseStepSize { get; set; }

		/// <summary>
		/// The plane <c>normal · p = distance</c> of the space of the camera that pans follow, so
		/// that the points of it stay under the mouse.
		/// </summary>
		public void SetWorkingPlane(Vector3 normal, double distance)
		{
			_planeNormal = normal;
			_planeDistance = distance;
		}

		protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged += OnHostPropertyChanged;
			if (observable is SceneViewerHost<Vector3> host)
			{
				host.SceneViewerMouseMiddleButtonDown += OnMiddleButtonDown;
				host.SceneViewerMouseRightButtonDown += OnRightButtonDown;
				host.SceneViewerMouseMiddleButtonUp += OnButtonUp;
				host.SceneViewerMouseRightButtonUp += OnButtonUp;
				host.SceneViewerMouseWheel += OnMouseWheel;
			}
		}

		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged -= OnHostPropertyChanged;
			if (observable is SceneViewerHost<Vector3> host)
			{
				host.SceneViewerMouseMiddleButtonDown -= OnMiddleButtonDown;
				host.SceneViewerMouseRightButtonDown -= OnRightButtonDown;
				host.SceneViewerMouseMiddleButtonUp -= OnButtonUp;
				host.SceneViewerMouseRightButtonUp -= OnButtonUp;
				host.SceneViewerMouseWheel -= OnMouseWheel;
			}
		}

		void OnMiddleButtonDown(object sender, EventArgs e) => BeginDrag(TrackballModes.Pan);

		void OnRightButtonDown(object sender, EventArgs e) => BeginDrag(TrackballModes.Rotate);

		void BeginDrag(TrackballModes mode)
		{
			_dragMode = IsEnabled && AllowedModes.Contains(mode) ? mode : TrackballModes.None;
			_lastPosition = Observable?.CursorPositionOnViewportWithoutSnap;
		}

		void OnButtonUp(object sender, EventArgs e)
		{
			_dragMode = TrackballModes.None;
			_lastPosition = null;
			ActiveMode = TrackballModes.None;
		}

		void OnHostPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(ISceneViewerHost<Vector3>.CursorPositionOnViewportWithoutSnap) || _dragMode == TrackballModes.None || !_lastPosition.HasValue)
			{
				return;
			}
			var position = Observable.CursorPositionOnViewportWithoutSnap;
			var delta = position - _lastPosition.Value;
			_lastPosition = position;
			if (delta.X1 == 0.0 && delta.X2 == 0.0)
			{
				return;
			}
			if (_dragMode == TrackballModes.Pan)
			{
				double scale = UnitsPerPixel();
				OnTransform(TrackballModes.Pan, MatrixD3.Translation(new Vector3(delta.X1 * scale, -delta.X2 * scale, 0.0)));
			}
			else
			{
				double step = UseStepSize ? System.Math.PI / 36.0 : System.Math.PI / 360.0;
				double angleX = UseStepSize ? System.Math.Sign(delta.X1) * step : delta.X1 * step;
				double angleY = UseStepSize ? System.Math.Sign(delta.X2) * step : delta.X2 * step;
				var rotation = MatrixD3.Rotation(Up, angleX, Center) * MatrixD3.Rotation(Vector3.E1, angleY, Center);
				OnTransform(TrackballModes.Rotate, rotation);
			}
		}

		void OnMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (!IsEnabled || !AllowedModes.Contains(TrackballModes.Zoom) || e.Delta == 0)
			{
				return;
			}
			double notches = UseStepSize ? System.Math.Sign(e.Delta) : e.Delta / 120.0;
			double factor = System.Math.Pow(1.1, notches);
			var zoom = MatrixD3.Translation(-Center) * MatrixD3.Scaling(factor) * MatrixD3.Translation(Center);
			OnTransform(TrackballModes.Zoom, zoom);
			ActiveMode = TrackballModes.None;
		}

		/// <summary>
		/// The size of a pixel of the viewport on the working plane, in the units of the scene.
		/// </summary>
		double UnitsPerPixel()
		{
			var renderWindow = Observable?.CurrentRenderWindow;
			var size = renderWindow?.Host?.Size ?? LorsaRa.Math.LinearAlgebra.Size2.Zero;
			switch (renderWindow?.SceneViewer.Camera)
			{
				case OrthographicCameraNode orthographic when size.Width > 0:
					return orthographic.Width / size.Width;
				case PerspectiveCameraNode perspective when size.Height > 0:
					double depth = System.Math.Abs(_planeDistance / (_planeNormal.Norm > 0 ? _planeNormal.Norm : 1.0));
					return 2.0 * depth * System.Math.Tan(System.Math.PI * perspective.FieldOfView / 360.0) / size.Height;
				default:
					return 1.0;
			}
		}

		void OnTransform(TrackballModes mode, MatrixD3 transform)
		{
			ActiveMode = mode;
			Transform = transform;
			TransformChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
