using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// Divides curves into segments of about <see cref="Step"/>.
	/// </summary>
	public class UniformParametricCurveMesher : IParametricCurveMesher
	{
		public UniformParametricCurveMesher(double step)
		{
			Step = step > 0 ? step : 1.0;
		}

		public double Step { get; }

		public int SegmentsCount(double length, double angle)
		{
			int count = (int)System.Math.Ceiling(length / Step - 1e-9);
			return angle == 0 ? System.Math.Max(1, count) : System.Math.Max(MeshParameters<Vector3>.MinMeshStep, count);
		}

		public override string ToString() => "Uniform curve " + Step;
	}

	/// <summary>
	/// Meshes surfaces into cells of about <see cref="UniformParametricSurfaceMesher{V}.Step"/>;
	/// with ForceSplit planar faces are split into such cells too.
	/// </summary>
	public class UniformParametricSurfaceMesher : UniformParametricSurfaceMesher<Vector3>
	{
		public UniformParametricSurfaceMesher(double step, bool forceSplit = false)
			: base(step, forceSplit)
		{
		}
	}

	/// <summary>
	/// A mesher that leaves surfaces whole and divides closed curves into a fixed number of
	/// segments (<see cref="MeshingMethod.FixedCount"/>) or into <see cref="MeshStep"/> of them
	/// (<see cref="MeshingMethod.NoSubdivision"/>).
	/// </summary>
	public class SimpleMesher : IParametricCurveMesher, IParametricSurfaceMesher<Vector3>
	{
		public SimpleMesher(MeshingMethod meshingMethod, int elementsCount, double meshStep)
		{
			MeshingMethod = meshingMethod;
			ElementsCount = System.Math.Max(MeshParameters<Vector3>.MinMeshStep, elementsCount);
			MeshStep = meshStep;
		}

		/// <summary>
		/// A mesher dividing closed curves into <paramref name="count"/> segments, with the step
		/// <paramref name="meshStep"/> for parametric surfaces.
		/// </summary>
		public static SimpleMesher FixedCount(int count, double meshStep) => new SimpleMesher(MeshingMethod.FixedCount, count, meshStep);

		public MeshingMethod MeshingMethod { get; }

		public int ElementsCount { get; }

		public double MeshStep { get; }

		public double MaxPartSize => double.PositiveInfinity;

		public int SegmentsCount(double length, double angle)
		{
			if (angle == 0)
			{
				return 1;
			}
			int count = MeshingMethod == MeshingMethod.NoSubdivision ? (int)MeshStep : ElementsCount;
			// A part of a closed curve gets its share of the segments.
			return System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(MeshParameters<Vector3>.MinMeshStep, count) * System.Math.Min(1.0, System.Math.Abs(angle) / (2 * System.Math.PI)) - 1e-9));
		}

		public void Mesh(IParametricSurface<Vector3> surface, IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			double step = MeshStep > 0 ? MeshStep : 1.0;
			ParametricSurfaceMesher.Mesh(surface, mesh, parameters, System.Math.Max(surface.UCount(step, false), 1), System.Math.Max(surface.VCount(step, false), 1));
		}

		/// <summary>
		/// Adds the polygon <paramref name="points"/>, moved by <paramref name="transformation"/>,
		/// with the channels <paramref name="channels"/>.
		/// </summary>
		public static void MeshPolygon(IList<Vector3> points, MatrixD3 transformation, IMesh<Vector3> mesh, ChannelSetDeclaration<Vector3> channels)
		{
			Vector3[] moved = points.ToArray();
			if (!transformation.IsIdentity)
			{
				transformation.TransformPoints(moved);
			}
			if (mesh is ISurface<Vector3>)
			{
				mesh.AddSurfacePart(moved, null, null, channels);
			}
			else
			{
				mesh.AddCurvePart(moved, true, channels);
			}
		}

		/// <summary>
		/// Adds the ellipse of the half axes, moved by <paramref name="transformation"/>, with
		/// <paramref name="segments"/> corners (a polygon, or the closed outline into a polyline
		/// mesh).
		/// </summary>
		public static void MeshEllipse(double halfWidth, double halfHeight, MatrixD3 transformation, IMesh<Vector3> mesh, ChannelSetDeclaration<Vector3> channels, int segments)
		{
			segments = System.Math.Max(MeshParameters<Vector3>.MinMeshStep, segments);
			var points = new Vector3[segments];
			for (int i = 0; i < segments; i++)
			{
				double a = 2 * System.Math.PI * i / segments;
				points[i] = new Vector3(halfWidth * System.Math.Cos(a), halfHeight * System.Math.Sin(a), 0);
			}
			MeshPolygon(points, transformation, mesh, channels);
		}

		public override string ToString() => "Simple " + MeshingMethod + " " + ElementsCount + " " + MeshStep;
	}
}

namespace LorsaRa.Math.LinearAlgebra.Geometry.D2
{
	/// <summary>
	/// The two-dimensional <see cref="D3.SimpleMesher"/>.
	/// </summary>
	public class SimpleMesher : IParametricCurveMesher, IParametricSurfaceMesher<Vector2>
	{
		readonly D3.SimpleMesher _mesher;

		SimpleMesher(D3.SimpleMesher mesher)
		{
			_mesher = mesher;
		}

		public static SimpleMesher FixedCount(int count, double meshStep) => new SimpleMesher(D3.SimpleMesher.FixedCount(count, meshStep));

		public MeshingMethod MeshingMethod => _mesher.MeshingMethod;

		public double MeshStep => _mesher.MeshStep;

		public double MaxPartSize => double.PositiveInfinity;

		public int SegmentsCount(double length, double angle) => _mesher.SegmentsCount(length, angle);

		public void Mesh(IParametricSurface<Vector2> surface, IMesh<Vector2> mesh, ISurfaceMeshParameters<Vector2> parameters)
		{
			double step = MeshStep > 0 ? MeshStep : 1.0;
			ParametricSurfaceMesher.Mesh(surface, mesh, parameters, System.Math.Max(surface.UCount(step, false), 1), System.Math.Max(surface.VCount(step, false), 1));
		}

		/// <summary>
		/// The number of segments of the arc of the ellipse from <paramref name="startAngle"/> to
		/// <paramref name="endAngle"/> so that none is longer than <paramref name="maxStep"/>.
		/// </summary>
		public static int ComputeEllipseSegmentsCount(double halfWidth, double halfHeight, double startAngle, double endAngle, double maxStep)
		{
			double a = System.Math.Abs(halfWidth), b = System.Math.Abs(halfHeight);
			double h = a + b == 0 ? 0 : (a - b) * (a - b) / ((a + b) * (a + b));
			double circumference = System.Math.PI * (a + b) * (1 + 3 * h / (10 + System.Math.Sqrt(4 - 3 * h)));
			double length = circumference * System.Math.Abs(endAngle - startAngle) / (2 * System.Math.PI);
			int count = maxStep > 0 ? (int)System.Math.Ceiling(length / maxStep - 1e-9) : 0;
			return System.Math.Max(MeshParameters<Vector2>.MinMeshStep, count);
		}

		public override string ToString() => "Simple 2D " + _mesher;
	}
}
