using System;
using LorsaRa.Common;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Modelling.Scene.Nodes.D3
{
	/// <summary>
	/// A camera of the space that projects onto a plane between a near and a far distance.
	/// </summary>
	public abstract class ProjectionCameraNode : CameraNode<Vector3>
	{
		double _nearPlaneDistance;
		double _farPlaneDistance;

		protected ProjectionCameraNode()
		{
		}

		protected ProjectionCameraNode(Vector3 position, Vector3 lookDirection, Vector3 upDirection, double nearPlaneDistance, double farPlaneDistance)
		{
			_nearPlaneDistance = nearPlaneDistance;
			_farPlaneDistance = farPlaneDistance;
			Transformation = CreateTransformation(position, lookDirection, upDirection);
		}

		#region Properties

		public double NearPlaneDistance
		{
			get => _nearPlaneDistance;
			set => SetValue(nameof(NearPlaneDistance), value != _nearPlaneDistance, value, ref _nearPlaneDistance);
		}

		public double FarPlaneDistance
		{
			get => _farPlaneDistance;
			set => SetValue(nameof(FarPlaneDistance), value != _farPlaneDistance, value, ref _farPlaneDistance);
		}

		public Vector3 Position => Transformation.ToMatrixD3().Offset;

		public Vector3 LookDirection => Transformation.ToMatrixD3().TransformVector(Vector3.E3Negated).Normalized;

		public Vector3 UpDirection => Transformation.ToMatrixD3().TransformVector(Vector3.E2).Normalized;

		#endregion

		#region View

		/// <summary>
		/// The transformation of a view at the origin looking along <paramref name="lookDirection"/>
		/// with <paramref name="upDirection"/> up.
		/// </summary>
		public static MatrixD3 CreateTransformation(Vector3 lookDirection, Vector3 upDirection)
		{
			return CreateTransformation(Vector3.Zero, lookDirection, upDirection);
		}

		/// <summary>
		/// The view transformation (from the scene into the view) of a view at the origin looking
		/// along <paramref name="lookDirection"/> with <paramref name="upDirection"/> up: the
		/// inverse of <see cref="CreateTransformation(Vector3, Vector3)"/>.
		/// </summary>
		public static MatrixD3 CreateViewMatrix(Vector3 lookDirection, Vector3 upDirection)
		{
			return CreateTransformation(lookDirection, upDirection).Inverse;
		}

		public static MatrixD3 CreateTransformation(Vector3 position, Vector3 lookDirection, Vector3 upDirection)
		{
			var back = lookDirection.Negated.Normalized;
			var right = lookDirection.CrossProduct(upDirection);
			if (right.IsZero)
			{
				// The up direction lies along the look direction: any direction across it serves.
				right = lookDirection.CrossProduct(System.Math.Abs(lookDirection.Normalized.X2) < 0.9 ? Vector3.E2 : Vector3.E3);
			}
			right = right.Normalized;
			var up = back.CrossProduct(right).Normalized;
			return new MatrixD3
			{
				R1 = new Vector4(right, 0.0),
				R2 = new Vector4(up, 0.0),
				R3 = new Vector4(back, 0.0),
				R4 = new Vector4(position, 1.0),
			};
		}

		/// <summary>
		/// Turns the view to look along <paramref name="lookDirection"/>, keeping its position.
		/// </summary>
		public void SetView(Vector3 lookDirection, Vector3 upDirection)
		{
			SetView(Position, lookDirection, upDirection);
		}

		public void SetView(Vector3 position, Vector3 lookDirection, Vector3 upDirection)
		{
			Transformation = CreateTransformation(position, lookDirection, upDirection);
		}

		public void Zoom(IBoundingBox<Vector3> boundingBox, Vector3 padding)
		{
			Zoom(boundingBox, padding, SizeModes3D.Fit, 1.0);
		}

		public override void Zoom(IBoundingBox<Vector3> boundingBox, Vector3 padding, SizeModes3D mode, double aspectRatio)
		{
			if (boundingBox == null || boundingBox.IsEmpty)
			{
				return;
			}
			var look = LookDirection;
			var up = UpDirection;
			var right = look.CrossProduct(up).Normalized;
			var center = boundingBox.Position;
			double halfWidth = 0.0, halfHeight = 0.0, halfDepth = 0.0;
			foreach (var corner in boundingBox.Corners)
			{
				var d = corner - center;
				halfWidth = System.Math.Max(halfWidth, System.Math.Abs(d.DotProduct(right)));
				halfHeight = System.Math.Max(halfHeight, System.Math.Abs(d.DotProduct(up)));
				halfDepth = System.Math.Max(halfDepth, System.Math.Abs(d.DotProduct(look)));
			}
			halfWidth *= 1.0 + padding.X1;
			halfHeight *= 1.0 + padding.X2;
			halfDepth *= 1.0 + padding.X3;
			if ((mode & (SizeModes3D.RadiusX | SizeModes3D.RadiusY | SizeModes3D.RadiusZ)) != 0)
			{
				// The view holds the sphere around the box.
				double radius = System.Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight + halfDepth * halfDepth);
				halfWidth = halfHeight = halfDepth = radius;
			}
			double halfViewHeight = FittedHalfHeight(halfWidth, halfHeight, mode, aspectRatio);
			if (halfViewHeight <= 0.0)
			{
				halfViewHeight = System.Math.Max(halfDepth, 1e-3);
			}
			double distance = DoZoom(halfViewHeight, halfDepth, aspectRatio);
			if ((mode & SizeModes3D.ZNear) != 0 && distance > halfDepth)
			{
				NearPlaneDistance = System.Math.Min(NearPlaneDistance, distance - halfDepth);
			}
			if (FarPlaneDistance < distance + halfDepth)
			{
				FarPlaneDistance = distance + halfDepth;
			}
			SetView(center - look * distance, look, up);
		}

		/// <summary>
		/// Sets the scale of the view for a visible half height <paramref name="halfViewHeight"/>
		/// and gives the distance of the view from the middle of the box.
		/// </summary>
		protected abstract double DoZoom(double halfViewHeight, double halfDepth, double aspectRatio);

		#endregion

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_nearPlaneDistance, nameof(NearPlaneDistance));
			data.AddValueType(_farPlaneDistance, nameof(FarPlaneDistance));
		}

		public new abstract class Activator : CameraNode<Vector3>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var camera = (ProjectionCameraNode)item;
				camera._nearPlaneDistance = data.GetPropertyValue(nameof(NearPlaneDistance), 0.125);
				camera._farPlaneDistance = data.GetPropertyValue(nameof(FarPlaneDistance), 1000.0);
			}
		}
	}

	/// <summary>
	/// A camera of the space with a perspective.
	/// </summary>
	public class PerspectiveCameraNode : ProjectionCameraNode
	{
		double _fieldOfView;

		PerspectiveCameraNode()
		{
		}

		/// <param name="fieldOfView">The vertical angle of the view in degrees.</param>
		public PerspectiveCameraNode(Vector3 position, Vector3 lookDirection, Vector3 upDirection, double fieldOfView, double nearPlaneDistance, double farPlaneDistance)
			: base(position, lookDirection, upDirection, nearPlaneDistance, farPlaneDistance)
		{
			_fieldOfView = fieldOfView;
		}

		/// <summary>
		/// The vertical angle of the view in degrees.
		/// </summary>
		public double FieldOfView
		{
			get => _fieldOfView;
			set => SetValue(nameof(FieldOfView), value != _fieldOfView, value, ref _fieldOfView);
		}

		protected override double DoZoom(double halfViewHeight, double halfDepth, double aspectRatio)
		{
			double halfAngle = System.Math.PI * _fieldOfView / 360.0;
			return halfViewHeight / System.Math.Tan(halfAngle) + halfDepth;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_fieldOfView, nameof(FieldOfView));
		}

		public new class Activator : ProjectionCameraNode.Activator
		{
			public override object CreateObject(IDeserializationData data) => new PerspectiveCameraNode();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				((PerspectiveCameraNode)item)._fieldOfView = data.GetPropertyValue(nameof(FieldOfView), 45.0);
			}
		}
	}

	/// <summary>
	/// A camera of the space without perspective: it shows a given width of the scene.
	/// </summary>
	public class OrthographicCameraNode : ProjectionCameraNode
	{
		double _width;

		OrthographicCameraNode()
		{
		}

		/// <param name="width">The width of the scene the view shows.</param>
		public OrthographicCameraNode(Vector3 position, Vector3 lookDirection, Vector3 upDirection, double width, double nearPlaneDistance, double farPlaneDistance)
			: base(position, lookDirection, upDirection, nearPlaneDistance, farPlaneDistance)
		{
			_width = width;
		}

		/// <summary>
		/// The width of the scene the view shows.
		/// </summary>
		public double Width
		{
			get => _width;
			set => SetValue(nameof(Width), value != _width, value, ref _width);
		}

		/// <summary>
		/// The size of the scene the view shows, for a view of width to height
		/// <paramref name="aspectRatio"/>.
		/// </summary>
		public Size2 GetViewportSize(double aspectRatio)
		{
			if (aspectRatio <= 0.0 || double.IsNaN(aspectRatio))
			{
				aspectRatio = 1.0;
			}
			return new Size2(_width, _width / aspectRatio);
		}

		protected override double DoZoom(double halfViewHeight, double halfDepth, double aspectRatio)
		{
			if (aspectRatio <= 0.0 || double.IsNaN(aspectRatio))
			{
				aspectRatio = 1.0;
			}
			Width = 2.0 * halfViewHeight * aspectRatio;
			// Without perspective the distance only keeps the box between the planes.
			return halfDepth + NearPlaneDistance + 1.0;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_width, nameof(Width));
		}

		public new class Activator : ProjectionCameraNode.Activator
		{
			public override object CreateObject(IDeserializationData data) => new OrthographicCameraNode();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				((OrthographicCameraNode)item)._width = data.GetPropertyValue(nameof(Width), 1.0);
			}
		}
	}
}
