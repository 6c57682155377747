using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.IO.WWCAD;
using WW.Cad.Model;
using WW.Cad.Model.Entities;

namespace BuildingDesign.CAD
{
	/// <summary>
	/// Units, scales and coordinates between the model and CAD drawings. The drawing's Z axis is up,
	/// the model's X2: a drawing point (x, y, z) is the model point (x, z, -y) times the length of a
	/// drawing unit.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The scale of exported tables and texts: the drawing length of a unit of the paper (a
		/// millimetre), in paper units; 100 draws at 1:100.
		/// </summary>
		public static readonly DynamicProperty<double> CadExportRatioProperty = DynamicProperty.Register<double>("CadExportRatio", 100.0);

		/// <summary>
		/// The length in metres of one drawing unit.
		/// </summary>
		public static double UnitRatio(CADUnits units) => Dwg.UnitConversionRatio((DrawingUnits)units);

		/// <summary>
		/// The drawing units whose length in metres is <paramref name="ratio"/>; unspecified when
		/// no unit has that length.
		/// </summary>
		public static DrawingUnits CADUnitFromRatio2(double ratio)
		{
			return Enum.GetValues<DrawingUnits>().FirstOrDefault(u => u != DrawingUnits.Unspecified
				&& System.Math.Abs(Dwg.UnitConversionRatio(u) - ratio) <= 1e-9 * ratio);
		}

		/// <summary>
		/// The drawing units of one paper millimetre at the scale 1 : <paramref name="ratio"/>.
		/// </summary>
		public static double GetDwgScaleForRatio(ICADInterop interop, double ratio) => ratio * 0.001 / interop.DimensionScale;

		/// <summary>
		/// The placement of the user coordinate system, given by its origin and axes in drawing
		/// coordinates, in model axes and metres.
		/// </summary>
		public static MatrixD3 CreateUCSTransformation(double[] origin, double[] xDir, double[] yDir, double dimensionScale)
		{
			Vector3 x = ToModel(xDir, 0, 1.0);
			Vector3 y = ToModel(yDir, 0, 1.0);
			Vector3 o = ToModel(origin, 0, dimensionScale);
			// The drawing's axes X, Y, Z are the model's E1, -E3, E2.
			Vector3 z = x.CrossProduct(y);
			return new MatrixD3(
				x.X1, x.X2, x.X3, 0,
				z.X1, z.X2, z.X3, 0,
				-y.X1, -y.X2, -y.X3, 0,
				o.X1, o.X2, o.X3, 1);
		}

		/// <summary>
		/// Adds the model points of drawing coordinates given as x, y, z triples.
		/// </summary>
		public static void AddPointsToList(IList<Vector3> points, double[] coordinates, double dimensionScale)
		{
			for (int i = 0; i + 2 < coordinates.Length; i += 3)
			{
				points.Add(ToModel(coordinates, i, dimensionScale));
			}
		}

		/// <summary>
		/// Adds the model points of a lightweight polyline: x, y pairs at the elevation.
		/// </summary>
		public static void AddLWPolyPointsToList(IList<Vector3> points, double[] coordinates, double elevation, double dimensionScale)
		{
			for (int i = 0; i + 1 < coordinates.Length; i += 2)
			{
				points.Add(ToModel(new[] { coordinates[i], coordinates[i + 1], elevation }, 0, dimensionScale));
			}
		}

		/// <summary>
		/// The drawing coordinates of a model point; <paramref name="inUCS"/> takes the point in the
		/// user coordinate system.
		/// </summary>
		public static double[] CreateCADPoint(this ICADInterop interop, Vector3 point, bool inUCS)
		{
			if (inUCS)
			{
				point = interop.UCSTransformation.TransformPoint(point);
			}
			return interop.CreateCADPoints(new[] { point });
		}

		/// <summary>
		/// The layer that the program draws the items of <paramref name="name"/> on.
		/// </summary>
		public static string GetBuildingDesignLayerName(string name) => "BuildingDesign_" + name;

		/// <summary>
		/// The colour as the true colour of a drawing entity.
		/// </summary>
		public static EntityColor ConvertColorToEntityColor(this IColor color)
		{
			ColorSRGB c = ColorHelper.ToScRGB(color).ColorSRGB;
			return EntityColor.CreateFromRgb(c.R, c.G, c.B);
		}

		/// <summary>
		/// The model point of a drawing point given as x, y, z.
		/// </summary>
		public static Vector3 GetVectorFromCadCoordinates(double[] coordinates, double dimensionScale)
		{
			return ToModel(coordinates, 0, dimensionScale);
		}

		static Vector3 ToModel(double[] coordinates, int index, double scale)
		{
			return new Vector3(coordinates[index] * scale, coordinates[index + 2] * scale, -coordinates[index + 1] * scale);
		}
	}
}
