/*
 * Checks the math library's transformations against hand-worked results. It covers the direction
 * of rotations, the order in which Append and Prepend compose, the inverse and determinant,
 * rotations from one direction to another, splitting a matrix into Euler angles and scale, and
 * basic vector products. Each fact builds a transformation, applies it to a few points or vectors
 * and compares the result through Near.
 */
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;
using Xunit;

namespace BuildingDesign.Tests.Math
{
	public class TransformationTests
	{
		/// <summary>
		/// A tolerance is needed because sine and cosine of PI/2 leave residues near 6e-17 where
		/// exact zeros are expected.
		/// </summary>
		private static void Near(Vector3 expected, Vector3 actual)
		{
			Assert.True(expected.VectorEqual(actual, 1e-9), $"expected {expected}, got {actual}");
		}

		[Fact]
		public void RotationIsRightHandedAndCadAxesRoundTrip()
		{
			// A quarter turn about E3 that takes E1 to E2 is counterclockwise when seen from the
			// tip of the axis, and the quaternion must agree with the matrix.
			Near(Vector3.E2, MatrixD3.Rotation(Vector3.E3, System.Math.PI / 2).TransformVector(Vector3.E1));
			Near(new Vector3(0, 1, 0), new Quaternion(Vector3.E3, System.Math.PI / 2) * Vector3.E1);
			// The model's point (1, 2, 3) shows in CAD axes as (1, -3, 2), the reverse of Helper.ConvertPositionFromCAD.
			Near(new Vector3(1, -3, 2), MatrixD3.Rotation(Vector3.E1, System.Math.PI / 2).TransformPoint(new Vector3(1, 2, 3)));
			// Flat text: the glyph's up (X2) becomes north (-X3).
			Near(Vector3.E3Negated, MatrixD3.XZToXY.TransformVector(Vector3.E2));
		}

		[Fact]
		public void AppendAppliesTheArgumentAfterAndPrependBefore()
		{
			var rotation = MatrixD3.Rotation(Vector3.E2, System.Math.PI / 2);
			var translation = MatrixD3.Translation(1, 0, 0);
			var p = new Vector3(1, 0, 0);

			// Rotate (1,0,0) about E2 to (0,0,-1), then move by E1.
			Near(new Vector3(1, 0, -1), (rotation * translation).TransformPoint(p));
			ITransformation<Vector3, double> t = rotation;
			// Append puts the translation after the rotation: (0,0,-1) + (1,0,0) gives (1,0,-1).
			Near(new Vector3(1, 0, -1), t.Append(translation).TransformPoint(p));
			// Prepend moves first, giving (2,0,0), and then rotates that point to (0,0,-2).
			Near(new Vector3(0, 0, -2), t.Prepend(translation).TransformPoint(p));

			var m = rotation;
			// Append called on the matrix variable changes m itself, so m now gives the same
			// result as the interface call above.
			m.Append(translation);
			Near(new Vector3(1, 0, -1), m.TransformPoint(p));
			Assert.Equal(rotation, (MatrixD3)t);
			// A null argument leaves the translation acting alone.
			Near(translation.TransformPoint(p), translation.AppendIfNotNull<Vector3>(null).TransformPoint(p));
		}

		[Fact]
		public void InverseUndoesTheTransformation()
		{
			var m = MatrixD3.Scaling(new Vector3(2, 3, 4)) * MatrixD3.Rotation(new Vector3(1, 2, 3), 0.7, new Vector3(5, -1, 2)) * MatrixD3.Translation(3, 4, 5);
			var p = new Vector3(0.3, -7, 11);
			Near(p, m.Inverse.TransformPoint(m.TransformPoint(p)));
			// The rotation and the translation each have determinant 1, so only the scale remains:
			// 2·3·4 = 24.
			Assert.Equal(24.0, m.Determinant, 9);
		}

		[Fact]
		public void RotationFromDirectionToDirection()
		{
			var from = new Vector3(1, 2, -0.5).Normalized;
			var to = new Vector3(-3, 0.2, 1).Normalized;
			Near(to, MatrixD3.Rotation(from, to, Vector3.Zero).TransformVector(from));
			// Opposite directions have no unique turning axis, so this case is checked on its own.
			Near(Vector3.E2Negated, MatrixD3.Rotation(Vector3.E2, Vector3.E2Negated, Vector3.Zero).TransformVector(Vector3.E2));
			Near(to, MatrixD3.RotationFromE2(to).TransformVector(Vector3.E2));
		}

		[Fact]
		public void DecompositionGivesTheSameTransformationBack()
		{
			var matrix = MatrixD3.Scaling(new Vector3(2, 1, 0.5));
			matrix.Rotate(Quaternion.FromEulers(0.3, -0.4, 1.2));
			matrix.Translate(new Vector3(7, 8, 9));

			var parts = matrix.ToTransformationD3();
			// The second and third arguments of FromEulers come back as AngleX3 and AngleX2
			// respectively.
			Assert.Equal(0.3, parts.AngleX1, 9);
			Assert.Equal(1.2, parts.AngleX2, 9);
			Assert.Equal(-0.4, parts.AngleX3, 9);
			Near(new Vector3(2, 1, 0.5), parts.Scale);
			var p = new Vector3(1, -2, 3);
			Near(matrix.TransformPoint(p), parts.TransformPoint(p));
			Assert.True(default(TransformationD3).IsIdentity);
		}

		[Fact]
		public void VectorProducts()
		{
			Near(Vector3.E3, Vector3.E1.CrossProduct(Vector3.E2));
			Assert.Equal(System.Math.PI / 2, new Vector3(2, 0, 0).Angle(new Vector3(0, 0, -5)), 12);
			Assert.Equal(System.Math.PI, Vector3.E1.AngleNormalized(Vector3.E1Negated), 12);
			Assert.Equal(5.0, new Vector3(3, 0, 4).Norm, 12);
			Assert.Equal(0.0, new Vector3(1, -2, 0.5).Perpendicular.DotProduct(new Vector3(1, -2, 0.5)), 12);
			// The direction is the second point minus the first: (0,2,3) − (1,0,3) = (-1,2,0).
			Near(new Vector3(-1, 2, 0), new PointTuple<Vector3>(new Vector3(1, 0, 3), new Vector3(0, 2, 3)).Direction);
		}
	}
}
