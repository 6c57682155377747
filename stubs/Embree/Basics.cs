// Stand-in for the Embree ray tracing kernel (its .NET wrapper): the small value types, flags and
// handles that the radiosity passes to it. The real work is in Scene.cs.
using System;

namespace Embree
{
	/// <summary>A point or direction in single precision.</summary>
	public struct Vector
	{
		public float X;
		public float Y;
		public float Z;

		public Vector(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}

	/// <summary>An affine transformation (3 × 4, row-major: rotation/scale and translation in the last column).</summary>
	public struct Matrix
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;

		public static Matrix Identity
		{
			get
			{
				return new Matrix { M11 = 1, M22 = 1, M33 = 1 };
			}
		}

		internal void TransformPoint(float x, float y, float z, out float rx, out float ry, out float rz)
		{
			rx = M11 * x + M12 * y + M13 * z + M14;
			ry = M21 * x + M22 * y + M23 * z + M24;
			rz = M31 * x + M32 * y + M33 * z + M34;
		}
	}

	/// <summary>A ray: origin and direction (the direction need not be unit; distances are in its lengths).</summary>
	public struct Ray
	{
		public Vector Origin;
		public Vector Direction;

		public Ray(Vector origin, Vector direction)
		{
			Origin = origin;
			Direction = direction;
		}
	}

	/// <summary>
	/// The nearest hit of a ray. On a miss the ids are <see cref="uint.MaxValue"/> and tfar stays the
	/// far end that was asked for.
	/// </summary>
	public struct Hit
	{
		public float tfar;
		public uint geomID;
		public uint primID;
		public uint instID;
	}

	/// <summary>Build hints for a scene. This kernel builds the same hierarchy for every choice.</summary>
	[Flags]
	public enum SceneFlags
	{
		Static = 0,
		Dynamic = 1,
		Compact = 256,
		Coherent = 512,
		Incoherent = 1024,
		HighQuality = 2048,
		Robust = 65536,
	}

	/// <summary>The ray packet widths a scene is asked to answer. Every width is answered here.</summary>
	[Flags]
	public enum TraversalFlags
	{
		Packet1 = 1,
		Packet4 = 2,
		Packet8 = 4,
		Packet16 = 8,
	}

	/// <summary>The kernel's device: the owner of scenes and meshes.</summary>
	public class Device : IDisposable
	{
		public Device(bool verbose)
		{
		}

		/// <summary>
		/// Throws the error that the last call left pending. Every call of this kernel reports its
		/// error by an exception at once, so none is ever pending.
		/// </summary>
		public void CheckLastError()
		{
		}

		public void Dispose()
		{
		}
	}

	/// <summary>A triangle mesh: index triples into xyz position triples.</summary>
	public class TriangleMesh : IDisposable
	{
		public TriangleMesh(Device device, int[] indices, float[] positions)
		{
			if (indices == null)
				throw new ArgumentNullException(nameof(indices));
			if (positions == null)
				throw new ArgumentNullException(nameof(positions));
			if (indices.Length % 3 != 0 || positions.Length % 3 != 0)
				throw new ArgumentException("Indices and positions come in triples.");
			foreach (int index in indices)
			{
				if (index < 0 || index >= positions.Length / 3)
					throw new ArgumentOutOfRangeException(nameof(indices), index, "An index points past the positions.");
			}
			Indices = indices;
			Positions = positions;
		}

		internal int[] Indices { get; private set; }

		internal float[] Positions { get; private set; }

		public void Dispose()
		{
		}
	}

	/// <summary>An instance of a mesh in a scene, placed by a transformation.</summary>
	public class SceneNode
	{
		public SceneNode(Device device, SceneFlags sceneFlags, TraversalFlags traversalFlags, TriangleMesh geometry, Matrix transformation)
		{
			Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
			Transformation = transformation;
		}

		public TriangleMesh Geometry { get; private set; }

		internal Matrix Transformation { get; private set; }
	}
}

namespace Embree.RTC
{
	/// <summary>Per-thread set-up of ray queries. The queries of this kernel need none.</summary>
	public static class RayInterop
	{
		public static void Init()
		{
		}
	}
}
