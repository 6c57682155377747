using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.WorkingPlane;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// The node of the working plane: the geometry the cursor moves on when it is over no node.
	/// </summary>
	public class WorkingPlane<V> : GeometryNode<IWorkingPlaneGeometry<V>, V>
		where V : struct
	{
		public WorkingPlane()
		{
		}

		public WorkingPlane(IWorkingPlaneGeometry<V> geometry)
			: base(geometry)
		{
		}

		/// <summary>
		/// The point of the working plane under the ray from <paramref name="rayStart"/> along
		/// <paramref name="rayDirection"/> (in the space of the root), moved to the nearest snap
		/// point when <paramref name="snap"/> holds; false when the ray misses the plane.
		/// </summary>
		public bool Intersection(V rayStart, V rayDirection, bool snap, out V point)
		{
			point = default;
			var geometry = Geometry;
			if (geometry == null)
			{
				return false;
			}
			var inverse = InverseGlobalTransformation;
			inverse?.TransformLine(ref rayStart, ref rayDirection);
			if (!geometry.Intersection(rayStart, rayDirection, out point))
			{
				return false;
			}
			if (snap)
			{
				point = geometry.SnapPoint(point);
			}
			GlobalTransformation?.TransformPoint(ref point);
			return true;
		}

		/// <summary>
		/// The normal (the direction of a line) of the working plane in the space of the root.
		/// </summary>
		public V GlobalNormal
		{
			get
			{
				V normal = Geometry == null ? default : Geometry.Normal;
				GlobalTransformation?.TransformVector(ref normal);
				return normal;
			}
		}

		public new class Activator : GeometryNode<IWorkingPlaneGeometry<V>, V>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new WorkingPlane<V>();
		}
	}
}

namespace LorsaRa.Modelling.Scene.Nodes.D3
{
	/// <summary>
	/// The working plane of the space.
	/// </summary>
	public class WorkingPlane : WorkingPlane<Vector3>
	{
		WorkingPlane()
		{
		}

		public WorkingPlane(IWorkingPlaneGeometry<Vector3> geometry)
			: base(geometry)
		{
		}

		public new class Activator : WorkingPlane<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new WorkingPlane();
		}
	}
}
