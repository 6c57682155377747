/*
 * Checks DXF writing and reading. One test builds a drawing in memory, writes it to a stream and
 * reads it back; the other reads a drawing given as raw group code and value pairs. Entities are
 * checked by their position in Entities, so both tests also rely on the order in which they were
 * added or listed.
 */
using System.IO;
using System.Linq;
using System.Text;
using WW.Cad.Drawing;
using WW.Cad.IO;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using WW.Cad.Model.Tables;
using WW.Math;
using Xunit;

namespace BuildingDesign.Tests.Stubs
{
	public class DxfTests
	{
		/// <summary>
		/// The stream is rewound after writing; otherwise the reader would start at its end.
		/// </summary>
		static DxfModel WriteAndRead(DxfModel model)
		{
			var stream = new MemoryStream();
			DxfWriter.Write(stream, model);
			stream.Position = 0;
			return new DxfReader(stream).Read();
		}

		/// <summary>
		/// A drawing made as DXFCADInterop makes it (layers, a block with an attribute definition
		/// inserted with its attribute, a line, 2D and 3D polylines, texts) reads back as it was written.
		/// </summary>
		[Fact]
		public void WrittenDrawingReadsBack()
		{
			var model = new DxfModel();
			model.Header.InsUnits = DrawingUnits.Millimeters;
			// Read back through a lookup by lower-case "walls", which finds this layer, so layer
			// names match without regard to case.
			var walls = new DxfLayer("Walls") { Color = Color.CreateFromColorIndex(3) };
			model.Layers.Add(walls);
			var block = new DxfBlock("Lamp");
			block.Entities.Add(new DxfLine(new Point3D(-1, 0, 0), new Point3D(1, 0, 0)));
			block.Entities.Add(new DxfAttributeDefinition("TYPE", "", new Point3D(0, 2, 0), 0.5));
			model.Blocks.Add(block);

			model.Entities.Add(new DxfLine(new Point3D(0, 0, 0), new Point3D(1000, 2000.5, 3)) { Layer = walls, Color = EntityColor.CreateFromRgb(10, 20, 30) });
			var polyline3D = new DxfPolyline3D { Layer = walls, Closed = true };
			polyline3D.Vertices.Add(0, 0, 0);
			polyline3D.Vertices.Add(10, 0, 5);
			polyline3D.Vertices.Add(10, 10, 5);
			model.Entities.Add(polyline3D);
			var polyline2D = new DxfPolyline2D { Elevation = 2 };
			polyline2D.Vertices.Add(1, 2);
			// The bulge of 1 on the second vertex is checked after reading.
			polyline2D.Vertices.Add(3, 4).Bulge = 1;
			model.Entities.Add(polyline2D);
			// Rotation is given in radians while DXF stores angles in degrees, so the read value
			// is compared to 9 decimals rather than exactly.
			model.Entities.Add(new DxfText("Room 1 \u00e9", new Point3D(5, 6, 0), 2.5) { Rotation = System.Math.PI / 2 });
			model.Entities.Add(new DxfMText("two\nlines", new Point3D(7, 8, 0), 3) { ReferenceRectangleWidth = 40 });
			var insert = new DxfInsert(block) { InsertionPoint = new Point3D(100, 200, 0), Rotation = System.Math.PI / 2 };
			// As DXFCADInterop.InsertBlock places it: at the insertion point, then moved by its scaled offset in the block.
			DxfAttribute added = insert.AddAttribute(block.GetAttributeDefinitions().Single(), "L1");
			// The offset is read from the attribute's transform before the basic insertion
			// transformation is applied to it.
			Vector3D offset = added.Transform.GetTranslation();
			insert.ApplyBasicBlockInsertionTransformationToAttributes();
			// The scale is set after the basic transformation; the offset, scaled by (2,2,1), is
			// then added to the attribute as a translation.
			insert.ScaleFactor = new Vector3D(2, 2, 1);
			added.TransformMe(new TransformConfig(), Transformation4D.Translation(Transformation4D.Scaling(insert.ScaleFactor).Transform(offset)));
			model.Entities.Add(insert);
			// ZoomExtents fits the view to the drawn extents before writing.
			model.ZoomExtents();

			DxfModel read = WriteAndRead(model);

			Assert.Equal(DrawingUnits.Millimeters, read.Header.InsUnits);
			Assert.Equal(3, read.Layers["walls"].Color.ColorIndex);
			var line = Assert.IsType<DxfLine>(read.Entities[0]);
			Assert.Equal("Walls", line.Layer.Name);
			Assert.Equal(2000.5, line.End.Y);
			Assert.Equal((10, 20, 30), (line.Color.Color.R, line.Color.Color.G, line.Color.Color.B));
			var p3 = Assert.IsType<DxfPolyline3D>(read.Entities[1]);
			Assert.True(p3.Closed);
			Assert.Equal(new[] { 0.0, 5, 5 }, p3.Vertices.Select(v => v.Position.Z));
			var p2 = Assert.IsType<DxfPolyline2D>(read.Entities[2]);
			Assert.Equal(2, p2.Elevation);
			Assert.Equal(new[] { 1.0, 3 }, p2.Vertices.Select(v => v.Position.X));
			Assert.Equal(1, p2.Vertices[1].Bulge);
			var text = Assert.IsType<DxfText>(read.Entities[3]);
			Assert.Equal("Room 1 \u00e9", text.Text);
			Assert.Equal(System.Math.PI / 2, text.Rotation, 9);
			// The text was given no layer, so it reads back on layer "0".
			Assert.Equal("0", text.Layer.Name);
			var mtext = Assert.IsType<DxfMText>(read.Entities[4]);
			Assert.Equal("two\nlines", mtext.Text);
			Assert.Equal(40, mtext.ReferenceRectangleWidth);
			var readInsert = Assert.IsType<DxfInsert>(read.Entities[5]);
			Assert.Same(read.Blocks["Lamp"], readInsert.Block);
			// The block keeps both its line and its attribute definition.
			Assert.Equal(2, readInsert.Block.Entities.Count);
			var attribute = Assert.Single(readInsert.Attributes);
			Assert.Equal(("TYPE", "L1"), (attribute.Tag, attribute.Text));
			// The definition 2 above the base point, its offset counted once and scaled by 2, turned with the insert.
			Assert.Equal((100, 204), (attribute.Position.X, attribute.Position.Y));
			Assert.Equal(System.Math.PI / 2, attribute.Rotation, 9);
		}

