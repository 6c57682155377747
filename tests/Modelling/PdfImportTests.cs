/*
 * Builds a one-page PDF with PdfPig's document builder, writes it to a temporary file, and imports
 * it with PDFDrawingService. The fact checks the page count, the page size in metres, and that the
 * drawn lines arrive as one polyline mesh lying flat and scaled to the requested width.
 */
using System.IO;
using System.Linq;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.IO;
using LorsaRa.Modelling.Scene.Nodes;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Tests.Modelling
{
	public class PdfImportTests
	{
		[Fact]
		public void PageLinesBecomeAPolylineMeshScaledToTheWidth()
		{
			var builder = new PdfDocumentBuilder();
			var page = builder.AddPage(200, 100);
			// The rectangle spans x = 20 to 120 points and the line is at x = 150, so at 1 cm per
			// point the mesh runs from 0.2 m to 1.5 m.
			page.DrawRectangle(new PdfPoint(20, 10), 100, 50, 1);
			page.DrawLine(new PdfPoint(150, 10), new PdfPoint(150, 90), 1);
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
			try
			{
				File.WriteAllBytes(path, builder.Build());
				var service = new PDFDrawingService();

				Assert.Equal(1, service.GetPageCount(path));
				Assert.Equal(200 * PDFDrawingService.MetersPerPoint, service.GetPageSize(path, 0).X1, 9);
				// The page, 200 points wide, is brought in 2 m wide: a point is 1 cm.
				var drawing = service.ImportPDFDrawing(path, 0, 2.0);
				var node = Assert.Single(drawing.Children.OfType<IGeometryNode<Vector3>>());
				var mesh = Assert.IsType<PolylineMesh>(node.Geometry);
				// The rectangle and the separate line make two mesh children.
				Assert.Equal(2, mesh.ChildrenCount);
				var box = node.GlobalBoundingBox;
				Assert.Equal(0.2, box.MinCorner.X1, 6);
				Assert.Equal(1.5, box.MaxCorner.X1, 6);
				// The page lies on the ground.
				Assert.Equal(0.0, box.Size.X2, 6);
			}
			finally
			{
				// The file is deleted in finally so it is removed even when an assertion fails.
				File.Delete(path);
			}
		}
	}
}
