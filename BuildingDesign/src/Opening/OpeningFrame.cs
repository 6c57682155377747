/*
 * Describes an opening frame as a grid of parts. Rows and Columns give each part's height and
 * width, either as a fixed length in metres or as a relative weight, and a row-major
 * FrameThickness array holds one thickness per cell. GenerateParts lays that grid over an opening
 * outline and clips each cell to the outline, emitting one polygon per resulting piece together
 * with its cell's thickness. A null Rows or Columns counts as a single part for indexing and
 * thickness sizing, but it makes GenerateParts produce nothing and IsNoFrame report true. Changes
 * are raised as property notifications, and Serialize writes the same names that the nested
 * Activator reads back through the five-argument constructor.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Contexts;
using LorsaRa.Common.Events;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using BuildingDesign.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using Polygon = LorsaRa.Math.LinearAlgebra.Geometry.D2.Polygon;

namespace BuildingDesign.Opening
{
	public class OpeningFrame: NotifyPropertyChangeSimple, ISerializable
	{
		/// <summary>
		/// Shared instance with null rows and columns, so IsNoFrame is true for it and its
		/// thickness array has a single entry.
		/// </summary>
		public static OpeningFrame NoFrame = new OpeningFrame(Resources.NoOpeningFrame, null, null);

		/// <summary>
		/// Row-major with one entry per cell, at index row * column count + column, where a null
		/// Rows or Columns counts as one. For 2 rows and 3 columns, cell (1, 2) is entry 5.
		/// </summary>
		private FrameThickness[] _frameThickness;
		private double _frameDepth;
		private string _name;

		/// <summary>
		/// Fills every cell with the same thickness. The array size is derived from Rows and
		/// Columns, so they must be assigned before GenerateFrameThickness runs.
		/// </summary>
		public OpeningFrame(string name, FramePartData[] rows, FramePartData[] columns, double frameDepth = 0.1, double frameThickness = 0.1)
		{
			_name = name;
			Rows = rows;
			Columns = columns;
			_frameDepth = frameDepth;
			GenerateFrameThickness(frameThickness);
		}

		/// <summary>
		/// A supplied thickness array is kept as is and its length is not checked against the grid.
		/// A null array yields cells of zero thickness.
		/// </summary>
		public OpeningFrame(string name, FramePartData[] rows, FramePartData[] columns, double frameDepth, FrameThickness[] frameThickness)
		{
			_name = name;
			Rows = rows;
			Columns = columns;
			_frameDepth = frameDepth;
			_frameThickness = frameThickness;
			if (_frameThickness == null)
				GenerateFrameThickness(0);
		}

		public string Name
		{
			get => _name;
			set => SetValue(nameof(Name), _name != value, value, ref _name);
		}

		public FramePartData[] Columns { get; private set; }

		public FramePartData[] Rows { get; private set; }

		public FrameThickness[] FrameThickness
		{
			get => _frameThickness;
			private set => SetValue(nameof(FrameThickness), _frameThickness != value, value, ref _frameThickness);
		}

		public double FrameDepth
		{
			get => _frameDepth;
			set => SetValue(nameof(FrameDepth), _frameDepth != value, value, ref _frameDepth);
		}

		/// <summary>
		/// Replaces one cell's thickness and returns early when the value is equal. The array is
		/// copied and reassigned through the property so the reference comparison handed to
		/// SetValue sees a new array; editing the existing array in place would leave that check
		/// false.
		/// </summary>
		public void SetFrameThickness(FrameThickness frameThickness, int row, int column)
		{
			Validate(row, column);
			int index = row * GetCount(Columns) + column;
			if (_frameThickness[index].Equals(frameThickness))
				return;

			var data = _frameThickness.ToArray();
			data[index] = frameThickness;
			FrameThickness = data;
		}

		/// <summary>
		/// Replaces the grid and its thicknesses together. The thickness count must equal
		/// GetCount(rows) * GetCount(columns), e.g. 6 for 2 rows and 3 columns, or 1 when both are
		/// null. Old copies are taken before assignment so each notification carries the previous
		/// contents. The thickness field is set directly, so its notification is raised here by
		/// hand.
		/// </summary>
		public void Set(FramePartData[] rows, FramePartData[] columns, FrameThickness[] frameThickness)
		{
			ValidationHelper.ValidateNonNullArgument(frameThickness, nameof(frameThickness));

			int rowCount = GetCount(rows);
			int columnCount = GetCount(columns);
			ValidationHelper.ValidateArgument(frameThickness.Length, rowCount * columnCount, ComparisonOperators.Equal, "frameThickness.Length");

			var oldRows = Rows?.ToArray();
			var oldColumns = Columns?.ToArray();
			var oldFrameThickness = FrameThickness?.ToArray();

			Rows = rows;
			Columns = columns;
			_frameThickness = frameThickness;

			OnPropertyChanged(nameof(Rows), rows, oldRows);
			OnPropertyChanged(nameof(Columns), columns, oldColumns);
			OnPropertyChanged(nameof(FrameThickness), frameThickness, oldFrameThickness);
		}

		/// <summary>
		/// Splits the outline given by points into frame-part polygons, reading only X and Y.
		/// Results are appended to parts and thickeness in step, one thickness per polygon, and
		/// neither list is cleared first. Nothing is added for a no-frame or when no bounding box
		/// can be formed.
		/// </summary>
		public void GenerateParts(Vector3[] points, List<Vector3[]> parts, List<FrameThickness> thickeness)
		{
			if (Rows == null || Columns == null)
				return;

			var bb = BoundingBox.FromPoints(points);
			if (bb == null)
				return;

			var meshOptimizationParameters = new SurfaceMeshOptimizationParameters(true, true, new LorsaRa.Math.Geometry.Tolerances(0.001, 0.000001, 0), true);
			// Outline projected to the XY plane. Its intersectable form is used below to test
			// which clipped pieces lie inside it.
			var polygon = new Polygon(points.Select(p => p.X12).ToArray());
			var intersectable = polygon.CreateIntersectable();
			var mesh = polygon.ToPolygons(Project.Helper.SurfaceMeshParametes2D);

			var minCorner = bb.MinCorner;
			var maxCorner = bb.MaxCorner;
			double xDim = maxCorner.X1 - minCorner.X1;
			double yDim = maxCorner.X2 - minCorner.X2;

			// Cells are laid out from the top-left corner of the bounding box: columns run left to
			// right from min X, and rows run downward from max Y.
			double x0 = minCorner.X1;
			double y0 = maxCorner.X2;
			var intersectionContext = new MeshIntersectionContext<Vector2>(new DelaunayTriangulation());
			var parameters = Project.Helper.SimpleSurfaceMeshParametes2D;
			var vertices = new List<Vector2>();
			for (int row = 0; row < Rows.Length; row++)
			{
				// Row height within the box height. For example, a box 1.2 high with two relative
				// rows of 0.5 gives 0.6 per row, so row 0 spans y 1.2 to 0.6.
				double ySize = ComputePartSize(Rows, yDim, row);
				// x restarts at the left edge for each row.
				x0 = minCorner.X1;
				for (int column = 0; column < Columns.Length; column++)
				{
					double xSize = ComputePartSize(Columns, xDim, column);

					// Cell rectangle, with corners in the order bottom-left, top-left, top-right,
					// bottom-right.
					var framePartMesh = new Polygon(new Vector3[]
					{
						new Vector3(x0, y0 - ySize, 0),
						new Vector3(x0, y0, 0),
						new Vector3(x0 + xSize, y0, 0),
						new Vector3(x0 + xSize, y0 - ySize, 0),
					}.Select(p => p.X12).ToArray()).ToPolygons(parameters);

					intersectionContext.Clear();
					// The outline mesh is rebuilt for each cell, so every intersection starts from
					// a newly built mesh rather than one used for a previous cell.
					mesh = polygon.ToPolygons(Project.Helper.SimpleSurfaceMeshParametes2D);
					LorsaRa.Math.LinearAlgebra.Geometry.D2.Helper.IntersectPolygonPolygon(framePartMesh, mesh, intersectionContext, 0.000001);

					// Walks backwards so RemoveChild(i) does not shift the indexes still to be
					// visited. A piece is kept only when the average of its vertices lies inside
					// the outline within 1e-6.
					for (int i = framePartMesh.ChildrenIndexes.Count - 1; i >= 0; i--)
					{
						vertices.Clear();
						framePartMesh.ChildrenIndexes[i].GetValues(framePartMesh.Points, vertices);
						Vector2 center = LorsaRa.Math.LinearAlgebra.Helper.Average(vertices);
						if (!intersectable.SurfaceContains(center, 0.000001))
							framePartMesh.RemoveChild(i);
					}

					// A cell lying wholly outside the outline contributes nothing, but x still
					// advances by its width below.
					if (framePartMesh.ChildrenCount > 0)
					{
						framePartMesh.Optimize(meshOptimizationParameters);
						framePartMesh.RemoveColinearEdges();

						// Each remaining piece becomes one part at z = 0, paired with the
						// thickness of the cell it came from.
						for (int i = 0; i < framePartMesh.ChildrenCount; i++)
						{
							vertices.Clear();
							framePartMesh.ChildrenIndexes[i].GetValues(framePartMesh.Points, vertices);
							parts.Add(vertices.Select(p => new Vector3(p, 0)).ToArray());
							thickeness.Add(GetFrameThickness(row, column));
						}
					}

					x0 += xSize;
				}

				y0 -= ySize;
			}
		}

		/// <summary>
		/// Two-line text giving width from the column entry, then height from the row entry. Both
		/// arrays are read directly, so they must be non-null here.
		/// </summary>
		public string GetFramePartDescription(int row, int column)
		{
			Validate(row, column);
			return $"{LorsaRa.Common.Properties.Resources.Width}: {GetDescription(Columns, column)}\n{LorsaRa.Common.Properties.Resources.Height}: {GetDescription(Rows, row)}";
		}

		/// <summary>
		/// Property names match those read by Activator.CreateObject. Thickness is written from the
		/// field under the FrameThickness name.
		/// </summary>
		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType(Name, nameof(Name));
			data.AddValueType(FrameDepth, nameof(FrameDepth));
			data.AddArray(Columns, nameof(Columns));
			data.AddArray(Rows, nameof(Rows));
			data.AddArray(_frameThickness, nameof(FrameThickness));
		}

		/// <summary>
		/// Uses the same row-major index as SetFrameThickness but computes it from Columns.Length,
		/// so Columns must be non-null.
		/// </summary>
		public FrameThickness GetFrameThickness(int row, int column)
		{
			Validate(row, column);
			return _frameThickness[row * Columns.Length + column];
		}

		/// <summary>
		/// Null rows or columns; GenerateParts yields nothing for such a frame.
		/// </summary>
		public bool IsNoFrame() => Rows == null || Columns == null;

		/// <summary>
		/// True only for exactly one row and one column, e.g. SingleFrame(). A no-frame is not
		/// single.
		/// </summary>
		public bool IsSingleFrame()
		{
			if (Rows == null || Columns == null)
				return false;

			if (Rows.Length != 1 || Columns.Length != 1)
				return false;

			return true;
		}

		/// <summary>
		/// Preset list whose names read as rows x columns, with fixed metre parts shown and * for
		/// the relative parts that share what remains. The first preset has null rows and columns,
		/// like NoFrame. Relative values are weights divided by their sum, so a 1 alone and a pair
		/// of 0.5 and 0.5 both take all the space left after fixed parts.
		/// </summary>
		public static NotifyChangeList<OpeningFrame> CreateDefaultOptions()
		{
			var options = new List<OpeningFrame>();

			options.Add(new OpeningFrame(LorsaRa.Common.Properties.Resources.Default, null, null));
			options.Add(new OpeningFrame(Resources.SingleFrame, new FramePartData[] { FramePartData.Whole }, new FramePartData[] { FramePartData.Whole }));
			options.Add(new OpeningFrame("1 x 2", new FramePartData[] { FramePartData.Whole }, new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Relative),
				new FramePartData(0.5, ValueType.Relative)
			}));
			options.Add(new OpeningFrame("1 x 2 (0.5 m, *)", new FramePartData[] { FramePartData.Whole }, new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Absolute),
				new FramePartData(1, ValueType.Relative),
			}));
			options.Add(new OpeningFrame("1 x 3", new FramePartData[] { FramePartData.Whole }, new FramePartData[]
			{
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative)
			}));
			options.Add(new OpeningFrame("1 x 3 (0.5 m, *, *)", new FramePartData[] { FramePartData.Whole }, new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Absolute),
				new FramePartData(0.5, ValueType.Relative),
				new FramePartData(0.5, ValueType.Relative),
			}));
			options.Add(new OpeningFrame("2 x 1", new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Relative),
				new FramePartData(0.5, ValueType.Relative)
			}, new FramePartData[] { FramePartData.Whole }));
			options.Add(new OpeningFrame("2 (0.5 m, *) x 1", new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Absolute),
				new FramePartData(1, ValueType.Relative)
			}, new FramePartData[] { FramePartData.Whole }));
			options.Add(new OpeningFrame("3 x 1", new FramePartData[]
			{
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative)
			}, new FramePartData[] { FramePartData.Whole }));
			options.Add(new OpeningFrame("3 (0.5 m, *, *) x 1", new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Absolute),
				new FramePartData(0.5, ValueType.Relative),
				new FramePartData(0.5, ValueType.Relative),
			}, new FramePartData[] { FramePartData.Whole }));
			options.Add(new OpeningFrame("2 x 2", new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Relative),
				new FramePartData(0.5, ValueType.Relative)
			}, new FramePartData[]
			{
				new FramePartData(0.5, ValueType.Relative),
				new FramePartData(0.5, ValueType.Relative)
			}));
			options.Add(new OpeningFrame("3 x 3", new FramePartData[]
			{
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative)
			},
			new FramePartData[]
			{
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative),
				new FramePartData(1.0 / 3.0, ValueType.Relative)
			}));

			return new NotifyChangeList<OpeningFrame>(options, true);
		}

		/// <summary>
		/// A null division counts as one part, matching how thickness arrays are sized and indexes
		/// validated.
		/// </summary>
		public static int GetCount(FramePartData[] rows)
		{
			if (rows != null)
				return rows.Length;

			return 1;
		}

		public static OpeningFrame SingleFrame() => new OpeningFrame(Resources.SingleFrame, new FramePartData[] { FramePartData.Whole }, new FramePartData[] { FramePartData.Whole });

		/// <summary>
		/// Name is compared exactly and depth within 1e-6. For FrameThickness, Rows and Columns in
		/// turn, if either side is null the result is decided there: true only when both are null,
		/// and the later arrays are not compared.
		/// </summary>
		public static bool ValueEquals(OpeningFrame x, OpeningFrame y)
		{
			if (x.Name != y.Name)
				return false;

			if (!DoubleHelper.Equal(x._frameDepth, y._frameDepth, 0.000001))
				return false;

			if (x.FrameThickness != null && y.FrameThickness != null)
			{
				if (!LorsaRa.Common.Collections.Helper.AreEqual(x._frameThickness, y._frameThickness, null, true))
					return false;
			}
			else
				return x.FrameThickness == null && y.FrameThickness == null;

			if (x.Rows != null && y.Rows != null)
			{
				if (!LorsaRa.Common.Collections.Helper.AreEqual(x.Rows, y.Rows, null, true))
					return false;
			}
			else
				return x.Rows == null && y.Rows == null;

			if (x.Columns != null && y.Columns != null)
			{
				if (!LorsaRa.Common.Collections.Helper.AreEqual(x.Columns, y.Columns, null, true))
					return false;
			}
			else
				return x.Columns == null && y.Columns == null;

			return true;
		}

		/// <summary>
		/// Fixed parts return their own value, and a lone relative part takes the whole dimension.
		/// Otherwise relative parts split what the fixed parts leave in proportion to their
		/// weights. Width 2.0 with (0.5 m fixed, 1 relative) gives 0.5 and (2.0 - 0.5) * 1 / 1 =
		/// 1.5; width 1.5 with (0.5 m, 0.5, 0.5) gives 0.5 each.
		/// </summary>
		private static double ComputePartSize(FramePartData[] data, double totalDimension, int index)
		{
			var part = data[index];
			if (part.ValueType == ValueType.Absolute)
				return part.Value;
			else
			{
				if (data.Length == 1)
					return totalDimension;
				else
				{
					double abs = data.Where(c => c.ValueType == ValueType.Absolute).Sum(c => c.Value);
					double rel = data.Where(c => c.ValueType == ValueType.Relative).Sum(c => c.Value);
					totalDimension -= abs;
					return totalDimension * part.Value / rel;
				}
			}
		}

		/// <summary>
		/// Fixed parts are converted from metres to the length unit in application settings and
		/// printed with its configured number of decimals, e.g. format F2, followed by the unit
		/// shortcut. Relative parts print their share of the relative weights as a percentage with
		/// one decimal. The suffix says whether that share excludes fixed parts.
		/// </summary>
		private static string GetDescription(FramePartData[] data, int index)
		{
			var part = data[index];
			if (part.ValueType == ValueType.Absolute)
			{
				var quality = ApplicationSettings.Instance.GetValue<IQuality<double>>(BuildingDesign.Helper.LenghtQualityProperty);
				int decimalNumbers = ApplicationSettings.Instance.GetValue<int>(BuildingDesign.Helper.LenghtDecimalNumbersProperty);

				var value = LorsaRa.Common.Qualities.Helper.Convert(part.Value, LorsaRa.Common.Qualities.SI.Base.Meter, quality);
				string format = "F" + decimalNumbers.ToString();
				return value.ToString(format) + " " + quality.Shortcut;
			}
			else
			{
				double abs = data.Where(c => c.ValueType == ValueType.Absolute).Sum(c => c.Value);
				double rel = data.Where(c => c.ValueType == ValueType.Relative).Sum(c => c.Value);
				double ratio = part.Value / rel;
				if (abs > 0)
					return $"{LorsaRa.Common.Helper.FormatWithRounding(ratio * 100, "F1", null)} % {Resources.OfWholeDimensionWithoutFixedPart}";
				else
					return $"{LorsaRa.Common.Helper.FormatWithRounding(ratio * 100, "F1", null)} % {Resources.OfWholeDimension}";
			}
		}

		/// <summary>
		/// Null Rows or Columns count as one, so a no-frame still gets one thickness entry.
		/// </summary>
		private void GenerateFrameThickness(double frameThickness)
		{
			int rows = Rows == null ? 1 : Rows.Length;
			int columns = Columns == null ? 1 : Columns.Length;
			_frameThickness = new FrameThickness[rows * columns];
			for (int r = 0; r < rows; r++)
				for (int c = 0; c < columns; c++)
					_frameThickness[r * columns + c] = new FrameThickness(frameThickness);
		}

		/// <summary>
		/// Bounds come from GetCount, so when Rows or Columns is null only index 0 passes.
		/// </summary>
		private void Validate(int row, int column)
		{
			if (row < 0 || row >= GetCount(Rows))
				throw new ArgumentOutOfRangeException(nameof(row));
			if (column < 0 || column >= GetCount(Columns))
				throw new ArgumentOutOfRangeException(nameof(column));
		}

		/// <summary>
		/// Builds the frame in one step through the five-argument constructor from the values
		/// Serialize wrote. CanFillProperties is false, and FillProperties throws
		/// NotSupportedException.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				string name = data.GetPropertyValue<string>(nameof(Name));
				var rows = data.GetPropertyValue<FramePartData[]>(nameof(Rows));
				var columns = data.GetPropertyValue<FramePartData[]>(nameof(Columns));
				double frameDepth = data.GetPropertyValue<double>(nameof(FrameDepth));
				var frameThickness = data.GetPropertyValue<FrameThickness[]>(nameof(FrameThickness));
				return new OpeningFrame(name, rows, columns, frameDepth, frameThickness);
			}

			public void FillProperties(IDeserializationData data, object item) => throw new NotSupportedException();
		}
	}
}
