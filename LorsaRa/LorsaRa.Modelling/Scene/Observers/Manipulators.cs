using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// A tool turning the selected nodes.
	/// </summary>
	public abstract class Rotator<V> : ObservableWithStateMachine<V>
		where V : struct
	{
	}
}

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// Moves nodes with the cursor: from the press of the left button (or from its enabling) each
	/// move of the cursor moves the nodes by as much; the release ends the move. Without
	/// <see cref="AutoReset"/> the translator is disabled then.
	/// </summary>
	public class Translator : ObserverBase<Vector3>
	{
		IList<ISceneNode<Vector3>> _translatedNodes;
		Vector3 _mouseDownPosition = Vector3.NaN;
		Vector3 _previousPosition = Vector3.NaN;
		bool _isMoving;

		public override string Name => LorsaRa.Modelling.Properties.Resources.Translator;

		/// <summary>
		/// The nodes moved.
		/// </summary>
		public IList<ISceneNode<Vector3>> TranslatedNodes
		{
			get => _translatedNodes;
			set => SetValue(nameof(TranslatedNodes), !ReferenceEquals(value, _translatedNodes), value, ref _translatedNodes);
		}

		/// <summary>
		/// True to stay enabled after a move, for the next one.
		/// </summary>
		public bool AutoReset { get; set; } = true;

		/// <summary>
		/// True when the nodes may be moved along the normal of the working plane.
		/// </summary>
		public bool AllowPerpendicularTranslation { get; set; } = true;

		/// <summary>
		/// True to move the nodes only along the normal of the working plane (when allowed).
		/// </summary>
		public bool IsPerpendicularTranslationEnabled { get; set; }

		/// <summary>
		/// The point the move started at, in the world.
		/// </summary>
		public Vector3 MouseDownPosition
		{
			get => _mouseDownPosition;
			set => _mouseDownPosition = value;
		}

		/// <summary>
		/// Moves the nodes selected in the scene from the cursor on, as a press of the left button
		/// does; the translator is enabled for it.
		/// </summary>
		public void StartTranslatingSelectedNodes()
		{
			TranslatedNodes = Observable?.SceneManager.SelectedNodes.ToList();
			if (IsEnabled)
			{
				StartMove();
			}
			else
			{
				IsEnabled = true;
			}
		}

		/// <summary>
		/// Takes the cursor as the point the move started at.
		/// </summary>
		public void UpdateMouseDownPosition()
		{
			_mouseDownPosition = Observable?.CursorPositionInWorld ?? Vector3.NaN;
		}

		/// <summary>
		/// Takes the cursor as the point the next step of the move starts at.
		/// </summary>
		public void UpdatePreviousPosition()
		{
			_previousPosition = Observable?.CursorPositionInWorld ?? Vector3.NaN;
		}

		protected override void DoSubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged += OnObservablePropertyChanged;
			observable.SceneViewerMouseLeftButtonDown += OnObservableMouseLeftButtonDown;
			observable.SceneViewerMouseLeftButtonUp += OnObservableMouseLeftButtonUp;
			StartMove();
		}

		protected override void DoUnsubscribe(ISceneViewerHost<Vector3> observable)
		{
			observable.PropertyChanged -= OnObservablePropertyChanged;
			observable.SceneViewerMouseLeftButtonDown -= OnObservableMouseLeftButtonDown;
			observable.SceneViewerMouseLeftButtonUp -= OnObservableMouseLeftButtonUp;
			_isMoving = false;
		}

		void StartMove()
		{
			_isMoving = true;
			UpdateMouseDownPosition();
			UpdatePreviousPosition();
			Message = LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint;
		}

		void OnObservableMouseLeftButtonDown(object sender, EventArgs e)
		{
			if (!_isMoving)
			{
				StartMove();
			}
		}

		void OnObservableMouseLeftButtonUp(object sender, EventArgs e)
		{
			if (!_isMoving)
			{
				return;
			}
			_isMoving = false;
			Message = null;
			if (!AutoReset)
			{
				IsEnabled = false;
			}
		}

		void OnObservablePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (!_isMoving || e.PropertyName != nameof(ISceneViewerHost<Vector3>.CursorPositionInWorld))
			{
				return;
			}
			Vector3 position = Observable.CursorPositionInWorld;
			if (_previousPosition.IsNaN() || position.IsNaN())
			{
				_previousPosition = position;
				return;
			}
			Vector3 translation = position - _previousPosition;
			if (AllowPerpendicularTranslation && IsPerpendicularTranslationEnabled && Observable.WorkingPlane != null)
			{
				Vector3 normal = Observable.WorkingPlane.GlobalNormal.Normalized;
				translation = normal * translation.DotProduct(normal);
			}
			_previousPosition = position;
			Translate(_translatedNodes, translation);
		}

		/// <summary>
		/// Moves each of <paramref name="nodes"/> (and none of their descendants twice) by
		/// <paramref name="translation"/> given in the space of the root.
		/// </summary>
		internal static void Translate(IEnumerable<ISceneNode<Vector3>> nodes, Vector3 translation)
		{
			if (nodes == null || translation.IsZero)
			{
				return;
			}
			var moved = nodes.ToArray();
			foreach (var node in moved)
			{
				if (moved.Any(other => !ReferenceEquals(other, node) && node.WithParents().Skip(1).Contains(other)))
				{
					continue;
				}
				Vector3 local = node.Parent?.InverseGlobalTransformation?.TransformVector(translation) ?? translation;
				node.Transform(MatrixD3.Translation(local));
			}
		}
	}

	/// <summary>
	/// Turns the selected nodes about the normal of the working plane: the first point is the
	/// center, the second the direction the angle is measured from, the third the angle.
	/// </summary>
	public class Rotator : Rotator<Vector3>
	{
		const string DirectionState = "Direction";
		const string RotationState = "Rotation";
		const int TicksCount = 24;

		Vector3 _center;
		Vector3 _axis = Vector3.E2;
		Vector3 _startDirection;
		double _angle;
		ISceneNode<Vector3>[] _rotatedNodes = Array.Empty<ISceneNode<Vector3>>();
		readonly List<ISceneNode<Vector3>> _helperNodes = new List<ISceneNode<Vector3>>();
		Nodes.D3.GeometryNode<Polygon> _arcNode;
		Nodes.D3.TextNode _textNode;

		public override string Name => LorsaRa.Modelling.Properties.Resources.Rotator;

		public IMaterial<Vector3> EllipseMaterial { get; set; }

		public IMaterial<Vector3> ArcMaterial { get; set; }

		public IMaterial<Vector3> TickMaterial { get; set; }

		public TextMaterial<Vector3> TickTextMaterial { get; set; }

		/// <summary>
		/// Writes an angle (in radians) for the user.
		/// </summary>
		public Func<double, string> AngleFormatter { get; set; }

		protected override string[] CreateStates() => new[] { BeginState, DirectionState, RotationState, EndState };

		protected override string GetMessage(string state)
		{
			return state == BeginState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmFirstPoint
				: state == DirectionState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmSecondPoint
				: state == RotationState ? LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmThirdPoint
				: null;
		}

		protected override void PointMoved()
		{
			if (!EditorData.IsPositionFixed)
			{
				EditorData.SetPosition(Observable.CursorPositionInWorld);
			}
			if (StateMachine.State == RotationState)
			{
				Vector3 direction = InPlane(EditorData.Position - _center);
				double angle = EditorData.IsAngleFixed ? EditorData.Angle : SignedAngle(_startDirection, direction);
				RotateTo(angle);
				EditorData.SetAngle(angle);
			}
		}

		protected override void PointConfirmed(Vector3 point)
		{
			base.PointConfirmed(point);
			if (StateMachine.State == BeginState)
			{
				_center = point;
				_axis = Observable.WorkingPlane?.GlobalNormal.Normalized ?? Vector3.E2;
				_rotatedNodes = Observable.SceneManager.SelectedNodes.ToArray();
				_angle = 0;
			}
			else if (StateMachine.State == DirectionState)
			{
				_startDirection = InPlane(point - _center);
				AddHelperNodes();
			}
			else if (StateMachine.State == RotationState)
			{
				double angle = EditorData.IsAngleFixed ? EditorData.Angle : SignedAngle(_startDirection, InPlane(point - _center));
				RotateTo(angle);
			}
		}

		protected override bool MoveStateForwardAfterPointConfirmed()
		{
			// A direction of no length cannot measure an angle.
			return StateMachine.State != DirectionState || !_startDirection.IsZero;
		}

		protected override void Cancel()
		{
			RotateTo(0);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (propertyName == nameof(IsEnabled) && !IsEnabled)
			{
				RemoveHelperNodes();
			}
		}

		protected override void OnModellingFinished()
		{
			RemoveHelperNodes();
			_rotatedNodes = Array.Empty<ISceneNode<Vector3>>();
		}

		Vector3 InPlane(Vector3 vector) => vector - _axis * vector.DotProduct(_axis);

		double SignedAngle(Vector3 from, Vector3 to)
		{
			if (from.IsZero || to.IsZero)
			{
				return 0;
			}
			return System.Math.Atan2(from.CrossProduct(to).DotProduct(_axis), from.DotProduct(to));
		}

		/// <summary>
		/// Turns the nodes from the present angle to <paramref name="angle"/>.
		/// </summary>
		void RotateTo(double angle)
		{
			double delta = angle - _angle;
			_angle = angle;
			if (delta != 0)
			{
				foreach (var node in _rotatedNodes)
				{
					var toParent = node.Parent?.InverseGlobalTransformation;
					Vector3 center = toParent?.TransformPoint(_center) ?? _center;
					Vector3 axis = toParent?.TransformVector(_axis) ?? _axis;
					node.Transform(MatrixD3.Rotation(axis, delta, center));
				}
			}
			UpdateArc();
		}

		void AddHelperNodes()
		{
			RemoveHelperNodes();
			double radius = _startDirection.Norm;
			Vector3 u = _startDirection.Normalized;
			Vector3 v = _axis.CrossProduct(u);
			// The disc lies in the plane of the turn, the text at its rim.
			var frame = new MatrixD3(u.X1, u.X2, u.X3, 0, v.X1, v.X2, v.X3, 0, _axis.X1, _axis.X2, _axis.X3, 0, _center.X1, _center.X2, _center.X3, 1);
			_helperNodes.Add(new Nodes.D3.GeometryNode<Ellipse>(new Ellipse(2 * radius), EllipseMaterial) { Transformation = frame });
			for (int i = 0; i < TicksCount; i++)
			{
				double a = 2 * System.Math.PI * i / TicksCount;
				_helperNodes.Add(new Nodes.D3.GeometryNode<LorsaRa.Math.LinearAlgebra.Geometry.D3.Point>(
					new LorsaRa.Math.LinearAlgebra.Geometry.D3.Point(_center + u * (radius * System.Math.Cos(a)) + v * (radius * System.Math.Sin(a))), TickMaterial));
			}
			_arcNode = new Nodes.D3.GeometryNode<Polygon>(new Polygon(), ArcMaterial);
			_helperNodes.Add(_arcNode);
			_textNode = new Nodes.D3.TextNode(string.Empty, TickTextMaterial) { Transformation = MatrixD3.Translation(_center + _startDirection) };
			_helperNodes.Add(_textNode);
			foreach (var node in _helperNodes)
			{
				Observable.SceneManager.Root.Children.Add(node);
			}
			UpdateArc();
		}

		void UpdateArc()
		{
			if (_arcNode == null)
			{
				return;
			}
			var points = _arcNode.Geometry.Points;
			points.Clear();
			if (System.Math.Abs(_angle) > 1e-9)
			{
				points.Add(_center);
				int count = System.Math.Max(2, (int)(System.Math.Abs(_angle) / (System.Math.PI / 36)) + 1);
				for (int i = 0; i <= count; i++)
				{
					var rotation = MatrixD3.Rotation(_axis, _angle * i / count);
					points.Add(_center + rotation.TransformVector(_startDirection));
				}
			}
			_textNode.Value = AngleFormatter?.Invoke(_angle) ?? (_angle * 180 / System.Math.PI).ToString("F1");
		}

		void RemoveHelperNodes()
		{
			foreach (var node in _helperNodes)
			{
				node.RemoveFromParent();
			}
			_helperNodes.Clear();
			_arcNode = null;
			_textNode = null;
		}
	}
}
