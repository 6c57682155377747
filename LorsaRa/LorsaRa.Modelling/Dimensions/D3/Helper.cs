using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Dimensions.D3
{
	/// <summary>
	/// The dimensions of shapes of the space: each shape is measured in its own coordinates
	/// (about its middle) and the dimensions are taken into the scene by the transformation given.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The width (along X1), height (along X2) and depth (along X3) of a box of half size
		/// <paramref name="halfSize"/>, along its lower front and right edges.
		/// </summary>
		public static DimensionDataGroup<Vector3> CuboidDimensionsData(Size3 halfSize, Func<double, string> format, ITransformation<Vector3, double> transformation, object tag = null, bool addWidth = true, bool addHeight = true, bool addDepth = true)
		{
			double w = halfSize.Width, h = halfSize.Height, d = halfSize.Depth;
			var group = new DimensionDataGroup<Vector3> { Tag = tag };
			if (addWidth)
			{
				group.Add(Dimension(new Vector3(-w, -h, d), new Vector3(w, -h, d), Vector3.E3, format(2.0 * w), tag));
			}
			if (addHeight)
			{
				group.Add(Dimension(new Vector3(w, -h, d), new Vector3(w, h, d), Vector3.E1, format(2.0 * h), tag));
			}
			if (addDepth)
			{
				group.Add(Dimension(new Vector3(w, -h, -d), new Vector3(w, -h, d), Vector3.E1, format(2.0 * d), tag));
			}
			group.Transform(transformation);
			return group;
		}

		/// <summary>
		/// The width, height and depth of a box whose half size is given as a vector.
		/// </summary>
		public static DimensionDataGroup<Vector3> CuboidDimensionsData(Vector3 halfSize, Func<double, string> format, ITransformation<Vector3, double> transformation)
		{
			return CuboidDimensionsData(new Size3(halfSize.X1, halfSize.X2, halfSize.X3), format, transformation);
		}

		/// <summary>
		/// The width (along X1) and height (along X2) of a rectangle of the X1-X2 plane.
		/// </summary>
		public static DimensionDataGroup<Vector3> RectangleDimensionsData(Size2 halfSize, Func<double, string> format, ITransformation<Vector3, double> transformation, object tag = null)
		{
			double w = halfSize.Width, h = halfSize.Height;
			var group = new DimensionDataGroup<Vector3> { Tag = tag };
			group.Add(Dimension(new Vector3(-w, -h, 0.0), new Vector3(w, -h, 0.0), Vector3.E2Negated, format(2.0 * w), tag));
			group.Add(Dimension(new Vector3(w, -h, 0.0), new Vector3(w, h, 0.0), Vector3.E1, format(2.0 * h), tag));
			group.Transform(transformation);
			return group;
		}

		/// <summary>
		/// The diameter of a circle of the X1-X2 plane about the origin; <paramref name="formatDiameter"/>
		/// tells the text of the diameter.
		/// </summary>
		public static DimensionDataGroup<Vector3> CircleDimensionsData(double radius, Func<double, string> formatDiameter, ITransformation<Vector3, double> transformation, object tag = null)
		{
			var group = new DimensionDataGroup<Vector3> { Tag = tag };
			group.Add(Dimension(new Vector3(-radius, 0.0, 0.0), new Vector3(radius, 0.0, 0.0), Vector3.E2, formatDiameter(2.0 * radius), tag));
			group.Transform(transformation);
			return group;
		}

		/// <summary>
		/// The height (along X2) of a cylinder about the X2 axis and the diameter of its base, or
		/// its width and depth when the base is not a circle.
		/// </summary>
		public static DimensionDataGroup<Vector3> CylinderDimensionsData(Size3 halfSize, Func<double, string> format, Func<double, string> formatDiameter, ITransformation<Vector3, double> transformation)
		{
			double w = halfSize.Width, h = halfSize.Height, d = halfSize.Depth;
			var group = new DimensionDataGroup<Vector3>();
			group.Add(Dimension(new Vector3(w, -h, 0.0), new Vector3(w, h, 0.0), Vector3.E1, format(2.0 * h), null));
			if (System.Math.Abs(w - d) <= 1e-9 * (1.0 + w))
			{
				group.Add(Dimension(new Vector3(-w, h, 0.0), new Vector3(w, h, 0.0), Vector3.E2, formatDiameter(2.0 * w), null));
			}
			else
			{
				group.Add(Dimension(new Vector3(-w, h, 0.0), new Vector3(w, h, 0.0), Vector3.E2, format(2.0 * w), null));
				group.Add(Dimension(new Vector3(0.0, h, -d), new Vector3(0.0, h, d), Vector3.E2, format(2.0 * d), null));
			}
			group.Transform(transformation);
			return group;
		}

		/// <summary>
		/// The length of each edge of the closed polygon <paramref name="points"/> lying in the
		/// plane of normal <paramref name="planeNormal"/>, moved out of the polygon.
		/// </summary>
		public static DimensionDataGroup<Vector3> PolygonDimensionsData(IEnumerable<Vector3> points, Vector3 planeNormal, Func<double, string> format, ITransformation<Vector3, double> transformation, object tag = null)
		{
			Vector3[] corners = points.ToArray();
			var group = new DimensionDataGroup<Vector3> { Tag = tag };
			// The edges run counterclockwise about the normal when the sum of the cross products of
			// the corners points along it; the outside of an edge is then on its right.
			Vector3 orientation = Vector3.Zero;
			for (int i = 0; i < corners.Length; i++)
			{
				orientation += corners[i].CrossProduct(corners[(i + 1) % corners.Length]);
			}
			double side = orientation.DotProduct(planeNormal) < 0.0 ? -1.0 : 1.0;
			for (int i = 0; i < corners.Length; i++)
			{
				Vector3 a = corners[i], b = corners[(i + 1) % corners.Length];
				Vector3 edge = b - a;
				if (edge.IsZero)
				{
					continue;
				}
				Vector3 outside = edge.CrossProduct(planeNormal) * side;
				group.Add(Dimension(a, b, outside.IsZero ? outside : outside.Normalized, format(edge.Norm), tag));
			}
			group.Transform(transformation);
			return group;
		}

		static Dimension2Data<Vector3> Dimension(Vector3 pointA, Vector3 pointB, Vector3 outgoingDirection, string value, object tag)
		{
			var dimension = new Dimension2Data<Vector3> { Value = value, Tag = tag };
			dimension.Positions.Add(new Dimension2Position<Vector3>(pointA, pointB, outgoingDirection));
			return dimension;
		}
	}
}
