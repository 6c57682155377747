/*
 * Builds a small DXF drawing with the WW.Cad library, writes it to a temporary file and imports it
 * through Dwg.Read. The fact then checks the resulting layer nodes: millimetres become metres, a
 * disabled layer is hidden, text is placed, a block insert becomes a group, and every node has a
 * layer. A second fact checks the fixed matrix that turns drawing axes into model axes.
 */
using System.IO;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.IO.WWCAD;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using WW.Cad.IO;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;
using Xunit;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Tests.Modelling
{
	public class CadImportTests
	{
		[Fact]
		public void DrawingBecomesLayerNodesInMetres()
		{
			var model = new DxfModel();
			// Because the units are millimetres, every coordinate is divided by 1000, so the 2000
			// mm square ends at X1 = 2.0.
			model.Header.InsUnits = DrawingUnits.Millimeters;
			// A disabled layer is expected to come in with IsVisible false.
			var walls = new DxfLayer("Walls") { Enabled = false };
			model.Layers.Add(walls);
			var block = new DxfBlock("Lamp");
			block.Entities.Add(new DxfLine(new Point3D(0, 0, 0), new Point3D(100, 0, 0)));
			model.Blocks.Add(block);
			model.Entities.Add(new DxfLine(new Point3D(0, 0, 0), new Point3D(1000, 0, 0)) { Layer = walls });
			var square = new DxfPolyline3D { Layer = walls, Closed = true };
			square.Vertices.Add(0, 0, 0);
			square.Vertices.Add(2000, 0, 0);
			square.Vertices.Add(2000, 2000, 0);
			model.Entities.Add(square);
			model.Entities.Add(new DxfText("A", new Point3D(500, 500, 0), 100));
			// The 100 mm block line, scaled by 2 and inserted at 3000 mm, ends at 3000 + 200 =
			// 3200 mm, which is 3.2 m.
			model.Entities.Add(new DxfInsert(block) { InsertionPoint = new Point3D(3000, 0, 0), ScaleFactor = new Vector3D(2, 2, 2) });
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxf");
			try
			{
				DxfWriter.Write(path, model);
				var result = Dwg.Read(new Dwg.InputData(path, null));

				Assert.Equal(Path.GetFileNameWithoutExtension(path), result.DocumentName);
				var wallsNode = result.SceneNodes.Single(n => n.Name == "Walls");
				// Lines and polylines of one layer and colour share one mesh.
				var mesh = Assert.Single(wallsNode.Children.OfType<IGeometryNode<Vector3>>());
				Assert.IsType<PolylineMesh>(mesh.Geometry);
				Assert.False(wallsNode.IsVisible);
				Assert.Equal(2.0, mesh.GlobalBoundingBox.MaxCorner.X1, 9);

				var layer0 = result.SceneNodes.Single(n => n.Name == "0");
				var text = Assert.Single(layer0.Children.OfType<TextNode>());
				// The text anchor at (500, 500, 0) mm lands at (0.5, 0.5, 0) m.
				Assert.Equal(new Vector3(0.5, 0.5, 0), text.GlobalTransformation.TransformPoint(Vector3.Zero));
				var lamp = Assert.Single(layer0.Children.OfType<GroupNode>());
				Assert.Equal(3.2, lamp.GlobalBoundingBox.MaxCorner.X1, 9);
				// Every node below the layer nodes must carry a Layer.
				Assert.All(result.SceneNodes.SelectMany(n => n.AllChildren()), n => Assert.NotNull(n.Layer));
			}
			finally
			{
				// The file is deleted in finally so it is removed even when an assertion fails.
				File.Delete(path);
			}
		}

		[Fact]
		public void ImportMatrixLaysTheDrawingOnTheGround()
		{
			var m = Dxf.ImportMatrix;
			// The matrix maps (x, y, z) to (x, z, -y): drawing Z becomes up (X2) and drawing Y
			// becomes -X3.
			Assert.True(m.TransformPoint(new Vector3(1, 2, 3)).VectorEqual(new Vector3(1, 3, -2), 1e-12));
		}
	}
}