		/// <summary>A DXF made by hand in the old form (no handles, POLYLINE with VERTEX, INSERT with ATTRIB) reads.</summary>
		[Fact]
		public void HandMadeDrawingReads()
		{
			// Each entry is a group code followed by its value, in the order they appear in the
			// file.
			string[] pairs =
			{
				"0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "6", "0", "ENDSEC",
				"0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER", "70", "1",
				"0", "LAYER", "2", "Doors", "70", "0", "62", "-5", "6", "CONTINUOUS", "0", "ENDTAB", "0", "ENDSEC",
				"0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "8", "0", "2", "DOOR", "70", "2", "10", "1", "20", "1", "30", "0",
				"0", "LINE", "8", "0", "10", "1", "20", "1", "30", "0", "11", "2", "21", "1", "31", "0",
				"0", "ATTDEF", "8", "0", "10", "1", "20", "3", "30", "0", "40", "0.2", "1", "", "3", "Name?", "2", "NAME", "70", "0",
				"0", "ENDBLK", "0", "ENDSEC",
				"0", "SECTION", "2", "ENTITIES",
				"0", "LINE", "8", "Doors", "62", "1", "10", "0.5", "20", "-1.5", "30", "0", "11", "4", "21", "5", "31", "6",
				"0", "LWPOLYLINE", "8", "Doors", "90", "3", "70", "1", "10", "0", "20", "0", "10", "2", "20", "0", "10", "2", "20", "2",
				"0", "POLYLINE", "8", "0", "66", "1", "70", "8", "0", "VERTEX", "8", "0", "10", "1", "20", "2", "30", "3", "70", "32",
				"0", "VERTEX", "8", "0", "10", "4", "20", "5", "30", "6", "70", "32", "0", "SEQEND", "8", "0",
				"0", "CIRCLE", "8", "0", "10", "0", "20", "0", "30", "0", "40", "1",
				"0", "TEXT", "8", "Doors", "10", "3", "20", "4", "30", "0", "40", "0.25", "1", "D\\U+00FCr 1", "50", "90",
				"0", "INSERT", "8", "Doors", "66", "1", "2", "door", "10", "10", "20", "20", "30", "0", "41", "2", "42", "2", "43", "1",
				"0", "ATTRIB", "8", "Doors", "10", "10", "20", "24", "30", "0", "40", "0.2", "1", "D1", "2", "NAME", "70", "0",
				"0", "SEQEND", "8", "Doors",
				"0", "ENDSEC", "0", "EOF",
			};
			// Joined into ASCII with one code or value per line and a newline after EOF.
			var stream = new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\n", pairs) + "\n"));

			DxfModel model = new DxfReader(stream).Read();

			// $INSUNITS 6 reads as Meters.
			Assert.Equal(DrawingUnits.Meters, model.Header.InsUnits);
			DxfLayer doors = model.Layers["Doors"];
			// A negative layer color (62 -5) marks a layer off in DXF; it reads as not enabled
			// with color index 5.
			Assert.False(doors.Enabled);
			Assert.Equal(5, doors.Color.ColorIndex);
			// The file lists six entities, but the CIRCLE is not among the five read: the text
			// follows the 3D polyline at index 3.
			Assert.Equal(5, model.Entities.Count);
			var line = Assert.IsType<DxfLine>(model.Entities[0]);
			Assert.Same(doors, line.Layer);
			Assert.Equal((0.5, -1.5, 6.0), (line.Start.X, line.Start.Y, line.End.Z));
			Assert.Equal(1, line.Color.Color.ColorIndex);
			// LWPOLYLINE reads as DxfPolyline2D, and its flag 70=1 makes it closed.
			var lw = Assert.IsType<DxfPolyline2D>(model.Entities[1]);
			Assert.True(lw.Closed);
			Assert.Equal(new[] { 0.0, 0, 2 }, lw.Vertices.Select(v => v.Position.Y));
			// The POLYLINE with flag 8 and its VERTEX records up to SEQEND reads as one 3D
			// polyline.
			var p3 = Assert.IsType<DxfPolyline3D>(model.Entities[2]);
			Assert.Equal(new[] { 3.0, 6 }, p3.Vertices.Select(v => v.Position.Z));
			var text = Assert.IsType<DxfText>(model.Entities[3]);
			// The \U+00FC escape in the text value is turned into the character ü.
			Assert.Equal("D\u00fcr 1", text.Text);
			Assert.Equal(0.25, text.Height);
			var insert = Assert.IsType<DxfInsert>(model.Entities[4]);
			// The INSERT names "door" and finds block "DOOR", so block names match without regard
			// to case.
			Assert.Same(model.Blocks["DOOR"], insert.Block);
			Assert.Equal(1, insert.Block.BasePoint.X);
			Assert.Equal("NAME", insert.Block.GetAttributeDefinitions().Single().Tag);
			Assert.Equal(2, insert.ScaleFactor.X);
			Assert.Equal(("NAME", "D1"), (insert.Attributes[0].Tag, insert.Attributes[0].Text));
		}
	}
}
