using System;
using System.Collections.Generic;
using LorsaRa.Math.GeometricAlgebra;

namespace LorsaRa.Math.LinearAlgebra
{
	/// <summary>
	/// A transformation given by its parts as the user edits them: first a scale, then a rotation by
	/// the angles AngleX1, AngleX3, AngleX2 (radians, about E1, then E3, then E2, as
	/// <see cref="Quaternion.FromEulers"/>), then an offset. <see cref="Helper.ToTransformationD3"/>
	/// splits any affine transformation into these parts.
	/// </summary>
	[Serializable]
	public struct TransformationD3 : ITransformation<Vector3, double>
	{
		// The scale is kept as its difference from one, so that the default value is the identity.
		private Vector3 _scaleMinusOne;

		public TransformationD3(Vector3 offset, double angleX1, double angleX2, double angleX3, Vector3 scale)
		{
			Offset = offset;
			AngleX1 = angleX1;
			AngleX2 = angleX2;
			AngleX3 = angleX3;
			_scaleMinusOne = scale - Vector3.One;
		}

		public Vector3 Offset { get; set; }

		public double AngleX1 { get; set; }

		public double AngleX2 { get; set; }

		public double AngleX3 { get; set; }

		public Vector3 Scale
		{
			get { return _scaleMinusOne + Vector3.One; }
			set { _scaleMinusOne = value - Vector3.One; }
		}

		public Quaternion Rotation
		{
			get { return Quaternion.FromEulers(AngleX1, AngleX3, AngleX2); }
		}

		/// <summary>
		/// The matrix of scale, rotation and offset.
		/// </summary>
		public MatrixD3 Matrix
		{
			get
			{
				var m = MatrixD3.Scaling(Scale);
				m.Rotate(Rotation);
				m.Translate(Offset);
				return m;
			}
		}

		public bool IsIdentity
		{
			get { return Matrix.IsIdentity; }
		}

		public ITransformation<Vector3, double> Inverse
		{
			get { return Matrix.Inverse; }
		}

		public object Clone()
		{
			return this;
		}

		public ITransformation<Vector3, double> Append(ITransformation<Vector3, double> transformation)
		{
			return Matrix * Helper.ToMatrixD3(transformation);
		}

		public ITransformation<Vector3, double> Prepend(ITransformation<Vector3, double> transformation)
		{
			return Helper.ToMatrixD3(transformation) * Matrix;
		}

		public Vector3 TransformPoint(Vector3 point)
		{
			return Matrix.TransformPoint(point);
		}

		public void TransformPoint(ref Vector3 point)
		{
			point = Matrix.TransformPoint(point);
		}

		public Vector3 TransformVector(Vector3 vector)
		{
			return Matrix.TransformVector(vector);
		}

		public void TransformVector(ref Vector3 vector)
		{
			vector = Matrix.TransformVector(vector);
		}

		public void TransformLine(ref Vector3 position, ref Vector3 direction)
		{
			Matrix.TransformLine(ref position, ref direction);
		}

		public void TransformPoints(IList<Vector3> points)
		{
			Matrix.TransformPoints(points);
		}

		public override string ToString()
		{
			return Matrix.ToString();
		}
	}
}
