using System.Collections.Generic;
using System.IO;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.IO.WWCAD;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace LorsaRa.Modelling.IO
{
	/// <summary>
	/// Brings the drawings of PDF files (plans printed to PDF) into scenes.
	/// </summary>
	public interface IPDFDrawingService
	{
		/// <summary>
		/// The number of pages of the PDF file <paramref name="path"/>.
		/// </summary>
		int GetPageCount(string path);

		/// <summary>
		/// The width and height of the page <paramref name="pageIndex"/> (from 0) in meters, as
		/// printed.
		/// </summary>
		Vector2 GetPageSize(string path, int pageIndex);

		/// <summary>
		/// The lines and curves of the page <paramref name="pageIndex"/> (from 0) as a scene node
		/// lying on the ground, scaled so that the page is <paramref name="contentWidth"/> meters
		/// wide.
		/// </summary>
		ISceneNode<Vector3> ImportPDFDrawing(string path, int pageIndex, double contentWidth);
	}

	/// <summary>
	/// Reads the vector drawings of PDF files: the stroked and filled paths of a page become
	/// polylines (curves divided into lines).
	/// </summary>
	public class PDFDrawingService : IPDFDrawingService
	{
		/// <summary>
		/// A PDF point is 1/72 of an inch.
		/// </summary>
		public const double MetersPerPoint = 0.0254 / 72.0;

		const int CurveSegments = 8;

		public int GetPageCount(string path)
		{
			using (var document = PdfDocument.Open(path))
			{
				return document.NumberOfPages;
			}
		}

		public Vector2 GetPageSize(string path, int pageIndex)
		{
			using (var document = PdfDocument.Open(path))
			{
				var page = document.GetPage(pageIndex + 1);
				return new Vector2(page.Width * MetersPerPoint, page.Height * MetersPerPoint);
			}
		}

		public ISceneNode<Vector3> ImportPDFDrawing(string path, int pageIndex, double contentWidth)
		{
			using (var document = PdfDocument.Open(path))
			{
				var page = document.GetPage(pageIndex + 1);
				double scale = contentWidth > 0 && page.Width > 0 ? contentWidth / page.Width : MetersPerPoint;
				var points = new List<Vector3>();
				var polylines = new List<IndexPolyline>();
				var polyline = new List<int>();

				void Add(PdfPoint point)
				{
					var p = new Vector3(point.X * scale, point.Y * scale, 0.0);
					if (polyline.Count > 0 && points[polyline[polyline.Count - 1]].VectorEqual(p, 1e-9))
					{
						return;
					}
					polyline.Add(points.Count);
					points.Add(p);
				}

				void Flush(bool closed)
				{
					if (polyline.Count > 1)
					{
						if (closed)
						{
							polyline.Add(polyline[0]);
						}
						polylines.Add(new IndexPolyline(polyline));
					}
					polyline = new List<int>();
				}

				foreach (var pdfPath in page.Paths)
				{
					if (pdfPath.IsClipping)
					{
						continue;
					}
					foreach (var subpath in pdfPath)
					{
						foreach (var command in subpath.Commands)
						{
							switch (command)
							{
								case PdfSubpath.Move move:
									Flush(false);
									Add(move.Location);
									break;
								case PdfSubpath.Line line:
									if (polyline.Count == 0)
									{
										Add(line.From);
									}
									Add(line.To);
									break;
								case PdfSubpath.BezierCurve curve:
									foreach (var part in curve.ToLines(CurveSegments))
									{
										if (polyline.Count == 0)
										{
											Add(part.From);
										}
										Add(part.To);
									}
									break;
								case PdfSubpath.Close:
									Flush(true);
									break;
							}
						}
						Flush(false);
					}
				}

				var drawing = new SceneNode<Vector3>();
				if (polylines.Count > 0)
				{
					var material = new CurveMaterial<Vector3>(1.0, new ColorBrush(new ColorSRGB(0, 0, 0)));
					drawing.Children.Add(new PolylineMesh(points, polylines).Node3D(material));
				}
				drawing.Transform(Dxf.ImportMatrix);
				drawing.Name = Path.GetFileNameWithoutExtension(path);
				drawing.Tag = path;
				return drawing;
			}
		}
	}
}
