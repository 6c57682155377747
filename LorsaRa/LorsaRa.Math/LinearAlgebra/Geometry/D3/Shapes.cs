using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3.CornerShape;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// What the planar shapes made in the X1-X2 plane (normal E3) share.
	/// </summary>
	internal static class FlatShapes
	{
		public static Vector3 Normal(ITransformation<Vector3, double> transformation)
		{
			if (transformation == null)
			{
				return Vector3.E3;
			}
			Vector3 n = transformation.TransformVector(Vector3.E1).CrossProduct(transformation.TransformVector(Vector3.E2));
			return n.IsZero ? Vector3.NaN : n.Normalized;
		}

		public static Vector3[] Transformed(Vector3[] outline, ITransformation<Vector3, double> transformation)
		{
			transformation?.TransformPoints(outline);
			return outline;
		}

		public static void Mesh(Vector3[] outline, ITransformation<Vector3, double> transformation, IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			Transformed(outline, transformation);
			if (mesh is ISurface<Vector3>)
			{
				Helper.MeshPlanarPolygon(outline, Normal(transformation), null, mesh, parameters?.SurfaceMesher?.MaxPartSize ?? double.PositiveInfinity, parameters?.RequiredSurfaceChannels);
			}
			else
			{
				mesh.AddCurvePart(outline, true, parameters?.RequiredCurveChannels);
			}
		}

		public static IEnumerable<ICurve<Vector3>> Border(Vector3[] corners)
		{
			return PolylineBase<Vector3>.CreateTupleSegments(corners, true).Select(s => (ICurve<Vector3>)new Line(s.Point1, s.Point2));
		}

		/// <summary>
		/// The transformation turning the shape to face the other way in place: half a turn about
		/// the X1 axis through its middle.
		/// </summary>
		public static ITransformation<Vector3, double> Flip(Vector3 localMiddle)
		{
			return MatrixD3.Rotation(Vector3.E1, System.Math.PI, localMiddle);
		}
	}

	/// <summary>
	/// A rectangle in the X1-X2 plane facing E3, placed by its transformation.
	/// </summary>
	public class Rectangle : Rectangle<Vector3>, IExtrudable, IGeometryWithBorder<ICurve<Vector3>, Vector3>, IMeshable<ICurveMeshParameters<Vector3>, Vector3>
	{
		public Rectangle(Size2 size, OriginLocation originLocation = OriginLocation.Center, GeometryWithBorderModes mode = GeometryWithBorderModes.Solid)
			: base(size, originLocation, mode)
		{
		}

		public Rectangle(double width, double height, OriginLocation originLocation = OriginLocation.Center)
			: this(new Size2(width, height), originLocation)
		{
		}

		/// <summary>
		/// A square of the side <paramref name="size"/>.
		/// </summary>
		public Rectangle(double size)
			: this(new Size2(size, size))
		{
		}

		public override string Name => nameof(Rectangle);

		public Vector3 PlaneNormal => FlatShapes.Normal(Transformation);

		public double PlaneD => Plane.DistanceFromOrigin(Middle, PlaneNormal);

		public Plane Plane => new Plane(Middle, PlaneNormal);

		public double Area => System.Math.Abs(Helper.PolygonArea(TransformedCorners, PlaneNormal));

		public bool IsValidSurface => HasArea;

		public IEnumerable<ICurve<Vector3>> Border => FlatShapes.Border(TransformedCorners);

		public void Flip()
		{
			Transformation = FlatShapes.Flip(NonTransformMiddle).AppendIfNotNull(Transformation);
		}

		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			if (HasArea)
			{
				FlatShapes.Mesh(Corners, Transformation, mesh, parameters);
			}
		}

		public void Mesh(IMesh<Vector3> mesh, ICurveMeshParameters<Vector3> parameters)
		{
			mesh.AddCurvePart(TransformedCorners, true, parameters?.RequiredCurveChannels);
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			return new PolygonsIntersectable(new[] { Corners }, Total(transformation), false);
		}

		public new class Activator : FlatShapeActivator
		{
			public override object CreateObject(IDeserializationData data) => new Rectangle(Size2.Zero);
		}
	}

	/// <summary>
	/// An ellipse in the X1-X2 plane facing E3, placed by its transformation.
	/// </summary>
	public class Ellipse : Ellipse<Vector3>, IExtrudable, IGeometryWithBorder<ICurve<Vector3>, Vector3>, IMeshable<ICurveMeshParameters<Vector3>, Vector3>
	{
		public Ellipse(Size2 size, OriginLocation originLocation = OriginLocation.Center, GeometryWithBorderModes mode = GeometryWithBorderModes.Solid)
			: base(size, originLocation, mode)
		{
		}

		/// <summary>
		/// A circle of the diameter <paramref name="diameter"/>.
		/// </summary>
		public Ellipse(double diameter)
			: this(new Size2(diameter, diameter))
		{
		}

		public Ellipse(double width, double height)
			: this(new Size2(width, height))
		{
		}

		/// <summary>
		/// A circle of the diameter, shown as <paramref name="mode"/> and placed by
		/// <paramref name="transformation"/>.
		/// </summary>
		public Ellipse(double diameter, GeometryWithBorderModes mode, ITransformation<Vector3, double> transformation)
			: this(new Size2(diameter, diameter), OriginLocation.Center, mode)
		{
			Transformation = transformation;
		}

		public override string Name => nameof(Ellipse);

		public Vector3 PlaneNormal => FlatShapes.Normal(Transformation);

		public double PlaneD => Plane.DistanceFromOrigin(Middle, PlaneNormal);

		public Plane Plane => new Plane(Middle, PlaneNormal);

		/// <summary>
		/// The area of the ellipse (π a b), scaled by the transformation.
		/// </summary>
		public double Area
		{
			get
			{
				double scale = Transformation == null ? 1 : Transformation.TransformVector(Vector3.E1).CrossProduct(Transformation.TransformVector(Vector3.E2)).Norm;
				return System.Math.PI * HalfSize.Width * HalfSize.Height * scale;
			}
		}

		public bool IsValidSurface => HasArea;

		public IEnumerable<ICurve<Vector3>> Border => FlatShapes.Border(FlatShapes.Transformed(LocalOutline(36), Transformation));

		public void Flip()
		{
			Transformation = FlatShapes.Flip(NonTransformMiddle).AppendIfNotNull(Transformation);
		}

		/// <summary>
		/// The outline with <paramref name="segments"/> corners, transformed.
		/// </summary>
		public Vector3[] Outline(int segments) => FlatShapes.Transformed(LocalOutline(segments), Transformation);

		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			if (HasArea)
			{
				FlatShapes.Mesh(LocalOutline(SegmentsCount(parameters?.CurveMesher)), Transformation, mesh, parameters);
			}
		}

		public void Mesh(IMesh<Vector3> mesh, ICurveMeshParameters<Vector3> parameters)
		{
			mesh.AddCurvePart(Outline(SegmentsCount(parameters?.CurveMesher)), true, parameters?.RequiredCurveChannels);
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			return new PolygonsIntersectable(new[] { LocalOutline(72) }, Total(transformation), false);
		}

		public new class Activator : FlatShapeActivator
		{
			public override object CreateObject(IDeserializationData data) => new Ellipse(Size2.Zero);
		}
	}

	/// <summary>
	/// A triangle.
	/// </summary>
	public class Triangle : Polygon
	{
		public Triangle(Vector3 point1, Vector3 point2, Vector3 point3)
			: base(new[] { point1, point2, point3 })
		{
		}

		public override string Name => nameof(Triangle);

		public new class Activator : PolylineActivator
		{
			public override object CreateObject(IDeserializationData data)
			{
				INotifyChangedList<Vector3> points = ReadPoints(data);
				return points.Count == 3 ? new Triangle(points[0], points[1], points[2]) : new Triangle(Vector3.Zero, Vector3.Zero, Vector3.Zero);
			}
		}
	}
}

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3.CornerShape
{
	/// <summary>
	/// The corner of a rectangle where a part is cut away.
	/// </summary>
	public enum Corner
	{
		TopLeft,
		TopRight,
		BottomRight,
		BottomLeft,
		/// <summary>The top left corner, as <see cref="TopLeft"/>.</summary>
		LeftTop,
	}
}
