/*
 * Builds a barrel-vault roof whose arched profile spans one side of a rectangular base and is
 * extruded along the other. Mesh finds the base rectangle, traces two half-arc outlines (one at
 * each gable end), joins matching outline points into quads and closes each end with one polygon.
 * Arcs are clipped at the height left below MaxHeight. The nested Activator and Serialize use the
 * same "RoofHeight" and "SwapArcDirection" keys, so a saved roof restores both values.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace BuildingDesign.Roof
{
	public class CylinderRoof : Roof
	{
		public class Activator : Roof.Activator
		{
			public override object CreateObject(IDeserializationData data)
			{
				return new CylinderRoof(data.GetPropertyValue("RoofHeight", 0.0));
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				(item as CylinderRoof)._swapArcDirection = data.GetPropertyValue("SwapArcDirection", defaultValue: false);
			}
		}

		public static readonly IProperty RoofHeightProperty;

		public static readonly IProperty SwapArcDirectionProperty;

		private double _roofHeight;

		private bool _swapArcDirection;

		static CylinderRoof()
		{
			// Registers the height as a meter quantity, adjusted in 0.25 steps and checked against
			// the greater-than-zero rule, which matches the constructor's check.
			RoofHeightProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CylinderRoof>("RoofHeight", true, false, new ResourceValue<string>("Height"), null);
			LorsaRa.Common.Metadata.Quality[RoofHeightProperty.Metadata] = SI.Base.Meter;
			LorsaRa.Common.Metadata.StepChange[RoofHeightProperty.Metadata] = 0.25;
			LorsaRa.Common.WPF.Metadata.ValidationRule[RoofHeightProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			SwapArcDirectionProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<CylinderRoof>("SwapArcDirection", true, false, new ResourceValue<string>("SwapCylinderRoofArcDirection"), null);
		}

		public CylinderRoof(double roofHeight)
		{
			ValidationHelper.ValidateArgument(roofHeight, 0.0, ComparisonOperators.Greater, "roofHeight");
			_roofHeight = roofHeight;
		}

		public double RoofHeight
		{
			get
			{
				return _roofHeight;
			}
			set
			{
				SetValue("RoofHeight", _roofHeight != value, value, ref _roofHeight, true);
			}
		}

		public bool SwapArcDirection
		{
			get
			{
				return _swapArcDirection;
			}
			set
			{
				SetValue("SwapArcDirection", _swapArcDirection != value, value, ref _swapArcDirection, true);
			}
		}

		public IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				yield return RoofHeightProperty;
				yield return SwapArcDirectionProperty;
			}
		}

		public override bool Mesh(PolygonMesh mesh, ISceneNode<Vector3> baseNode, bool isCeiling, double heightOffset)
		{
			// Fails when the base is neither an extruded rectangle or polygon nor a cuboid.
			if (!GetBaseRectangleSize(Roof.BaseGeometry(baseNode), out var halfSize, out var middle))
			{
				return false;
			}
			double roofHeight = RoofHeight;
			// The vertical room between the top of the base and MaxHeight. Arc points above it are
			// dropped or clipped.
			double heightLimit = base.MaxHeight - middle.X2;
			if (heightLimit < 1E-12)
			{
				return false;
			}
			// count and count2 hold the same value: the index of the first point added here. Every
			// index below is offset from it, so earlier points in the mesh are untouched.
			int count = mesh.Points.Count;
			double value = ApplicationSettings.Instance.GetValue<double>(Helper.MeshStepProperty);
			int count2 = mesh.Points.Count;
			double quarterChordSquared = Math.Pow(halfSize.Height, 2.0) + Math.Pow(roofHeight, 2.0);
			// Splits each quarter arc into about sqrt(halfSize.Height² + roofHeight²) / meshStep
			// segments. Example: half height 3, roof height 4 and step 0.5 give 5 / 0.5 = 10
			// segments, so step = π/20. If the quotient truncates to 0, step becomes infinity and
			// each quarter loop runs only once.
			double step = Math.PI / (2.0 * (int)(Math.Sqrt(quarterChordSquared) / value));
			Vector3 offset;
			double roofWidth;
			// Swapping traces the arc across the other half size. The rotation below then turns
			// the result a quarter turn, so the arc spans the other side of the base.
			if (SwapArcDirection)
			{
				offset = new Vector3(halfSize.Height, 0.0, 0.0) + middle;
				roofWidth = halfSize.Width;
			}
			else
			{
				offset = new Vector3(halfSize.Width, 0.0, 0.0) + middle;
				roofWidth = halfSize.Height;
			}
			GenerateFirstQuarterPoints(mesh.Points, offset, roofWidth, roofHeight, heightLimit, step, out var breaked);
			GenerateSecondQuarterPoints(mesh.Points, offset, roofWidth, roofHeight, heightLimit, step, breaked);
			// Both gable outlines are built by the same calls with the same limits, so each holds
			// this many points. The quad loops rely on that to pair point i of one outline with
			// point i of the other.
			int outlinePointCount = mesh.Points.Count - count;
			int leftOutlineStart = mesh.Points.Count;
			if (SwapArcDirection)
			{
				offset = new Vector3(0.0 - halfSize.Height, 0.0, 0.0) + middle;
			}
			else
			{
				offset = new Vector3(0.0 - halfSize.Width, 0.0, 0.0) + middle;
			}
			GenerateFirstQuarterPoints(mesh.Points, offset, roofWidth, roofHeight, heightLimit, step, out breaked);
			GenerateSecondQuarterPoints(mesh.Points, offset, roofWidth, roofHeight, heightLimit, step, breaked);
			if (SwapArcDirection)
			{
				// Rotates every point added by this call by π/2 about the Y axis through the base
				// middle.
				MatrixD3 transformation = MatrixD3.Rotation(Vector3.E2, 1.5707963267948966, middle);
				LorsaRa.Math.LinearAlgebra.Helper.TransformPoints(mesh.Points, transformation, count, mesh.Points.Count - count);
			}
			if (isCeiling)
			{
				// Ceiling and roof faces use opposite vertex orders: the quads and both end
				// polygons are reversed between the two branches, so each faces its own side.
				for (int i = 0; i < outlinePointCount - 1; i++)
				{
					mesh.ChildrenIndexes.Add(new IndexPolygon(count2 + i, leftOutlineStart + i, leftOutlineStart + i + 1, count2 + i + 1));
				}
				mesh.ChildrenIndexes.Add(new IndexPolygon(Enumerable.Range(count2, leftOutlineStart - count2).ToArray()));
				mesh.ChildrenIndexes.Add(new IndexPolygon(Enumerable.Range(leftOutlineStart, mesh.Points.Count - leftOutlineStart).Reverse().ToArray()));
			}
			else
			{
				for (int j = 0; j < outlinePointCount - 1; j++)
				{
					mesh.ChildrenIndexes.Add(new IndexPolygon(count2 + j, count2 + j + 1, leftOutlineStart + j + 1, leftOutlineStart + j));
				}
				mesh.ChildrenIndexes.Add(new IndexPolygon(Enumerable.Range(count2, leftOutlineStart - count2).Reverse().ToArray()));
				mesh.ChildrenIndexes.Add(new IndexPolygon(Enumerable.Range(leftOutlineStart, mesh.Points.Count - leftOutlineStart).ToArray()));
			}
			// Run before the final transform, so degenerate parts left by clipping are removed
			// first.
			mesh.RemoveInvalidParts(0.0);
			Roof.TransformAndPrepareMesh(mesh, baseNode, isCeiling, new Vector3(0.0, heightOffset, 0.0));
			return true;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(RoofHeight, "RoofHeight");
			data.AddValueType(SwapArcDirection, "SwapArcDirection");
		}

		private static void GenerateFirstQuarterPoints(IList<Vector3> points, Vector3 offset, double roofWidth, double roofHeight, double heightLimit, double step, out bool breaked)
		{
			breaked = false;
			// Walks from angle 0 toward π/2. At the first point higher than heightLimit it stops
			// and sets breaked, which tells the second quarter to add the matching clip point.
			for (double angle = 0.0; angle < Math.PI / 2.0; angle += step)
			{
				double height = Ellipse<Vector3>.PositionX2(roofHeight, Math.Sin(angle));
				double v = Ellipse<Vector3>.PositionX1(roofWidth, Math.Cos(angle));
				if (height > heightLimit)
				{
					breaked = true;
					break;
				}
				points.Add(offset + new Vector3(0.0, height, v));
			}
			if (!breaked || !(heightLimit > 0.0) || !(heightLimit < double.PositiveInfinity))
			{
				return;
			}
			// asin(heightLimit / roofHeight) is the angle where the arc reaches the limit. For a
			// ratio above 1 it is NaN and no clip point is added.
			double clipAngle = Math.Asin(heightLimit / roofHeight);
			if (!double.IsNaN(clipAngle))
			{
				double v2 = Ellipse<Vector3>.PositionX1(roofWidth, Math.Cos(clipAngle));
				points.Add(offset + new Vector3(0.0, heightLimit, v2));
			}
		}

		private static void GenerateSecondQuarterPoints(IList<Vector3> points, Vector3 offset, double roofWidth, double roofHeight, double heightLimit, double step, bool breaked)
		{
			double clipAngle = 0.0;
			if (breaked && heightLimit > 0.0 && heightLimit < double.PositiveInfinity)
			{
				clipAngle = Math.Asin(heightLimit / roofHeight);
				if (!double.IsNaN(clipAngle))
				{
					// Mirrors the first quarter's clip point at π − clipAngle, so both sides of
					// the outline end at the same height.
					double v = Ellipse<Vector3>.PositionX1(roofWidth, Math.Cos(Math.PI - clipAngle));
					points.Add(offset + new Vector3(0.0, heightLimit, v));
				}
			}
			// The bound is slightly above π, so the last angle still counts when repeated
			// additions of step land just past π.
			for (double angle = Math.PI / 2.0; angle <= 3.141592653590793; angle += step)
			{
				double height = Ellipse<Vector3>.PositionX2(roofHeight, Math.Sin(angle));
				double v2 = Ellipse<Vector3>.PositionX1(roofWidth, Math.Cos(angle));
				// Skips, rather than stops at, points above the limit, because after clipping the
				// arc climbs back under the limit partway through this quarter.
				if (!(height > heightLimit))
				{
					points.Add(offset + new Vector3(0.0, height, v2));
				}
			}
		}

		private static bool GetBaseRectangleSize(IGeometry<Vector3> baseGeometry, out Size2 halfSize, out Vector3 middle)
		{
			if (baseGeometry is ExtrudedGeometryVector)
			{
				ExtrudedGeometryVector obj = baseGeometry as ExtrudedGeometryVector;
				Rectangle rectangle = obj.Top as Rectangle;
				if (rectangle == null && obj.Top is Polygon)
				{
					Polygon polygon = obj.Top as Polygon;
					// Turns a polygonal top into a rectangle using a 0.001 tolerance. If the
					// polygon is not rectangular, rectangle stays null and the method returns
					// false.
					rectangle = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.PolygonPointsToRectangle(polygon.Points, polygon.PlaneNormal, GeometryWithBorderModes.Closed, 0.001);
				}
				if (rectangle != null)
				{
					halfSize = rectangle.HalfSize;
					middle = rectangle.Middle;
					return true;
				}
			}
			else if (baseGeometry is Cuboid)
			{
				Cuboid cuboid = baseGeometry as Cuboid;
				// Takes the cuboid's width and depth as the footprint. Its middle is half the
				// width across, the full height up and half the depth back from the local origin,
				// then moved by the cuboid's transformation when one is set.
				halfSize = new Size2(cuboid.HalfSize.Width, cuboid.HalfSize.Depth);
				middle = new Vector3(halfSize.Width, cuboid.HalfSize.Height * 2.0, (0.0 - halfSize.Height) * 1.0);
				cuboid.Transformation?.TransformPoint(ref middle);
				return true;
			}
			// The NaN outputs only satisfy the out parameters. Mesh returns before using them.
			halfSize = Size2.NaN;
			middle = Vector3.NaN;
			return false;
		}

	}
}
