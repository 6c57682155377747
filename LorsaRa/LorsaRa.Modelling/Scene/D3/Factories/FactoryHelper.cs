using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Factories;

namespace LorsaRa.Modelling.Scene.D3.Factories
{
	/// <summary>
	/// The frames the factories of the space place their nodes with.
	/// </summary>
	internal static class FactoryHelper
	{
		/// <summary>
		/// The transformation taking E1, E2, E3 to the axes given and the origin to
		/// <paramref name="origin"/>.
		/// </summary>
		public static MatrixD3 Frame(Vector3 x1, Vector3 x2, Vector3 x3, Vector3 origin)
		{
			return new MatrixD3(
				x1.X1, x1.X2, x1.X3, 0,
				x2.X1, x2.X2, x2.X3, 0,
				x3.X1, x3.X2, x3.X3, 0,
				origin.X1, origin.X2, origin.X3, 1);
		}

		/// <summary>
		/// The unit normal of the surface under the cursor in the space the edited node is placed
		/// in; the normal of the working plane when the cursor is on no surface.
		/// </summary>
		public static Vector3 PlaneNormal(SceneNodeFactory<Vector3> factory)
		{
			Vector3 normal = factory.CursorNormalRelativeToCreatedNode();
			if (normal.IsNaN() || normal.IsZero)
			{
				normal = factory.Observable?.WorkingPlane?.GlobalNormal ?? Vector3.E2;
				factory.EditedNode?.Parent?.InverseGlobalTransformation?.TransformVector(ref normal);
			}
			return normal.IsNaN() || normal.IsZero ? Vector3.E2 : normal.Normalized;
		}

		/// <summary>
		/// Two unit axes in the plane with the normal <paramref name="normal"/>.
		/// </summary>
		public static void PlaneAxes(Vector3 normal, out Vector3 u, out Vector3 v)
		{
			LorsaRa.Modelling.WorkingPlane.D3.Plane.Axes(normal, out u, out v);
		}

		/// <summary>
		/// <paramref name="value"/> replaced by the typed value, with the sign of the mouse.
		/// </summary>
		public static double Typed(double value, bool isFixed, double typed)
		{
			return isFixed ? (value < 0 ? -System.Math.Abs(typed) : System.Math.Abs(typed)) : value;
		}
	}
}
