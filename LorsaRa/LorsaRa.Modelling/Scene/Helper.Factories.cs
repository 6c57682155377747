using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// What the factories share: the handles, the plane the base of a node is drawn in and the
	/// working line of an extrusion.
	/// </summary>
	public static partial class Helper
	{
		#region Manipulation nodes

		/// <summary>
		/// True for a handle a factory put on a point of a node.
		/// </summary>
		public static bool IsFactoryManipulationNode<V>(this ISceneNode<V> node)
			where V : struct
		{
			return node != null && node.DP.Contains(SceneNodeFactory<V>.SceneNodeFactoryProperty);
		}

		/// <summary>
		/// Puts each handle onto its point (given in the space that
		/// <paramref name="globalTransformation"/> takes to the root); false when there are not as
		/// many handles as points.
		/// </summary>
		public static bool UpdateManipulationNodes<V>(ITransformation<V, double> globalTransformation, IList<ISceneNode<V>> manipulationNodes, IList<V> points)
			where V : struct
		{
			if (manipulationNodes.Count != points.Count)
			{
				return false;
			}
			for (int i = 0; i < points.Count; i++)
			{
				V point = points[i];
				globalTransformation?.TransformPoint(ref point);
				manipulationNodes[i].Transformation = Translation(point);
			}
			return true;
		}

		/// <summary>
		/// The translation by <paramref name="offset"/>.
		/// </summary>
		internal static ITransformation<V, double> Translation<V>(V offset)
		{
			switch (offset)
			{
				case Vector3 offset3:
					return (ITransformation<V, double>)(object)MatrixD3.Translation(offset3);
				case Vector2 offset2:
					return (ITransformation<V, double>)(object)MatrixD2.Translation(offset2.X1, offset2.X2);
				default:
					throw new System.NotSupportedException(typeof(V).Name);
			}
		}

		/// <summary>
		/// Makes the next add (in a state made of <paramref name="state"/> and the end) edit the
		/// edited node instead of making one.
		/// </summary>
		public static void SetStateMachineToAddPoint<V>(this SceneNodeFactory<V> factory, string state)
			where V : struct
		{
			factory.StartInAddPointState(state);
		}

		#endregion

		#region Base plane

		/// <summary>
		/// The rotation that takes the axis X2 to <paramref name="normal"/>: the base of a node
		/// lies in its X1, X3 plane.
		/// </summary>
		public static MatrixD3 CreateTransformationFromPlaneNormal(Vector3 normal)
		{
			if (normal.IsNaN() || normal.IsZero)
			{
				return MatrixD3.Identity;
			}
			return MatrixD3.RotationFromE2(normal.Normalized);
		}

		/// <summary>
		/// Takes the plane through <paramref name="first"/> with the normal of the surface under the
		/// cursor when the cursor lies in it (the base is drawn on that surface); otherwise keeps
		/// <paramref name="plane"/>. False when the plane is kept.
		/// </summary>
		public static bool TryGuessPlane(Vector3 first, Vector3 cursorPosition, Vector3 cursorNormal, ref LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane plane)
		{
			if (cursorNormal.IsNaN() || cursorNormal.IsZero)
			{
				return false;
			}
			Vector3 normal = cursorNormal.Normalized;
			if (System.Math.Abs((cursorPosition - first).DotProduct(normal)) > 1e-6)
			{
				return false;
			}
			if (plane != null && normal.VectorEqual(plane.Normal, 1e-9))
			{
				return false;
			}
			plane = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane(first, normal);
			return true;
		}

		/// <summary>
		/// The point of <paramref name="plane"/> (in the space the edited node is placed in) under
		/// the cursor.
		/// </summary>
		public static Vector3 ProjectCursorPositionToPlane(SceneNodeFactory<Vector3> factory, LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane plane)
		{
			factory.Observable.RayFromCursorToWorld(out Vector3 start, out Vector3 direction);
			factory.EditedNode?.Parent?.InverseGlobalTransformation?.TransformLine(ref start, ref direction);
			Vector3 point = Vector3.NaN;
			if (LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.IntersectionPoint(plane.Normal, plane.D, start, direction, LineTypes.Line, 1e-12, ref point))
			{
				return point;
			}
			return plane.ProjectPointOnPlane(factory.CursorPositionRelativeToCreatedNode());
		}

		/// <summary>
		/// The width (along X1) and the depth (along X3) of the rectangle from
		/// <paramref name="first"/> to <paramref name="second"/> in the axes of
		/// <paramref name="transformation"/>; the values typed into <paramref name="editorData"/>
		/// win. <paramref name="size"/> is the vector between the points in those axes and
		/// <paramref name="localFirst"/> the first point.
		/// </summary>
		public static Vector2 GetSizeWidthDepth(EditorData<Vector3> editorData, MatrixD3 transformation, Vector3 first, Vector3 second, out Vector3 size, out Vector3 localFirst)
		{
			var inverse = transformation.Inverse;
			localFirst = inverse.TransformPoint(first);
			size = inverse.TransformPoint(second) - localFirst;
			double width = System.Math.Abs(size.X1);
			double depth = System.Math.Abs(size.X3);
			if (editorData.IsWidthFixed)
			{
				width = editorData.Width;
			}
			if (editorData.IsDepthFixed)
			{
				depth = editorData.Depth;
			}
			return new Vector2(width, depth);
		}

		#endregion

		#region Extrusion

		/// <summary>
		/// Lets the cursor move along the line from <paramref name="pointFrom"/> along
		/// <paramref name="direction"/> (in the space the edited node is placed in) while the
		/// height is taken: the working plane becomes that line until
		/// <see cref="RemoveHeightExtrusionWorkingPlane"/>.
		/// </summary>
		public static void PrepareHeightExtrusionWorkingPlane(this SceneNodeFactory<Vector3> factory, Vector3 pointFrom, Vector3 direction)
		{
			var observable = factory.Observable;
			if (observable == null)
			{
				return;
			}
			RemoveHeightExtrusionWorkingPlane(factory);
			var workingPlane = new Nodes.D3.WorkingPlane(new LorsaRa.Modelling.WorkingPlane.D3.Line(pointFrom, direction, LineTypes.Line))
			{
				Transformation = factory.EditedNode?.Parent?.GlobalTransformation,
				Material = observable.WorkingPlane?.Material,
			};
			factory.ReplacedWorkingPlane = observable.WorkingPlane;
			factory.HasReplacedWorkingPlane = true;
			observable.WorkingPlane = workingPlane;
		}

		/// <summary>
		/// Gives the working plane that <see cref="PrepareHeightExtrusionWorkingPlane"/> replaced
		/// back.
		/// </summary>
		public static void RemoveHeightExtrusionWorkingPlane(this SceneNodeFactory<Vector3> factory)
		{
			if (!factory.HasReplacedWorkingPlane)
			{
				return;
			}
			factory.HasReplacedWorkingPlane = false;
			if (factory.Observable != null)
			{
				factory.Observable.WorkingPlane = factory.ReplacedWorkingPlane;
			}
			factory.ReplacedWorkingPlane = null;
		}

		#endregion
	}
}
